/*
 * Numeric exit codes for the installer; zero is success, and each other value names one failure or
 * abort cause.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public enum InstallExitCode
{
    Success = 0,
    UnexpectedError = 1,
    InstallDirNotFound = 2,
    LockTimeout = 3,
    CopyFailed = 4,
    VerificationFailed = 5,
    AbortedByOperator = 6,
    ServiceStopTimeout = 7
}
