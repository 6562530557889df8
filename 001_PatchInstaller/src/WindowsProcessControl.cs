using System.Diagnostics;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Ends processes by name and starts executables.
/// </summary>
public sealed class WindowsProcessControl : IProcessControl
{
    /// <summary>Ends every process with the given name (without ".exe") and waits for it to exit.</summary>
    public void Kill(string processName)
    {
        foreach (Process process in Process.GetProcessesByName(processName))
        {
            using (process)
            {
                try
                {
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(10000);
                }
                catch (InvalidOperationException)
                {
                    // The process has already exited.
                }
            }
        }
    }

    /// <summary>Starts the executable in its own folder; false when it could not be started.</summary>
    public bool TryStart(string executablePath)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(executablePath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath) ?? string.Empty
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
