/*
 * Lists active service names for a prefix and stops a service by its name.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IServiceControl
{
    IReadOnlyList<string> GetActiveServiceNames(string prefix);
    void Stop(string serviceName);
}
