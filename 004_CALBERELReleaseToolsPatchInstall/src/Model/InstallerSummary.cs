/*
 * Final outcome of a run; Success is true only for InstallExitCode.Success, and Verification can
 * be null.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed record InstallerSummary(
    InstallExitCode ExitCode,
    TimeSpan Elapsed,
    VerificationResult? Verification)
{
    public bool Success => ExitCode == InstallExitCode.Success;
}
