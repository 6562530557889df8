/*
 * Checks that the process runs with Administrator rights and, when an UNDO folder sits beside the
 * executable, lets the operator choose between applying the patch and undoing it. It then wires
 * the installer's collaborators by hand and runs a single pass. One FileSystem, FileHasher,
 * registry reader, process control, gacutil installer and IIS pool controller are each shared by
 * several components, and the console UI is handed to many of them for reporting. Ctrl+C becomes a
 * cancellation token instead of ending the process.
 */
using System.IO.Abstractions;
using System.Security.Principal;
using CALBEREL.ReleaseTools.PatchInstaller;
using CALBEREL.ReleaseTools.PatchInstaller.Core;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;
using CALBEREL.ReleaseTools.PatchInstaller.Infrastructure;

/// <summary>
/// Entry point: elevation guard, Undo prompt, console UI, then one <see cref="CALBEREL.ReleaseTools.PatchInstaller.Core.PatchInstaller.RunAsync"/>.
/// The RunAsync return value is the process exit code.
/// </summary>
internal class Program
{
    /// <summary>
    /// Elevation guard, Undo prompt, console UI, then one
    /// <see cref="CALBEREL.ReleaseTools.PatchInstaller.Core.PatchInstaller.RunAsync"/>; the return value is the process exit code.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // The trailing separator is trimmed because basePath doubles as the default patch root.
        string basePath = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The name carries only the date, so every run on the same day gets the same log file
        // name.
        string logPath = Path.Combine(basePath, $"LOG_INSTALL_PATCH_{DateTime.Now:yyyy-MM-dd}.txt");

        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch
        {
            // Output encoding is cosmetic (special characters only); a redirected or
            // otherwise uncoloured console must never abort the installer.
        }

        // The UI is created before the elevation check so that the refusal below can go through
        // Report.
        ConsoleUi ui = new ConsoleUi(logPath);
        ui.WriteHeader();

        if (!IsAdministrator())
        {
            ui.Report(LogLevel.Error, "This installer must be run as Administrator.");
            // The run stops here with exit code 1, before any installer component has been built.
            return 1;
        }

        string patchRoot = basePath;
        string undoRoot = Path.Combine(basePath, "UNDO");

        // Undo starts only on explicit consent.
        if (Directory.Exists(undoRoot))
        {
            switch (ui.PromptRunChoice())
            {
                case RunChoice.Undo:
                    // In an undo run the installer takes its files from the UNDO folder instead of
                    // the script folder, and the UI is told so through IsUndoRun.
                    patchRoot = undoRoot;
                    ui.IsUndoRun = true;
                    break;

                case RunChoice.Cancel:
                    ui.Report(LogLevel.Warning, "Cancelled by the operator.");
                    return (int)InstallExitCode.AbortedByOperator;

                default:
                    break; // Any other choice keeps the patch root in the script folder.
            }
        }

        InstallerOptions options = new InstallerOptions
        {
            PatchRoot = patchRoot
        };

        IFileSystem fileSystem = new FileSystem();
        FileHasher hasher = new FileHasher(fileSystem);
        WindowsRegistryReader registryReader = new WindowsRegistryReader();
        WindowsProcessControl processControl = new WindowsProcessControl();
        GacUtilInstaller gacInstaller = new GacUtilInstaller();
        // This one controller instance goes both to ServerShutdown and directly to the installer.
        IisPoolController iisController = new IisPoolController(new AppCmdIisControl(ui), ui);

        CALBEREL.ReleaseTools.PatchInstaller.Core.PatchInstaller installer = new CALBEREL.ReleaseTools.PatchInstaller.Core.PatchInstaller(
            new TargetResolver(
                fileSystem,
                registryReader,
                new EnvironmentReader()),
            new PatchFileEnumerator(fileSystem),
            new UndoBackup(fileSystem, gacInstaller, ui),
            ui,
            new ServerShutdown(processControl, new WindowsServiceControl(), iisController, ui, registryReader, ui),
            iisController,
            new LockWaiter(new RestartManagerLockProbe(), ui),
            new FileCopier(fileSystem, hasher, ui),
            new GacInstaller(fileSystem, gacInstaller, ui),
            new PatchVerifier(fileSystem, hasher, gacInstaller, ui),
            new FileUnblocker(),
            new ServerManagerLauncher(fileSystem, processControl),
            new PatchReadMeReader(fileSystem),
            ui);

        using CancellationTokenSource cancellation = new CancellationTokenSource();
        Console.CancelKeyPress += (_, eventArgs) =>
        {
            // Cancelling the key press keeps the process alive, so RunAsync can see the token and
            // still return its own exit code.
            eventArgs.Cancel = true;
            cancellation.Cancel();
        };

        int exitCode = await installer.RunAsync(options, cancellation.Token);

        // The pause happens only on an interactive console, so scripted runs with redirected
        // output do not block on ReadLine.
        if (!Console.IsOutputRedirected)
        {
            Console.WriteLine();
            Console.WriteLine("Press <Enter> to close...");
            Console.ReadLine();
        }

        return exitCode;
    }

    internal static bool IsAdministrator()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // Under UAC this is true only for an elevated token, not merely for a member of the
        // Administrators group.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
