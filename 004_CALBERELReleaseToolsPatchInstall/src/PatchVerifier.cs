/*
 * Checks the installed patch by content hash in two passes over one shared skip set. Verify first
 * keeps the standard files whose names are not skipped and lists the top-level DLLs in the patch's
 * Gac folder under the same filter. It then compares each standard file with its target path, and
 * each DLL with the assembly that IGac reports as installed. A file that is absent gives Missing;
 * otherwise FileHasher.AreEqual decides between Ok and HashMismatch. Every outcome goes through
 * AddEntry, which records it, logs any non-Ok status as an error and reports progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Post-install verification: re-checks every standard file and GAC assembly against its source by
/// content hash and collects the outcomes into a <see cref="VerificationResult"/> report.
/// </summary>
public sealed class PatchVerifier
{
    /// <summary>Patch-root subfolder holding the GAC assembly sources.</summary>
    private const string GacCategory = "Gac";

    private readonly IFileSystem fileSystem;

    private readonly FileHasher hasher;

    private readonly IGac gac;

    private readonly IInstallerReporter reporter;

    public PatchVerifier(IFileSystem fileSystem, FileHasher hasher, IGac gac, IInstallerReporter reporter)
    {
        this.fileSystem = fileSystem;
        this.hasher = hasher;
        this.gac = gac;
        this.reporter = reporter;
    }

    /// <summary>Verify the install by content hash, collecting every outcome into a report.</summary>
    public VerificationResult Verify(
        IReadOnlyList<PatchFile> standardFiles,
        string patchRoot,
        InstallerOptions options)
    {
        var result = new VerificationResult();
        // Skip entries match bare file names case-insensitively, so "App.DLL" in the options also
        // skips "app.dll" in any folder.
        var skip = new HashSet<string>(options.VerificationSkipFiles, StringComparer.OrdinalIgnoreCase);

        var checkable = standardFiles.Where(f => !skip.Contains(f.FileName)).ToList();
        var gacDlls = EnumerateGacDlls(patchRoot, skip);
        // The total is fixed before either loop, so progress counts run continuously across both
        // loops; for example, 3 files and 2 DLLs report 1/5 through 5/5.
        var total = checkable.Count + gacDlls.Count;
        var completed = 0;

        foreach (var file in checkable)
        {
            AddEntry(result, file.TargetPath, VerifyStandardFile(file), ++completed, total);
        }

        foreach (var dll in gacDlls)
        {
            // The label uses the source DLL's name because the installed path is whatever IGac
            // returns.
            AddEntry(result, "GAC: " + fileSystem.Path.GetFileName(dll), VerifyGacFile(dll), ++completed, total);
        }

        return result;
    }

    private IReadOnlyList<string> EnumerateGacDlls(string patchRoot, HashSet<string> skip)
    {
        var gacSourcePath = fileSystem.Path.Combine(patchRoot, GacCategory);
        if (!fileSystem.Directory.Exists(gacSourcePath))
        {
            // Without a Gac folder, only standard files are checked.
            return [];
        }

        return fileSystem.Directory
            .GetFiles(gacSourcePath, "*.dll", SearchOption.TopDirectoryOnly)
            .Where(dll => !skip.Contains(fileSystem.Path.GetFileName(dll)))
            .ToList();
    }

    private VerificationStatus VerifyStandardFile(PatchFile file)
    {
        // Existence is tested first, so a missing target never reaches the hasher.
        if (!fileSystem.File.Exists(file.TargetPath))
        {
            return VerificationStatus.Missing;
        }

        return hasher.AreEqual(file.SourcePath, file.TargetPath) ? VerificationStatus.Ok : VerificationStatus.HashMismatch;
    }

    private VerificationStatus VerifyGacFile(string dll)
    {
        var installed = gac.FindInstalledAssembly(dll);
        if (installed is null)
        {
            return VerificationStatus.Missing;
        }

        return hasher.AreEqual(dll, installed) ? VerificationStatus.Ok : VerificationStatus.HashMismatch;
    }

    private void AddEntry(
        VerificationResult result, string label, VerificationStatus status, int completed, int total)
    {
        result.Add(new VerificationEntry(label, status));
        // Ok entries are only recorded and counted; Missing and HashMismatch are also logged as
        // errors.
        if (status != VerificationStatus.Ok)
        {
            reporter.Report(LogLevel.Error, $"{label} - {status}");
        }

        reporter.ReportProgress(label, completed, total);
    }
}
