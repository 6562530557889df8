/*
 * Checks one path for a lock and lists the processes holding locks on several paths.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface ILockProbe
{
    bool IsLocked(string path);
    IReadOnlyList<string> GetLockingProcesses(IReadOnlyCollection<string> paths);
}
