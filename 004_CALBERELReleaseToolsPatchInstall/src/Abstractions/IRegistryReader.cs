/*
 * Reads one named string value under a registry key path; the result can be null.
 */
namespace CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

public interface IRegistryReader
{
    string? ReadString(string keyPath, string valueName);
}
