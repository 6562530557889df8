namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

/// <summary>Result of copying one file.</summary>
/// <param name="File">The file this outcome is for, for its name, source and target.</param>
/// <param name="Succeeded">Whether the file was transferred (including when it was already up to date).</param>
/// <param name="Error">Failure detail when <paramref name="Succeeded"/> is false; otherwise null.</param>
public sealed record CopyOutcome(PatchFile File, bool Succeeded, string? Error = null);
