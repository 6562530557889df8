/*
 * Declares installing a DLL by path and looking up an installed match, which can be null.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IGac
{
    void Install(string dllPath);
    string? FindInstalledAssembly(string dllPath);
}
