/*
 * Declares killing processes by name and trying to start an executable, with a bool result.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IProcessControl
{
    void Kill(string processName);
    bool TryStart(string executablePath);
}
