/*
 * One file to deploy with its category and source, relative and target paths; FileName comes from
 * SourcePath.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed record PatchFile(
    string Category,
    string SourcePath,
    string RelativePath,
    string TargetPath)
{
    public string FileName => Path.GetFileName(SourcePath);
}
