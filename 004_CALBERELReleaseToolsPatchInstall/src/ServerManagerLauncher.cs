using System.Collections.Generic;
using System.IO.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Core;

/// <summary>
/// Starts XPhone's Server Manager (ServerMng.exe) from the Bin folder. No-op when the Bin folder
/// or ServerMng.exe is absent.
/// </summary>
public sealed class ServerManagerLauncher
{
    private const string ServerManagerExe = "ServerMng.exe";

    private readonly IFileSystem fileSystem;

    private readonly IProcessControl processControl;

    public ServerManagerLauncher(IFileSystem fileSystem, IProcessControl processControl)
    {
        this.fileSystem = fileSystem;
        this.processControl = processControl;
    }

    /// <summary>Start ServerMng.exe from the directory mapped to the <c>Bin</c> target, when present.</summary>
    public void Launch(IReadOnlyDictionary<string, string> targetMap)
    {
        // Without a Bin mapping there is no known location for the executable, so nothing is
        // started.
        if (!targetMap.TryGetValue("Bin", out var binDir))
        {
            return;
        }

        var serverManager = fileSystem.Path.Combine(binDir, ServerManagerExe);
        if (fileSystem.File.Exists(serverManager))
        {
            // TryStart is used so a failure to launch the console does not fail an otherwise
            // finished install.
            processControl.TryStart(serverManager);
        }
    }
}
