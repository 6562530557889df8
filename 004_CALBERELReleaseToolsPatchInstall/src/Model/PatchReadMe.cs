/*
 * Readme texts in two variants plus prerequisites; Description and Installation take the DE value
 * and fall back to EN when it is null.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

public sealed record PatchReadMe(
    string? DescriptionDE,
    string? DescriptionEN,
    string? InstallationDE,
    string? InstallationEN,
    IReadOnlyList<string> Prerequisites)
{
    public static readonly PatchReadMe Empty = new(null, null, null, null, Array.Empty<string>());

    public string? Description => DescriptionDE ?? DescriptionEN;

    public string? Installation => InstallationDE ?? InstallationEN;

    /// <summary>
    /// Empty yields false here because both texts resolve to null and its prerequisite list is
    /// empty.
    /// </summary>
    public bool HasContent => Description is not null || Installation is not null || Prerequisites.Count > 0;
}
