/*
 * Sends maintenance commands through host console lines and checks what they change on disk, what
 * they log, or what they send on the network. File ages are faked by setting last-write times
 * relative to now. Log output is captured by swapping StandIn.Out for the duration of one action.
 * The log clean-up test also writes a logfile.conf.xml and switches the process working directory.
 * The UDP tests bind loopback listeners and hand their ports to the hole puncher through the
 * remote SDP.
 */
using System.Net;
using System.Net.Sockets;
using FreeSWITCH.Native.NativeImplementation;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

[Collection(HostCollection.Name)]
public class MaintenanceTests
{
    /// <summary>
    /// The template's {0} is the criteria value and {1} is the unit, e.g. 2 and "hours".
    /// </summary>
    const string Args = "folder:|recordings]|[deleteCriteria:|lastChangeTime]|[criteriaValue:|{0}]|[criteriaUnit:|{1}";
    readonly HostFixture m_host;

    public MaintenanceTests(HostFixture a_host)
    {
        m_host = a_host;
        m_host.Reset();
    }

    // A fresh folder below the base dir holding files of the given ages (seconds).
    static string Files(string a_dir, params (string Name, double Age)[] a_files)
    {
        // The folder is recreated, so files left by an earlier test in the same run cannot change
        // the result.
        if (Directory.Exists(a_dir)) Directory.Delete(a_dir, true);
        Directory.CreateDirectory(a_dir);
        foreach (var (name, age) in a_files)
        {
            string path = Path.Combine(a_dir, name);
            // A name may contain a subfolder, such as "sub/old.wav", whose directory is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, name);
            // The age is counted back from now in seconds, e.g. 3 * 3600 makes a file three hours
            // old.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(-age));
        }
        return a_dir;
    }

    static string[] Names(string a_dir) =>
        Directory.GetFiles(a_dir, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(a_dir, f)).OrderBy(n => n, StringComparer.Ordinal).ToArray();

    // The console output (logs) of an action.
    static string Output(Action a_action)
    {
        var old = StandIn.Out;
        var writer = new StringWriter();
        StandIn.Out = writer;
        // WaitBackground lets background work finish logging before the writer is read; the
        // finally block restores the old writer even when the action throws.
        try { a_action(); StandIn.WaitBackground(); }
        finally { StandIn.Out = old; }
        return writer.ToString();
    }

    [Theory]
    [InlineData(2, "hours", 3 * 3600, 3600)]
    [InlineData(2, "minutes", 3 * 60, 60)]
    [InlineData(10, "seconds", 30, 0)]
    public void CleanUpFolderDeletesOlderRecordingsOnly(int a_value, string a_unit, double a_oldAge, double a_newAge)
    {
        // With 2 hours, the three-hour-old top-level file goes and the one-hour-old file stays;
        // sub/old.wav is expected to survive, so only top-level files are deleted.
        string dir = Files(StandIn.GetGlobal("recordings_dir"), ("old.wav", a_oldAge), ("new.wav", a_newAge), ("sub/old.wav", a_oldAge));

        Assert.Equal("+OK", m_host.Line("CALBEREL_CleanUpFolder " + string.Format(Args, a_value, a_unit)));
        Assert.Equal(new[] { "new.wav", Path.Combine("sub", "old.wav") }, Names(dir));
    }

    [Theory]
    [InlineData("help")]
    [InlineData("--help")]
    [InlineData("-h")]
    public void CleanUpFolderHelp(string a_arg)
    {
        Assert.StartsWith("+OK \nUsage:\n\tmanagedcore CALBEREL_CleanUpFolder folder:|recordings]|[", m_host.Line("CALBEREL_CleanUpFolder " + a_arg));
    }

