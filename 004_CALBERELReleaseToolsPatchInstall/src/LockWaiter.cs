/*
 * Waits until none of the patch's target files is held open, polling through a resilience pipeline
 * and reporting after each check how many files remain locked. If any files are still locked when
 * polling ends, it builds a timeout message that lists them and, where the lock probe can identify
 * them, the processes that hold them.
 */
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class LockWaiter
{
    private readonly ILockProbe _lockProbe;
    private readonly IInstallerReporter _reporter;

    public LockWaiter(ILockProbe lockProbe, IInstallerReporter reporter)
    {
        _lockProbe = lockProbe;
        _reporter = reporter;
    }

    // Resolves once no target file is locked any more, or throws
    // InstallerException(LockTimeout) once the configured window elapses.
    public async Task WaitForReleaseAsync(IReadOnlyList<PatchFile> files,
        InstallerOptions options, CancellationToken cancellationToken = default)
    {
        // Duplicate target paths, including ones that differ only by case, are probed once.
        var targets = files.Select(f => f.TargetPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The attempt count is derived from both the timeout and the poll interval, so the two
        // options together set how long the wait lasts.
        int attempts = ResiliencePipelineFactory.PollAttempts(options.LockWaitTimeout, options.PollInterval);
        var pipeline = ResiliencePipelineFactory.CreatePoll(attempts, options.PollInterval,
            stillLocked => _reporter.ReportStatus($"{stillLocked.Count} of {targets.Count} file(s) still locked",
                targets.Count == 0 ? 1 : (double)(targets.Count - stillLocked.Count) / targets.Count));
        var stillLocked = await pipeline.ExecuteAsync(_ => new ValueTask<IReadOnlyList<string>>(FindLocked(targets)),
            cancellationToken);

        // The pipeline's final result decides the outcome, and any file still listed becomes a
        // LockTimeout error.
        if (stillLocked.Count > 0)
            throw new InstallerException(InstallExitCode.LockTimeout,
                BuildTimeoutMessage(stillLocked, options.LockWaitTimeout));

        _reporter.Report(LogLevel.Success, "All target files are released.");
    }

    private IReadOnlyList<string> FindLocked(IReadOnlyList<string> targets) =>
        targets.Where(_lockProbe.IsLocked).ToList();

    private string BuildTimeoutMessage(IReadOnlyList<string> lockedFiles, TimeSpan timeout)
    {
        var lines = new List<string>
        {
            $"Timed out after {(int)timeout.TotalSeconds}s waiting for files to be released.",
            "Still-locked files:"
        };
        lines.AddRange(lockedFiles.Select(f => "  - " + f));

        IReadOnlyList<string> locking = _lockProbe.GetLockingProcesses(lockedFiles);
        if (locking.Count > 0)
        {
            lines.Add("Held by:");
            lines.AddRange(locking.Select(l => "  - " + l));
        }
        else
        {
            lines.Add("The locking process could not be determined.");
        }

        return string.Join(Environment.NewLine, lines);
    }
}
