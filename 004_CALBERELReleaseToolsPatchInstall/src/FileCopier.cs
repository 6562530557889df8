/*
 * Copies each patch file to its target through a retry pipeline built from the options, then
 * confirms each copy by comparing SHA-256 hashes of the source and target. A failure on one file
 * does not stop the loop: Copy records a CopyOutcome for every file and reports progress after
 * each one, and the caller reads the outcomes to decide whether the step failed.
 */
using System.IO.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;
using Polly;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class FileCopier
{
    private readonly IFileSystem _fileSystem;
    private readonly FileHasher _hasher;
    private readonly IInstallerReporter _reporter;

    public FileCopier(IFileSystem fileSystem, FileHasher hasher, IInstallerReporter reporter)
    {
        _fileSystem = fileSystem;
        _hasher = hasher;
        _reporter = reporter;
    }

    public IReadOnlyList<CopyOutcome> Copy(IReadOnlyList<PatchFile> files,
        InstallerOptions options, CancellationToken cancellationToken = default)
    {
        var pipeline = ResiliencePipelineFactory.CreateExceptionRetry(options.CopyRetryCount, options.CopyRetryDelay);
        var outcomes = new List<CopyOutcome>();

        for (int i = 0; i < files.Count; i++)
        {
            // This check sits outside the try, so cancellation reaches the caller instead of being
            // recorded as a failed copy.
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[i];
            try
            {
                // The copy and the hash check run in one delegate, so a hash mismatch goes through
                // the same retry policy as a failed copy.
                pipeline.Execute(() => CopyAndVerify(file));
                outcomes.Add(new CopyOutcome(file, true));
            }
            catch (Exception ex)
            {
                _reporter.Report(LogLevel.Error, $"{file.RelativePath} - {ex.Message}");
                outcomes.Add(new CopyOutcome(file, false, ex.Message));
            }

            _reporter.ReportProgress(file.RelativePath, i + 1, files.Count);
        }

        return outcomes;
    }

    private void CopyAndVerify(PatchFile file)
    {
        string? targetDir = _fileSystem.Path.GetDirectoryName(file.TargetPath);
        // GetDirectoryName yields null or empty for a bare root path, and directory creation is
        // skipped in that case.
        if (!string.IsNullOrEmpty(targetDir) && !_fileSystem.Directory.Exists(targetDir))
            _fileSystem.Directory.CreateDirectory(targetDir);

        _fileSystem.File.Copy(file.SourcePath, file.TargetPath, overwrite: true);

        if (!_hasher.AreEqual(file.SourcePath, file.TargetPath))
            throw new IOException("Hash mismatch after copy.");
    }
}
