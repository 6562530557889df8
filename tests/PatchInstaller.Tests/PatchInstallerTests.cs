/*
 * Checks the patch installer end to end against the Rig double: a full install, an undo run from
 * the backup it leaves, a declined confirmation, and each failure's exit code. The theory cases
 * set one fault before the run, through the registry, a lock, a file share, GAC behaviour or an
 * operator answer. Other tests call the target resolver and the ReadMe reader directly.
 */
using Xunit;
using System.IO.Abstractions.TestingHelpers;
using CALBEREL.ReleaseTools.PatchInstaller.Core;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Abstractions;
using CALBEREL.ReleaseTools.PatchInstaller.Core.Model;

namespace PatchInstaller.Tests;

public sealed class PatchInstallerTests
{
    [Fact]
    public async Task Install_BacksUpStopsCopiesRegistersVerifiesAndRestarts()
    {
        Rig rig = new();

        // The first answer accepts the plan and the second answers the shutdown prompt.
        int code = await rig.RunAsync("/patch", false, ["y", "CODE"]);

        Assert.Equal(0, code);
        Assert.Equal("App v2", rig.Text("/install/App.dll"));
        Assert.Equal("Module v2", rig.Text("/install/sub/Module.dll"));
        Assert.Equal("Shared v2", rig.Text("/cpf/Shared.dll"));
        Assert.True(rig.Fs.File.Exists("/pf/WindowsPowerShell/Modules/Mod/Mod.psm1"));
        Assert.Equal("Lib v2", rig.Text("/gac/Lib.dll"));
        // UNDO copies the patch layout (Bin, Gac) plus the installer and gacutil, so it can itself
        // be run as a patch, as the undo test does.
        Assert.Equal("App v1", rig.Text("/patch/UNDO/Bin/App.dll"));
        Assert.Equal("Lib v1", rig.Text("/patch/UNDO/Gac/Lib.dll"));
        Assert.True(rig.Fs.File.Exists("/patch/UNDO/Gac/gacutil.exe"));
        Assert.True(rig.Fs.File.Exists("/patch/UNDO/Install-Patch.exe"));
        // New.txt had no earlier version in the install folder, so the backup has nothing to keep
        // for it.
        Assert.False(rig.Fs.File.Exists("/patch/UNDO/Bin/New.txt"));
        // Applications, then pools, then services go down before anything is copied; pools come
        // back and the server manager starts last.
        int Index(string call) => rig.Calls.IndexOf(call);
        Assert.True(Index("kill ServerMng") < Index($"stop pool {Rig.FirstPool}"));
        Assert.True(Index($"stop pool {Rig.LastPool}") < Index("stop service AtlasTelephony"));
        Assert.True(Index("stop service AtlasTelephony") < Index("gac Lib.dll"));
        Assert.True(Index("gac Lib.dll") < Index($"start pool {Rig.FirstPool}"));
        // Calls[^1] makes the server manager start the very last recorded action.
        Assert.Equal("start /install/ServerMng.exe", rig.Calls[^1]);
        // ConsoleUi writes this log to the real temp folder, not to the mock file system.
        Assert.Contains("Run finished: Success", File.ReadAllText(rig.LogPath));
    }

    [Fact]
    public async Task UndoRun_RestoresTheBackedUpFilesAndGacAssembly()
    {
        Rig rig = new();
        // The undo run needs the UNDO folder that only a finished install creates.
        Assert.Equal(0, await rig.RunAsync("/patch", false, ["y", "CODE"]));

        int code = await rig.RunAsync("/patch/UNDO", true, ["y"]);

        Assert.Equal(0, code);
        Assert.Contains("Undo this patch? [y/N]", rig.Output);
        Assert.Equal("App v1", rig.Text("/install/App.dll"));
        Assert.Equal("Module v1", rig.Text("/install/sub/Module.dll"));
        Assert.Equal("Lib v1", rig.Text("/gac/Lib.dll"));
    }

    [Fact]
    public async Task DeclinedConfirmation_ChangesNothing()
    {
        Rig rig = new();

        int code = await rig.RunAsync("/patch", false, ["n"]);

        // Declining the plan gives 6, the same code as an unconfirmed shutdown in the theory
        // below.
        Assert.Equal(6, code);
        Assert.False(rig.Fs.Directory.Exists("/patch/UNDO"));
        Assert.Equal("App v1", rig.Text("/install/App.dll"));
        // Only the unblock of the patch folder comes before the prompt; nothing is stopped or
        // killed.
        Assert.Equal(["unblock /patch"], rig.Calls);
    }

