/*
 * Outcome for one verified target: ok, missing or hash mismatch.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public enum VerificationStatus
{
    Ok = 0,
    Missing = 1,
    HashMismatch = 2
}
