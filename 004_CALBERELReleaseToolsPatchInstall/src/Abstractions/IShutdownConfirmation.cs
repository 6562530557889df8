/*
 * Declares a yes or no decision given the list of affected service names.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IShutdownConfirmation
{
    bool Confirm(IReadOnlyList<string> affectedServices);
}
