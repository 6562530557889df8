/*
 * Runs the patch installation as a fixed sequence of numbered phases, each delegated to a
 * collaborator, and turns the result into a process exit code. The target map and file list
 * resolved early feed the plan, the undo backup, the lock wait, the copy and the verification. The
 * order matters: the backup comes before any shutdown, and copying waits until services are
 * stopped and file locks are released. Any failure or cancellation jumps to a catch that sets the
 * exit code and may print rollback guidance, and the reporter receives an end-of-run summary in
 * every case.
 */
using System.Diagnostics;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class PatchInstaller
{
    /// <summary>
    /// This value is passed to BeginRun and reused as the Done phase number, so a successful run
    /// always ends on phase 10.
    /// </summary>
    private const int TotalPhases = 10;

    private readonly TargetResolver _targetResolver;
    private readonly PatchFileEnumerator _enumerator;
    private readonly UndoBackup _undoBackup;
    private readonly IInstallConfirmation _installConfirmation;
    private readonly ServerShutdown _serverShutdown;
    private readonly IisPoolController _iisPools;
    private readonly LockWaiter _lockWaiter;
    private readonly FileCopier _fileCopier;
    private readonly GacInstaller _gacInstaller;
    private readonly PatchVerifier _verifier;
    private readonly IFileUnblocker _unblocker;
    private readonly ServerManagerLauncher _serverManagerLauncher;
    private readonly PatchReadMeReader _readMeReader;
    private readonly IInstallerReporter _reporter;

    public PatchInstaller(TargetResolver targetResolver, PatchFileEnumerator enumerator, UndoBackup undoBackup,
        IInstallConfirmation installConfirmation, ServerShutdown serverShutdown, IisPoolController iisPools,
        LockWaiter lockWaiter, FileCopier fileCopier, GacInstaller gacInstaller,
        PatchVerifier verifier, IFileUnblocker unblocker, ServerManagerLauncher serverManagerLauncher,
        PatchReadMeReader readMeReader, IInstallerReporter reporter)
    {
        _targetResolver = targetResolver;
        _enumerator = enumerator;
        _undoBackup = undoBackup;
        _installConfirmation = installConfirmation;
        _serverShutdown = serverShutdown;
        _iisPools = iisPools;
        _lockWaiter = lockWaiter;
        _fileCopier = fileCopier;
        _gacInstaller = gacInstaller;
        _verifier = verifier;
        _unblocker = unblocker;
        _serverManagerLauncher = serverManagerLauncher;
        _readMeReader = readMeReader;
        _reporter = reporter;
    }

    public async Task<int> RunAsync(InstallerOptions options, CancellationToken cancellationToken = default)
    {
        _reporter.BeginRun(TotalPhases);
        var stopwatch = Stopwatch.StartNew();
        // This stays null unless verification ran, and in that case the final summary carries no
        // verification result.
        VerificationResult? verification = null;
        InstallExitCode exitCode = InstallExitCode.Success;
        // undoPath and installStarted together decide whether rollback guidance is shown after a
        // failure.
        string? undoPath = null;
        bool installStarted = false;

        try
        {
            Unblock(options);
            (IReadOnlyDictionary<string, string> targetMap, IReadOnlyList<PatchFile> files) = ResolvePatchLayout(options);
            // Building the plan and confirming it have no BeginPhase of their own, so they report
            // under phase 2.
            InstallerPlan plan = BuildPlan(targetMap, files, options);
            _reporter.ReportPlan(plan);
            // Confirmation comes before the backup and any shutdown. A refusal throws
            // AbortedByOperator while undoPath is still null, so no undo guidance follows.
            ConfirmInstallation(plan);
            undoPath = CreateUndoBackup(files, options);
            StopApplications(options);
            await StopServices(options, cancellationToken);
            await WaitForFileLocks(files, options, cancellationToken);
            // The flag is set just before copying. From this point target files may have changed,
            // so any failure now prompts undo guidance.
            installStarted = true;
            InstallFiles(files, options, cancellationToken);
            verification = VerifyInstallation(files, options, cancellationToken);
            // Copying already checks hashes per file. This separate check through the verifier
            // decides whether the IIS pools are restarted.
            if (!verification.AllCorrect)
                throw new InstallerException(InstallExitCode.VerificationFailed,
                    $"{verification.Incorrect} of {verification.Total} file(s) failed verification.");
            RestartIisPools(options);
            Finish(targetMap);
        }
        catch (OperationCanceledException)
        {
            _reporter.Report(LogLevel.Error, "Cancelled by the operator.");
            exitCode = InstallExitCode.AbortedByOperator;
            ReportUndoGuidance(undoPath, installStarted);
        }
        catch (InstallerException ex)
        {
            _reporter.Report(LogLevel.Error, ex.Message);
            exitCode = ex.ExitCode;
            ReportUndoGuidance(undoPath, installStarted);
        }
        catch (Exception ex)
        {
            _reporter.Report(LogLevel.Error, "Unexpected error: " + ex.Message);
            exitCode = InstallExitCode.UnexpectedError;
            ReportUndoGuidance(undoPath, installStarted);
        }
        finally
        {
            stopwatch.Stop();
            _reporter.EndRun(new InstallerSummary(exitCode, stopwatch.Elapsed, verification));
        }

        // The enum value becomes the process exit code. It stays Success unless a catch block
        // changed it.
        return (int)exitCode;
    }

    private void Unblock(InstallerOptions options)
    {
        _reporter.BeginPhase(1, "Preparing patch files");
        _unblocker.UnblockRecursive(options.PatchRoot);
    }

    private (IReadOnlyDictionary<string, string> targetMap, IReadOnlyList<PatchFile> files) ResolvePatchLayout(InstallerOptions options)
    {
        _reporter.BeginPhase(2, "Resolving target directories");
        IReadOnlyDictionary<string, string> targetMap = _targetResolver.Resolve(options);
        IReadOnlyList<PatchFile> files = _enumerator.Enumerate(options.PatchRoot, options.FileCategories, targetMap);
        return (targetMap, files);
    }

    private InstallerPlan BuildPlan(IReadOnlyDictionary<string, string> targetMap, IReadOnlyList<PatchFile> files, InstallerOptions options)
    {
        // Without a Bin mapping, the plan shows DefaultInstallDir as the service root.
        string serviceRoot = targetMap.TryGetValue("Bin", out string? bin) ? bin : options.DefaultInstallDir;
        PatchReadMe readMe = _readMeReader.Read(options.PatchRoot);
        return new InstallerPlan(serviceRoot, options.IisPoolNames.Count, files, readMe);
    }

    private void ConfirmInstallation(InstallerPlan plan)
    {
        if (!_installConfirmation.Confirm(plan))
            throw new InstallerException(InstallExitCode.AbortedByOperator, "The operator did not confirm; nothing was changed.");
    }

    private string CreateUndoBackup(IReadOnlyList<PatchFile> files, InstallerOptions options)
    {
        _reporter.BeginPhase(3, "Creating UNDO backup");
        // The backup's path is returned so that failure handling can point the operator to it.
        return _undoBackup.CreateIfMissing(files, options.PatchRoot, options);
    }

    private void StopApplications(InstallerOptions options)
    {
        _reporter.BeginPhase(4, "Stopping XPhone applications");
        _serverShutdown.StopApplications(options);
    }

    private Task StopServices(InstallerOptions options, CancellationToken cancellationToken)
    {
        _reporter.BeginPhase(5, "Stopping XPhone services");
        return _serverShutdown.StopServicesIfRunningAsync(options, cancellationToken);
    }

    private Task WaitForFileLocks(IReadOnlyList<PatchFile> files,
        InstallerOptions options, CancellationToken cancellationToken)
    {
        _reporter.BeginPhase(6, "Waiting for file locks to be released");
        return _lockWaiter.WaitForReleaseAsync(files, options, cancellationToken);
    }

    private void InstallFiles(IReadOnlyList<PatchFile> files, InstallerOptions options, CancellationToken cancellationToken)
    {
        _reporter.BeginPhase(7, "Installing patch files");
        IReadOnlyList<CopyOutcome> outcomes = _fileCopier.Copy(files, options, cancellationToken);
        // This check sits between copying and GAC installation, because Copy checks for
        // cancellation only at the start of each file.
        cancellationToken.ThrowIfCancellationRequested();
        // GAC assemblies are installed even if some copies failed. The copy failure is raised only
        // afterwards, as CopyFailed.
        _gacInstaller.InstallAll(options);

        int failed = outcomes.Count(o => !o.Succeeded);
        if (failed > 0)
            throw new InstallerException(InstallExitCode.CopyFailed, $"{failed} file(s) failed to copy.");
    }

    private VerificationResult VerifyInstallation(IReadOnlyList<PatchFile> files, InstallerOptions options,
        CancellationToken cancellationToken)
    {
        // If cancellation ends the run here, verification stays null and the summary carries no
        // result.
        cancellationToken.ThrowIfCancellationRequested();
        _reporter.BeginPhase(8, "Verifying installation");
        VerificationResult verification = _verifier.Verify(files, options.PatchRoot, options);
        _reporter.ReportVerificationResult(verification);
        return verification;
    }

    private void RestartIisPools(InstallerOptions options)
    {
        _reporter.BeginPhase(9, "Restarting IIS application pools");
        // This is reached only after verification passes, and no restart is attempted after any
        // earlier failure.
        _iisPools.StartAll(options);
    }

    private void ReportUndoGuidance(string? undoPath, bool installStarted)
    {
        // No guidance is given before copying has begun or when no backup path was returned.
        if (undoPath is null || !installStarted) return;
        _reporter.Report(LogLevel.Warning,
            $"The system may be partially patched. An UNDO backup exists at '{undoPath}'; re-run the installer from that folder to roll the patch back.");
    }

    private void Finish(IReadOnlyDictionary<string, string> targetMap)
    {
        _reporter.BeginPhase(TotalPhases, "Done");
        // This is phase 10, and the launcher receives the target map resolved in phase 2.
        _serverManagerLauncher.Launch(targetMap);
    }
}
