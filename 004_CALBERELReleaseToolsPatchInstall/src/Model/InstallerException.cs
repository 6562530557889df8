using System;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

/// <summary>
/// Raised when an installation step fails; <see cref="ExitCode"/> is the process exit code the
/// installer reports for the failure (<see cref="InstallExitCode"/>).
/// </summary>
public sealed class InstallerException : Exception
{
    /// <summary>
    /// The exit code travels with the exception so the top level can end the process with the exact
    /// failure reason.
    /// </summary>
    public InstallerException(InstallExitCode exitCode, string message) : base(message)
    {
        ExitCode = exitCode;
    }

    public InstallExitCode ExitCode { get; }
}
