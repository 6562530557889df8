/*
 * Finds the XPhone install directory and builds a case-insensitive map from target keywords to
 * directories. InstallDir is read from the configured registry key, with options.DefaultInstallDir
 * used when that value is blank. The chosen directory must exist. Three more entries come from
 * Windows environment variables. Every failure throws InstallerException with InstallDirNotFound,
 * so callers never get a partial map.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Resolves the XPhone installation root and maps each patch target keyword to its destination
/// directory, failing when the installation directory is unknown or missing.
/// </summary>
public sealed class TargetResolver
{
    private readonly IFileSystem fileSystem;

    private readonly IRegistryReader registry;

    private readonly IEnvironment environment;

    public TargetResolver(IFileSystem fileSystem, IRegistryReader registry, IEnvironment environment)
    {
        this.fileSystem = fileSystem;
        this.registry = registry;
        this.environment = environment;
    }

    /// <summary>Resolve the XPhone root and the keyword-to-directory target map.</summary>
    public IReadOnlyDictionary<string, string> Resolve(InstallerOptions options)
    {
        var installDir = registry.ReadString(options.RegistryKey, "InstallDir");
        // Null, empty or whitespace registry values all fall back to the default.
        if (string.IsNullOrWhiteSpace(installDir))
        {
            installDir = options.DefaultInstallDir;
        }

        // The fallback directory is also checked, so a missing default still fails.
        if (!fileSystem.Directory.Exists(installDir))
        {
            throw new InstallerException(InstallExitCode.InstallDirNotFound,"XPhone installation directory not found: " + installDir);
        }

        // Ignoring case lets a lookup of "bin" or "BIN" find the Bin entry.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Bin"] = installDir,
            ["common64"] = RequireVariable("CommonProgramFiles"),
            ["common32"] = RequireVariable("CommonProgramFiles(x86)"),
            ["powershell"] = fileSystem.Path.Combine(RequireVariable("ProgramFiles"), "WindowsPowerShell", "Modules")
        };
    }

    /// <summary>
    /// A blank or whitespace variable also throws, with the same exit code as a missing install
    /// directory.
    /// </summary>
    private string RequireVariable(string name)
    {
        var value = environment.GetVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InstallerException(InstallExitCode.InstallDirNotFound,"Required environment variable is not set: " + name);
        }

        return value;
    }
}