    [Theory]
    [InlineData("", "Argument list error: a_argList is null or empty!")]
    [InlineData("folder:|recordings]|[criteriaValue:|1]|[criteriaUnit:|hours", "The argument list must have a size")]
    [InlineData("folder:|recordings]|[deleteCriterion:|x]|[criteriaValue:|1]|[criteriaUnit:|hours", "The key word 'deleteCriteria' is missing!!")]
    [InlineData("folder:|recordings]|[deleteCriteria:|lastChangeTime]|[criteriaValue:|0]|[criteriaUnit:|hours", "The key word 'criteriaValue' is missing, or")]
    [InlineData("folder:|recordings]|[deleteCriteria:|lastChangeTime]|[criteriaValue:|1]|[criteriaUnit:|Hours", "The unit 'Hours' is not supported!")]
    [InlineData("folder:|log]|[deleteCriteria:|lastChangeTime]|[criteriaValue:|1]|[criteriaUnit:|hours", "The folder 'log' is not supported!")]
    [InlineData("folder:|{recordings}]|[deleteCriteria:|lastChangeTime]|[criteriaValue:|1]|[criteriaUnit:|hours", "The folder '{recordings}' is not supported!")]
    [InlineData("folder:|recordings]|[folder:|recordings]|[criteriaValue:|1]|[criteriaUnit:|hours", "Argument list error: An item with the same key")]
    public void CleanUpFolderRejectsAMissingOrWrongKey(string a_args, string a_error)
    {
        // The file is old enough to be deleted by valid arguments, so the second assert proves
        // that a rejected command deletes nothing.
        string dir = Files(StandIn.GetGlobal("recordings_dir"), ("old.wav", 3 * 3600));

        Assert.StartsWith("-ERR " + a_error, m_host.Line("CALBEREL_CleanUpFolder " + a_args));
        Assert.Equal(new[] { "old.wav" }, Names(dir));
    }

