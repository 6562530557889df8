using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Creates the UNDO backup of the files a patch is about to overwrite — the standard files in
/// their target paths, the gacutil tooling and each target GAC assembly, and the installer itself.
/// Idempotent: an existing UNDO folder is reused as-is.
/// </summary>
public sealed class UndoBackup
{
    /// <summary>Patch-root name of the UNDO backup folder.</summary>
    public const string UndoFolderName = "UNDO";

    /// <summary>Temporary folder collecting a backup before it is published as <see cref="UndoFolderName"/>.</summary>
    private const string StagingFolderName = "UNDO_STAGING";

    /// <summary>Patch-root subfolder holding the gacutil tooling and assembly sources.</summary>
    private const string GacCategory = "Gac";

    private readonly IFileSystem fileSystem;

    private readonly IGac gac;

    private readonly IInstallerReporter reporter;

    public UndoBackup(IFileSystem fileSystem, IGac gac, IInstallerReporter reporter)
    {
        this.fileSystem = fileSystem;
        this.gac = gac;
        this.reporter = reporter;
    }

    /// <summary>
    /// Create the UNDO backup from the currently installed files when it is missing; an existing
    /// UNDO folder is reused as-is. The backup is assembled in a staging folder and published with
    /// a rename, so an interrupted backup never leaves a partial UNDO folder behind.
    /// </summary>
    public string CreateIfMissing(
        IReadOnlyList<PatchFile> standardFiles,
        string patchRoot,
        InstallerOptions options)
    {
        var undoPath = fileSystem.Path.Combine(patchRoot, UndoFolderName);
        // An existing UNDO is kept unchanged, so re-running a patch never overwrites the backup of
        // the pre-patch state.
        if (fileSystem.Directory.Exists(undoPath))
        {
            reporter.Report(LogLevel.Info, "UNDO backup already exists, skipping.");
            return undoPath;
        }

        var stagingPath = fileSystem.Path.Combine(patchRoot, StagingFolderName);
        // A staging folder left behind by an interrupted earlier run is discarded; it was never
        // published and may be incomplete.
        if (fileSystem.Directory.Exists(stagingPath))
        {
            fileSystem.Directory.Delete(stagingPath, true);
        }

        fileSystem.Directory.CreateDirectory(stagingPath);

        try
        {
            BackupStandardFiles(standardFiles, stagingPath);
            BackupGacAssemblies(patchRoot, stagingPath);
            BackupInstaller(patchRoot, stagingPath, options);
            // The move is the publish step: UNDO only appears once every copy has succeeded.
            fileSystem.Directory.Move(stagingPath, undoPath);
            reporter.Report(LogLevel.Success, "UNDO backup created.");
            return undoPath;
        }
        catch
        {
            // On any failure the partial staging is removed and the error rethrown, so no
            // incomplete backup remains.
            if (fileSystem.Directory.Exists(stagingPath))
            {
                fileSystem.Directory.Delete(stagingPath, true);
            }

            throw;
        }
    }

    private void BackupStandardFiles(IReadOnlyList<PatchFile> standardFiles, string stagingPath)
    {
        foreach (var file in standardFiles)
        {
            // Targets not installed yet are new files; there is nothing to restore for them.
            if (!fileSystem.File.Exists(file.TargetPath))
            {
                continue;
            }

            // Files are laid out as category/relative path, mirroring the patch layout.
            var destination = fileSystem.Path.Combine(stagingPath, file.Category, file.RelativePath);
            CopyInto(file.TargetPath, destination);
        }
    }

    private void BackupGacAssemblies(string patchRoot, string stagingPath)
    {
        var gacSourcePath = fileSystem.Path.Combine(patchRoot, GacCategory);
        if (!fileSystem.Directory.Exists(gacSourcePath))
        {
            return;
        }

        var gacBackupPath = fileSystem.Path.Combine(stagingPath, GacCategory);
        // The gacutil tooling is backed up from the patch itself, not from the system.
        foreach (var tool in fileSystem.Directory.GetFiles(gacSourcePath, "gacutil*", SearchOption.TopDirectoryOnly))
        {
            CopyInto(tool, fileSystem.Path.Combine(gacBackupPath, fileSystem.Path.GetFileName(tool)));
        }

        foreach (var dll in fileSystem.Directory.GetFiles(gacSourcePath, "*.dll", SearchOption.TopDirectoryOnly))
        {
            // Back up the version the target GAC currently holds: what the installer replaces.
            var installed = gac.FindInstalledAssembly(dll);
            // Assemblies absent from the GAC are new and get no backup entry.
            if (installed is not null)
            {
                CopyInto(installed, fileSystem.Path.Combine(gacBackupPath, fileSystem.Path.GetFileName(dll)));
            }
        }
    }

    private void BackupInstaller(string patchRoot, string stagingPath, InstallerOptions options)
    {
        var installerSource = fileSystem.Path.Combine(patchRoot, options.InstallerFileName);
        if (fileSystem.File.Exists(installerSource))
        {
            CopyInto(installerSource, fileSystem.Path.Combine(stagingPath, options.InstallerFileName));
        }
    }

    private void CopyInto(string source, string destination)
    {
        var destinationDir = fileSystem.Path.GetDirectoryName(destination);
        // An empty directory name means a bare file name, for which no folder is created.
        if (!string.IsNullOrEmpty(destinationDir) && !fileSystem.Directory.Exists(destinationDir))
        {
            fileSystem.Directory.CreateDirectory(destinationDir);
        }

        // Overwrite is allowed, so duplicate destinations within one backup keep the last copy.
        fileSystem.File.Copy(source, destination, true);
    }
}
