using System.Diagnostics;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Stops and starts IIS application pools with IIS's <c>appcmd.exe</c>
/// (<c>%windir%\system32\inetsrv\appcmd.exe</c>).
/// </summary>
public sealed class AppCmdIisControl : IIisControl
{
    private readonly IInstallerReporter _reporter;

    public AppCmdIisControl(IInstallerReporter reporter) => _reporter = reporter;

    public void StopPool(string poolName) => Run("stop", poolName);

    public void StartPool(string poolName) => Run("start", poolName);

    /// <summary>
    /// Runs <c>appcmd {action} apppool /apppool.name:"{pool}"</c>. A missing appcmd (IIS not
    /// installed) or a non-zero exit (pool unknown, already stopped or started) is reported as a
    /// warning, since the pool then is not in the way of the install.
    /// </summary>
    private void Run(string action, string poolName)
    {
        string appCmd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "system32", "inetsrv", "appcmd.exe");
        if (!File.Exists(appCmd))
        {
            _reporter.Report(LogLevel.Warning, $"IIS appcmd not found ({appCmd}); skipping {action} of pool {poolName}.");
            return;
        }

        ProcessStartInfo startInfo = new ProcessStartInfo(appCmd)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(action);
        startInfo.ArgumentList.Add("apppool");
        startInfo.ArgumentList.Add("/apppool.name:" + poolName);

        using Process process = Process.Start(startInfo)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        string message = (output + " " + error.Result.Trim()).Trim();

        if (process.ExitCode != 0)
        {
            _reporter.Report(LogLevel.Warning, $"appcmd {action} apppool {poolName} exited {process.ExitCode}: {message}");
        }
    }
}
