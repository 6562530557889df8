/*
 * Describes a planned install: target base directory, IIS pool count, files and readme; FileCount
 * mirrors Files.Count.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed record InstallerPlan(
    string TargetBaseDir,
    int IisPools,
    IReadOnlyList<PatchFile> Files,
    PatchReadMe ReadMe)
{
    public int FileCount => Files.Count;
}
