using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using Microsoft.Win32;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Reads registry values by full key path, for example <c>HKEY_LOCAL_MACHINE\SOFTWARE\...</c>.
/// </summary>
public sealed class WindowsRegistryReader : IRegistryReader
{
    /// <summary>
    /// Null when the key or the value does not exist; a non-string value (such as a DWORD meter)
    /// is returned as its text.
    /// </summary>
    public string? ReadString(string keyPath, string valueName)
    {
        return Registry.GetValue(keyPath, valueName, null)?.ToString();
    }
}
