/*
 * Stands in for the registry, environment, processes, GAC, IIS, services, lock probe and
 * unblocker, and records each action as a short string in Calls. Tests change Fs, Registry,
 * Services, Locked or GacRegisters before RunAsync, which joins the real core classes and returns
 * the exit code. Console is process-wide and RunAsync swaps its streams, so test parallelization
 * is switched off for the assembly.
 */
using Xunit;
using System.IO.Abstractions.TestingHelpers;
using System.Text.RegularExpressions;
using CALBEREL.ReleaseTools.PatchInstaller;
using CALBEREL.ReleaseTools.PatchInstaller.Core;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PatchInstaller.Tests;

/// <summary>
/// A patch folder over an install folder on a MockFileSystem, the Windows parts as one test
/// double, and the installer joined as Program joins it, with ConsoleUi on redirected console.
/// </summary>
internal sealed class Rig : IRegistryReader, IEnvironment, IProcessControl, IGac, IIisControl, IServiceControl, ILockProbe, IFileUnblocker
{
    /// <summary>
    /// Used only to read the default registry key and pool names, so tests follow whatever
    /// InstallerOptions defaults to.
    /// </summary>
    public static readonly InstallerOptions Defaults = new() { PatchRoot = "/patch" };
    public static readonly string Key = Defaults.RegistryKey;
    public static readonly string FirstPool = Defaults.IisPoolNames[0], LastPool = Defaults.IisPoolNames[^1];

    /// <summary>
    /// The install folder holds v1 files, the patch folder holds v2 files in its category folders,
    /// and /gac plays the global cache with Lib v1.
    /// </summary>
    public MockFileSystem Fs { get; } = new(new Dictionary<string, MockFileData>
    {
        ["/install/App.dll"] = new("App v1"),
        ["/install/sub/Module.dll"] = new("Module v1"),
        ["/install/ServerMng.exe"] = new("server manager"),
        ["/patch/Install-Patch.exe"] = new("installer"),
        ["/patch/ReadMe.txt"] = new("<description>\nDE\nBehebt X.\nEN\nFixes X.\n</description>\n"),
        ["/patch/Bin/App.dll"] = new("App v2"),
        ["/patch/Bin/sub/Module.dll"] = new("Module v2"),
        ["/patch/Bin/New.txt"] = new("new"),
        ["/patch/common64/Shared.dll"] = new("Shared v2"),
        ["/patch/powershell/Mod/Mod.psm1"] = new("module"),
        ["/patch/Gac/gacutil.exe"] = new("gacutil"),
        ["/patch/Gac/Lib.dll"] = new("Lib v2"),
        ["/gac/Lib.dll"] = new("Lib v1"),
    });

    /// <summary>
    /// Keys join key path and value name with "|", as ReadString looks them up.
    /// </summary>
    public Dictionary<string, string?> Registry { get; } = new() { [Key + "|InstallDir"] = "/install" };
    public List<string> Services { get; } = ["AtlasTelephony"];
    /// <summary>
    /// Nothing removes entries, so a locked path stays locked for the whole run.
    /// </summary>
    public HashSet<string> Locked { get; } = [];
    public bool GacRegisters { get; set; } = true;
    public List<string> Calls { get; } = [];
    /// <summary>
    /// The Guid gives each Rig its own log file.
    /// </summary>
    public string LogPath { get; } = Path.Combine(Path.GetTempPath(), $"pi-test-{Guid.NewGuid():N}.txt");
    /// <summary>
    /// Holds the console text of the most recent run only.
    /// </summary>
    public string Output { get; private set; } = "";

    public string Text(string path) => Fs.File.ReadAllText(path);

