/*
 * Pairs a target path with the status its verification produced.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed record VerificationEntry(string TargetPath, VerificationStatus Status);
