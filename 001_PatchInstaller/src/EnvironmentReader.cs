using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Reads the process environment variables.
/// </summary>
public sealed class EnvironmentReader : IEnvironment
{
    /// <summary>An unset variable reads as an empty string.</summary>
    public string GetVariable(string name)
    {
        return Environment.GetEnvironmentVariable(name) ?? string.Empty;
    }
}
