/*
 * Declares stopping and starting an IIS application pool by its name.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IIisControl
{
    void StopPool(string poolName);
    void StartPool(string poolName);
}
