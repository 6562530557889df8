/*
 * Declares a yes or no decision taken over a whole InstallerPlan.
 */
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IInstallConfirmation
{
    bool Confirm(InstallerPlan plan);
}