    [Theory]
    [InlineData("install dir missing", 2, false)]
    [InlineData("lock timeout", 3, false)]
    [InlineData("copy failure", 4, true)]
    [InlineData("verification failure", 5, true)]
    [InlineData("shutdown not confirmed", 6, false)]
    public async Task FailedRun_EndsWithItsExitCode(string failure, int expected, bool partlyPatched)
    {
        Rig rig = new();
        string[] answers = ["y", "CODE"];
        switch (failure)
        {
            case "install dir missing": rig.Registry[Rig.Key + "|InstallDir"] = "/missing"; break;
            // App.dll never unlocks, so the 5 ms LockWaitTimeout from Rig runs out.
            case "lock timeout": rig.Locked.Add("/install/App.dll"); break;
            // The source New.txt can't be opened, yet App.dll still ends as v2, so the run fails
            // partway through copying.
            case "copy failure": rig.Fs.GetFile("/patch/Bin/New.txt").AllowedFileShare = FileShare.None; break;
            // The GAC double then records the install without changing /gac/Lib.dll, so
            // verification still sees v1.
            case "verification failure": rig.GacRegisters = false; break;
            case "shutdown not confirmed": answers = ["y", "abort"]; break;
        }

        int code = await rig.RunAsync("/patch", false, answers);

        Assert.Equal(expected, code);
        Assert.Equal(partlyPatched ? "App v2" : "App v1", rig.Text("/install/App.dll"));
        // Rollback advice is given only once files may have changed, and pools stay down then.
        Assert.Equal(partlyPatched, rig.Output.Contains("An UNDO backup exists"));
        // No pool is started again after any of these failures.
        Assert.DoesNotContain($"start pool {Rig.FirstPool}", rig.Calls);
        // The timeout message names the processes that the lock probe reports.
        if (failure == "lock timeout") Assert.Contains("ServerMng.exe (PID 42)", rig.Output);
    }

    [Fact]
    public async Task Plan_MapsCategoryFoldersToTargetsAndReadsTheReadMe()
    {
        Rig rig = new();
        // Capture returns false, so the run stops after planning and no answers are needed.
        Capture confirmation = new();

        await rig.RunAsync("/patch", false, [], confirmation);

        InstallerPlan plan = confirmation.Plan!;
        Assert.Equal("/install", plan.TargetBaseDir);
        Assert.Equal(7, plan.IisPools);
        Assert.Equal("Behebt X.", plan.ReadMe.Description);
        // Order() makes the check independent of enumeration order; the Gac folder and top-level
        // files don't appear as planned files.
        Assert.Equal(
            ["Bin:App.dll>/install/App.dll", "Bin:New.txt>/install/New.txt", "Bin:sub/Module.dll>/install/sub/Module.dll",
             "common64:Shared.dll>/cpf/Shared.dll", "powershell:Mod/Mod.psm1>/pf/WindowsPowerShell/Modules/Mod/Mod.psm1"],
            plan.Files.Select(f => $"{f.Category}:{f.RelativePath}>{f.TargetPath}").Order());
    }

    [Theory]
    [InlineData("", "/default")]
    [InlineData("/install", "/install")]
    public void TargetMap_TakesInstallDirFromRegistryElseDefault(string registered, string expectedBin)
    {
        Rig rig = new();
        // The fallback folder must exist for the empty registry value to resolve to it.
        rig.Fs.AddDirectory("/default");
        rig.Registry[Rig.Key + "|InstallDir"] = registered;

        var map = new TargetResolver(rig.Fs, rig, rig).Resolve(new InstallerOptions { PatchRoot = "/patch", DefaultInstallDir = "/default" });

        Assert.Equal(expectedBin, map["BIN"]);
        Assert.Equal("/cpf86", map["Common32"]);
    }

    /// <summary>
    /// The cases cover a German description with a two-line English one, an empty German part
    /// falling back to English, text without DE/EN markers giving nothing, and dash items with
    /// entities decoded and blank or undashed lines dropped.
    /// </summary>
    [Theory]
    [InlineData("<description>\nDE\nDeutsch\nEN\nEnglish\nmore\n</description>", "Deutsch", null, "English\nmore")]
    [InlineData("<description>\nDE\n\nEN\nEnglish\n</description>", "English", null, "English")]
    [InlineData("<description>\nEnglish only\n</description>", null, null, null)]
    [InlineData("<dependencies>\n- Server 9 &amp; later\nnote\n-  \n- .NET 4.8\n</dependencies>", null, "Server 9 & later|.NET 4.8", null)]
    public void ReadMe_ParsesBilingualSectionsAndPrerequisites(string content, string? description, string? prerequisites, string? english)
    {
        MockFileSystem fs = new(new Dictionary<string, MockFileData> { ["/p/ReadMe.txt"] = new(content) });

        PatchReadMe readMe = new PatchReadMeReader(fs).Read("/p");

        Assert.Equal(description, readMe.Description);
        Assert.Equal(english, readMe.DescriptionEN);
        // An empty prerequisite list is compared as null.
        Assert.Equal(prerequisites, readMe.Prerequisites.Count == 0 ? null : string.Join("|", readMe.Prerequisites));
    }

    private sealed class Capture : IInstallConfirmation
    {
        public InstallerPlan? Plan { get; private set; }

        public bool Confirm(InstallerPlan plan)
        {
            Plan = plan;
            return false;
        }
    }
}
