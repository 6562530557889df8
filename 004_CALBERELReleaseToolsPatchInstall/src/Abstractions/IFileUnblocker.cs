/*
 * Declares one operation that unblocks starting from a given root path.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IFileUnblocker
{
    void UnblockRecursive(string root);
}