    // FreeSWITCH's base dir is its working directory: the config is read from conf/autoload_configs there.
    string CleanUpLog(string a_args, params string[] a_logfileValues)
    {
        string conf = Path.Combine(m_host.BaseDir, "conf", "autoload_configs");
        Directory.CreateDirectory(conf);
        // One logfile param is written per value; with no values the settings hold only rollover.
        File.WriteAllText(Path.Combine(conf, "logfile.conf.xml"),
            "<configuration name=\"logfile.conf\"><profiles><profile name=\"default\"><settings>"
            + string.Concat(a_logfileValues.Select(v => $"<param name=\"logfile\" value=\"{v}\"/>"))
            + "<param name=\"rollover\" value=\"10485760\"/></settings></profile></profiles></configuration>");
        string cwd = Directory.GetCurrentDirectory();
        // The working directory is process-wide, so it is switched only for this call and restored
        // in finally.
        Directory.SetCurrentDirectory(m_host.BaseDir);
        try { return Output(() => m_host.Line("CALBEREL_CleanUpLog " + a_args)); }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    /// <summary>
    /// Ages: xcc.log, xcc.log.1 and other.log.1 are 10 days old, xcc.log.2 is 2 days old, and
    /// xcc.log.3 is one hour short of 5 days.
    /// </summary>
    string LogFiles() => Files(Path.Combine(m_host.BaseDir, "log", "cleanup"),
        ("xcc.log", 10 * 86400), ("xcc.log.1", 10 * 86400), ("xcc.log.2", 2 * 86400), ("xcc.log.3", 5 * 86400 - 3600), ("other.log.1", 10 * 86400));

    /// <summary>
    /// An empty or non-numeric count removes only the 10-day rotated file; 4 days also removes
    /// xcc.log.3 and 1 day removes xcc.log.2 as well, while xcc.log and other.log.1 are always
    /// kept.
    /// </summary>
    [Theory]
    [InlineData("", new[] { "other.log.1", "xcc.log", "xcc.log.2", "xcc.log.3" })]
    [InlineData("abc", new[] { "other.log.1", "xcc.log", "xcc.log.2", "xcc.log.3" })]
    [InlineData("4", new[] { "other.log.1", "xcc.log", "xcc.log.2" })]
    [InlineData("1", new[] { "other.log.1", "xcc.log" })]
    public void CleanUpLogDeletesXccLogsOlderThanTheDays(string a_days, string[] a_kept)
    {
        string dir = LogFiles();

        string log = CleanUpLog(a_days, Path.Combine(dir, "xcc.log"));

        // The run logs the logfile path it resolved, followed by its interval.
        Assert.Contains($"Logfile:{Path.Combine(dir, "xcc.log")}; Interval:", log);
        Assert.Equal(a_kept, Names(dir));
    }

    // A relative logfile value, or none (FreeSWITCH's default "log/"), lies below the working directory.
    [Theory]
    [InlineData("cleanup", "log/cleanup/xcc.log")]
    [InlineData("", null)]
    public void CleanUpLogFindsARelativeLogFolder(string a_sub, string a_value)
    {
        // xcc.log.2 is brand new, so with a 5-day limit only the 10-day file may go.
        string dir = Files(Path.Combine(m_host.BaseDir, "log", a_sub), ("xcc.log.1", 10 * 86400), ("xcc.log.2", 0));

        // A null a_value writes no logfile param at all.
        CleanUpLog("5", a_value == null ? Array.Empty<string>() : new[] { a_value });

        Assert.Equal(new[] { "xcc.log.2" }, Names(dir));
    }

    [Theory]
    [InlineData("The logfile.conf.xml have more then one attribute with the name logfile! 2", "a", "b")]
    [InlineData("The param -> logfile element have an empty value attribute!", "")]
    public void CleanUpLogDeletesNothingWithoutOneLogfileValue(string a_error, params string[] a_values)
    {
        string dir = LogFiles();

        // With two logfile values, or an empty one, an error is logged and all 5 files remain.
        Assert.Contains(a_error, CleanUpLog("1", a_values));
        Assert.Equal(5, Names(dir).Length);
    }

    [Theory]
    [InlineData("managedcore")]
    [InlineData("managedrun")]
    public void RemoveFileRemovesTheFile(string a_command)
    {
        string dir = Files(Path.Combine(m_host.BaseDir, "remove"), ("a.wav", 0), ("b.wav", 0));

        // Both managedcore and managedrun must run the command and log the removal.
        string log = Output(() => m_host.Line($"{a_command} CALBEREL_RemoveFile {Path.Combine(dir, "a.wav")}"));

        Assert.Contains($"Remove file '{Path.Combine(dir, "a.wav")}'", log);
        Assert.Equal(new[] { "b.wav" }, Names(dir));
    }

    [Theory]
    [InlineData("managedcore", "", "Argument is empty! -> CALBEREL_RemoveFile <path><filename>")]
    [InlineData("managedrun", "", "Argument is empty! -> CALBEREL_RemoveFile <path><filename>")]
    [InlineData("managedcore", "none.wav", "File '{0}' does not exist! -> CALBEREL_RemoveFile <path><filename>")]
    [InlineData("managedrun", "none.wav", "File '{0}' does not exist! -> CALBEREL_RemoveFile <path><filename>")]
    public void RemoveFileLogsAnEmptyArgumentOrAMissingFile(string a_command, string a_name, string a_error)
    {
        // A named file is looked for under the base dir, where it does not exist.
        string path = a_name.Length > 0 ? Path.Combine(m_host.BaseDir, a_name) : "";

        Assert.Contains("[ERR] [CALBEREL] CALBEREL_RemoveFile:DoIt(...) => " + string.Format(a_error, path),
            Output(() => m_host.Line($"{a_command} CALBEREL_RemoveFile {path}")));
    }

    [Fact]
    public void PlayRecordInfoIsFalseForAListedCaller()
    {
        // The list is pipe-separated and set as a global variable.
        m_host.Line("global_setvar audio_rec_no_msg_list=100|+4930123|200");

        // A caller that is listed exactly gets false; 300, which is not listed, gets true.
        Assert.Equal("false", m_host.Line("CALBEREL_PlayRecordInfo +4930123"));
        Assert.Equal("true", m_host.Line("CALBEREL_PlayRecordInfo 300"));
    }

    [Theory]
    [InlineData("", "100")]
    [InlineData("100|anonymous", "anonymous")]
    [InlineData("100|anonymous", "")]
    [InlineData("100|200", "10")]
    public void PlayRecordInfoIsTrueForAnEmptyListAnonymousOrNoExactMatch(string a_list, string a_callerId)
    {
        m_host.Line("global_setvar audio_rec_no_msg_list=" + a_list);

        Assert.Equal("true", m_host.Line("CALBEREL_PlayRecordInfo " + a_callerId));
    }

    /// <summary>
    /// Binds an ephemeral loopback port; the 500 ms receive timeout ends the read loop in Received.
    /// </summary>
    static UdpClient Listener() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)) { Client = { ReceiveTimeout = 500 } };

    static int Port(UdpClient a_client) => ((IPEndPoint)a_client.Client.LocalEndPoint!).Port;

    /// <summary>
    /// Binds and releases a port so its number can be given to the app as a local media port.
    /// </summary>
    static int FreePort() { using var u = Listener(); return Port(u); }

    // The STUN binding requests a listener got: the source ports.
    static List<int> Received(UdpClient a_listener)
    {
        var from = new List<int>();
        try
        {
            // Reads until the receive timeout throws; each packet must be 20 bytes long with the
            // fixed 8-byte start, and its source port is recorded.
            while (true)
            {
                var source = new IPEndPoint(IPAddress.Loopback, 0);
                byte[] data = a_listener.Receive(ref source);
                Assert.Equal(20, data.Length);
                Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x21, 0x12, 0xA4, 0x42 }, data.Take(8));
                from.Add(source.Port);
            }
        }
        catch (SocketException) { }
        return from.OrderBy(p => p).ToList();
    }

    // Runs the app on a call whose remote SDP has a candidate for each listener.
    (List<int> First, List<int> Second) HolePunch(string a_args, Dictionary<string, string> a_vars, string a_moreSdp = "")
    {
        using UdpClient first = Listener(), second = Listener();
        // Candidates 1 and 3 point at the listeners; candidate 2 has an unparsable address and
        // must be skipped without stopping the others.
        a_vars["switch_r_sdp"] = "v=0\nm=audio 40000 RTP/AVP 0\n"
            + $"a=candidate:1 1 udp 2130706431 127.0.0.1 {Port(first)} typ host generation 0\n"
            + "a=candidate:2 1 udp 2130706431 not-an-address 1 typ host\n"
            + $"a=candidate:3 1 udp 2130706431 127.0.0.1 {Port(second)} typ host generation 0\n" + a_moreSdp;
        StandIn.NewCall("hole", a_vars);
        // The argument is the local address the app sends from.
        m_host.Line("app hole CALBEREL_UdpHolePuncher " + a_args);
        return (Received(first), Received(second));
    }

    [Theory]
    [InlineData("127.0.0.1", "")]
    [InlineData("127.0.0.2", "a=candidate:4 1 udp 2130706431 2001:db8::1 40000 typ host\n")]    // an IPv6 candidate; the address has no DNS entry
    public void UdpHolePuncherSendsABindingRequestFromEachLocalPortToEachCandidate(string a_local, string a_moreSdp)
    {
        int audio = FreePort(), video = FreePort();

        var (first, second) = HolePunch(a_local, new() { ["local_media_port"] = audio.ToString(), ["local_video_port"] = video.ToString() }, a_moreSdp);

        // Each listener must get one request from the audio port and one from the video port.
        var expected = new[] { audio, video }.OrderBy(p => p);
        Assert.Equal(expected, first);
        Assert.Equal(expected, second);
    }

    [Theory]
    [InlineData("127.0.0.1", "audio", "", 1)]
    [InlineData("127.0.0.1", "", "video", 0)]
    [InlineData("", "audio", "video", 0)]
    [InlineData("127.0.0.1 127.0.0.1", "audio", "video", 0)]
    [InlineData("localhost", "audio", "video", 0)]
    public void UdpHolePuncherNeedsOneLocalAddressAndTheAudioPort(string a_args, string a_audio, string a_video, int a_sent)
    {
        // A port variable is set only when its column is non-empty. Sends happen only with exactly
        // one IP-literal local address and an audio port; audio alone yields 1 packet per
        // listener, and "localhost", two addresses or a missing audio port yield none.
        var vars = new Dictionary<string, string>();
        if (a_audio.Length > 0) vars["local_media_port"] = FreePort().ToString();
        if (a_video.Length > 0) vars["local_video_port"] = FreePort().ToString();

        var (first, second) = HolePunch(a_args, vars);

        Assert.Equal(a_sent, first.Count);
        Assert.Equal(a_sent, second.Count);
    }
}
