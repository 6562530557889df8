/*
 * Installs each top-level .dll in the patch's Gac folder into the GAC through IGac and reports
 * progress per assembly. A patch without that folder is a no-op.
 */
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;
using System.IO.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

public sealed class GacInstaller
{
    private const string GacCategory = "Gac";

    private readonly IFileSystem _fileSystem;
    private readonly IGac _gac;
    private readonly IInstallerReporter _reporter;

    public GacInstaller(IFileSystem fileSystem, IGac gac, IInstallerReporter reporter)
    {
        _fileSystem = fileSystem;
        _gac = gac;
        _reporter = reporter;
    }

    public void InstallAll(InstallerOptions options)
    {
        string gacRoot = _fileSystem.Path.Combine(options.PatchRoot, GacCategory);
        if (!_fileSystem.Directory.Exists(gacRoot)) return;

        // Subfolders of Gac are not searched. If Install throws, the loop ends and the later
        // assemblies stay uninstalled.
        string[] assemblies = _fileSystem.Directory.GetFiles(gacRoot, "*.dll", SearchOption.TopDirectoryOnly);
        for (int i = 0; i < assemblies.Length; i++)
        {
            _gac.Install(assemblies[i]);
            _reporter.ReportProgress("GAC: " + _fileSystem.Path.GetFileName(assemblies[i]), i + 1, assemblies.Length);
        }
    }
}