    /// <summary>
    /// Millisecond poll and lock timeouts and no copy retry delay keep failing paths fast;
    /// confirmation falls back to the console UI.
    /// </summary>
    public async Task<int> RunAsync(string patchRoot, bool undo, string[] answers, IInstallConfirmation? confirmation = null)
    {
        StringWriter output = new();
        Console.SetOut(output);
        Console.SetIn(new Answers(answers, output));
        ConsoleUi ui = new(LogPath) { IsUndoRun = undo };
        FileHasher hasher = new(Fs);
        // The same pool controller serves both the shutdown step and the installer.
        IisPoolController iis = new(this, ui);
        var installer = new CALBEREL.ReleaseTools.PatchInstaller.Core.PatchInstaller(
            new TargetResolver(Fs, this, this), new PatchFileEnumerator(Fs), new UndoBackup(Fs, this, ui), confirmation ?? ui,
            new ServerShutdown(this, this, iis, ui, this, ui), iis, new LockWaiter(this, ui), new FileCopier(Fs, hasher, ui),
            new GacInstaller(Fs, this, ui), new PatchVerifier(Fs, hasher, this, ui), this, new ServerManagerLauncher(Fs, this),
            new PatchReadMeReader(Fs), ui);
        int code = await installer.RunAsync(new InstallerOptions
        {
            PatchRoot = patchRoot,
            PollInterval = TimeSpan.FromMilliseconds(1),
            LockWaitTimeout = TimeSpan.FromMilliseconds(5),
            CopyRetryDelay = TimeSpan.Zero
        });
        Output = output.ToString();
        return code;
    }

    /// <summary>
    /// A missing entry gives null.
    /// </summary>
    public string? ReadString(string keyPath, string valueName) => Registry.GetValueOrDefault(keyPath + "|" + valueName);

    /// <summary>
    /// Any other variable reads as an empty string.
    /// </summary>
    public string GetVariable(string name) => name switch
    {
        "CommonProgramFiles" => "/cpf",
        "CommonProgramFiles(x86)" => "/cpf86",
        "ProgramFiles" => "/pf",
        _ => ""
    };

    public void Kill(string processName) => Calls.Add("kill " + processName);

    public bool TryStart(string executablePath)
    {
        Calls.Add("start " + executablePath);
        return true;
    }

    public void Install(string dllPath)
    {
        Calls.Add("gac " + Path.GetFileName(dllPath));
        // Overwriting lets a later install or undo replace the registered copy.
        if (GacRegisters) Fs.File.Copy(dllPath, "/gac/" + Path.GetFileName(dllPath), true);
    }

    /// <summary>
    /// The lookup goes by file name only under /gac.
    /// </summary>
    public string? FindInstalledAssembly(string dllPath)
    {
        string installed = "/gac/" + Path.GetFileName(dllPath);
        return Fs.File.Exists(installed) ? installed : null;
    }

    public void StopPool(string poolName) => Calls.Add("stop pool " + poolName);

    public void StartPool(string poolName) => Calls.Add("start pool " + poolName);

    /// <summary>
    /// ToList returns a copy, so Stop removing names doesn't disturb a caller iterating it.
    /// </summary>
    public IReadOnlyList<string> GetActiveServiceNames(string prefix) => Services.Where(s => s.StartsWith(prefix)).ToList();

    public void Stop(string serviceName)
    {
        Calls.Add("stop service " + serviceName);
        Services.Remove(serviceName);
    }

    public bool IsLocked(string path) => Locked.Contains(path);

    /// <summary>
    /// Every query gets this same fixed answer, whatever paths are asked about.
    /// </summary>
    public IReadOnlyList<string> GetLockingProcesses(IReadOnlyCollection<string> paths) => ["ServerMng.exe (PID 42)"];

    public void UnblockRecursive(string root) => Calls.Add("unblock " + root);

    /// <summary>Operator input; "CODE" types the shutdown code the console shows.</summary>
    private sealed class Answers(string[] answers, StringWriter output) : TextReader
    {
        private readonly Queue<string> _answers = new(answers);

        public override string? ReadLine()
        {
            // Running out of answers reads as end of input.
            if (!_answers.TryDequeue(out string? answer)) return null;
            // It takes the four digits from the first prompt found in all output so far, or gives
            // an empty string if none was shown.
            return answer == "CODE" ? Regex.Match(output.ToString(), @"Type (\d{4}) to confirm").Groups[1].Value : answer;
        }
    }
}
