/*
 * Drives the call-center plug-ins through the shared host, with canned callcenter_config answers
 * set for every test. The agent-contact tests first store two users through the database command,
 * then check the single API command the plug-in sends and the agent name stored in fmcUserData.
 * The fallback tests put the fallback list in a channel variable, run the app again and again, and
 * read the call's actions and variables. The rest check the queue agent report, the clean-up of
 * call-center tables, files and globals, and a status log that does nothing.
 */
using System.Data;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.DB;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

[Collection(HostCollection.Name)]
public class CallCenterTests
{
    readonly HostFixture m_host;

    // callcenter_config answers as the call-center module gives them: a header row, rows, +OK.
    const string AgentHeader = "name|instance_id|uuid|type|contact|status|state|max_no_answer|wrap_up_time|reject_delay_time|busy_delay_time|no_answer_delay_time|last_bridge_start|last_bridge_end|last_offered_call|last_status_change|no_answer_count|calls_answered|talk_time|ready_time|external_calls_count\n";
    /// <summary>
    /// Queue q1 has agents a1 to a4, with a3 at level 2 and a4 in Standby; q2 has only a1 and a2.
    /// </summary>
    const string Tiers = "queue|agent|state|level|position\nq1@default|a1|Ready|1|1\nq1@default|a2|Ready|1|2\nq1@default|a3|Ready|2|1\nq1@default|a4|Standby|1|3\nq2@default|a1|Ready|1|1\nq2@default|a2|Ready|1|1\n+OK\n";
    /// <summary>
    /// Entries are split by "]|[" and each key from its value by ":|". Index 0 goes to queue
    /// q2@default through gateway callcenter with timeout 20. Index 1 goes to 5000 through default
    /// with no timeout, and the sound is played once both are used.
    /// </summary>
    const string Fallback = "count:|2]|[queue:|q1@default]|[dest0:|q2@default]|[gateway0:|callcenter]|[timeout0:|20]|[dest1:|5000]|[gateway1:|default]|[sound:|ivr/closed.wav";

    /// <summary>
    /// Builds one row in the header's column order, varying only the name, last bridge end and
    /// ready time; a last offered call of 1765712460 is 60 seconds after a1's last bridge end.
    /// </summary>
    static string Agent(string a_name, string a_lastBridgeEnd, long a_readyTime) =>
        $"{a_name}|single_box||callback|loopback/100|Available|Waiting|3|10|10|60|0|1765700000|{a_lastBridgeEnd}|1765712460|1765700000|1|5|300|{a_readyTime}|0\n";

    public CallCenterTests(HostFixture a_host)
    {
        m_host = a_host;
        m_host.Reset();
        // The host answers these exact command lines with the canned text instead of a real
        // call-center module.
        StandIn.Replies["callcenter_config tier list"] = Tiers;
        // a1 and a3 are still blocked (ready_time in the future), a2 is free; a4's times do not parse.
        StandIn.Replies["callcenter_config agent list"] = AgentHeader + Agent("a1", "1765712400", 4102444800) + Agent("a2", "1765713000", 1000)
            + Agent("a3", "1765714000", 4102444800) + Agent("a4", "x", 0) + "+OK\n";
    }

    // Users of gateway gw1: 4930100 (extension 100), 4930200 (extension 200, reached on its line number).
    void CreateUsers()
    {
        // The common tables must exist before any user can be stored.
        m_host.Line("managedcore CALBEREL_DB createCommonDB");
        foreach (var (line, ext, e164) in new[] { ("4930100", "100", false), ("4930200", "200", true) })
        {
            // The helper sets only the gateway and line number, so the user fields are filled here
            // before the command is sent through the host.
            dbApiCmd cmd = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber("gw1", line);
            FmcGwFmcUser user = ((FmcGw)cmd.Items[0]).FmcUser;
            (user.isActive, user.extension, user.fromNumber, user.fromName) = (true, ext, line, "A");
            // This parameter makes the contact use the user's line number instead of its
            // extension, as the 4930200 case below expects.
            user.param = e164 ? new[] { new FmcGwFmcUserParam { name = "AgentContactAsE164", value = "true" } } : null;
            Assert.EndsWith("+OK", m_host.Db(cmd));
        }
    }

    static string AgentNameOf(string a_line)
    {
        using var db = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase();
        // Rows[0] throws when no user has this line, so callers only pass lines that CreateUsers
        // stored.
        db.ExecuteWithResult($"SELECT agentName FROM fmcUserData WHERE lineNumber = '{a_line}'", out DataTable t);
        return (string)t.Rows[0]["agentName"];
    }

    static string Output(System.Action a_run)
    {
        // The writer is put back in finally, so a run that throws still leaves the output going to
        // the old writer for later tests.
        var old = StandIn.Out;
        var sw = new StringWriter();
        StandIn.Out = sw;
        try { a_run(); } finally { StandIn.Out = old; }
        return sw.ToString();
    }

    [Fact]
    public void ConfigureAgentContactStoresTheAgentAndSetsItsContact()
    {
        CreateUsers();

        Assert.Equal("+OK", m_host.Line("CALBEREL_ConfigureAgentContact 4930100 agent1 20"));

        // The contact names gw1 as the agent profile and passes the redirecting, diversion and
        // recording variables as ${...} for each call. It puts the third argument 20 in
        // leg_timeout and reaches extension 100 through gateway gw1.
        Assert.Equal("callcenter_config agent set contact agent1 {calberel_agent_profile=gw1,calberel_redirecting_id=${calberel_redirecting_id},"
            + "calberel_diversion=${calberel_diversion},calberel_recording=${calberel_recording}}[leg_timeout=20]loopback/100/gw1/XML", StandIn.Commands.Single());
        Assert.Equal("agent1", AgentNameOf("4930100"));
    }

    /// <summary>
    /// Going by these cases, leg_timeout defaults to 30 when the value is missing, not a number, or
    /// followed by a fourth argument; 2 is raised to 4 and 120 lowered to 90; the E.164 user is
    /// reached on 4930200 instead of an extension.
    /// </summary>
    [Theory]
    [InlineData("4930100 agent1", "[leg_timeout=30]loopback/100/gw1/XML")]
    [InlineData("4930100 agent1 2", "[leg_timeout=4]loopback/100/gw1/XML")]
    [InlineData("4930100 agent1 120", "[leg_timeout=90]loopback/100/gw1/XML")]
    [InlineData("4930100 agent1 abc", "[leg_timeout=30]loopback/100/gw1/XML")]
    [InlineData("4930100 agent1 20 x", "[leg_timeout=30]loopback/100/gw1/XML")]
    [InlineData("4930200 agent2", "[leg_timeout=30]loopback/4930200/gw1/XML")]
    public void AgentContactTimeoutIsClampedAndE164UsersAreReachedOnTheirLine(string a_args, string a_contactEnd)
    {
        CreateUsers();

        Assert.Equal("+OK", m_host.Line("CALBEREL_ConfigureAgentContact " + a_args));

        Assert.EndsWith(a_contactEnd, StandIn.Commands.Single());
    }

    [Fact]
    public void RemoveClearsTheStoredAgentAndItsContact()
    {
        CreateUsers();
        m_host.Line("CALBEREL_ConfigureAgentContact 4930100 agent1");

        // REMOVE in place of an agent name clears the contact of the stored agent1 with '' and
        // stores an empty agent name.
        Assert.Equal("+OK", m_host.Line("CALBEREL_ConfigureAgentContact 4930100 REMOVE"));

        Assert.Equal("callcenter_config agent set contact agent1 ''", StandIn.Commands.Last());
        Assert.Equal("", AgentNameOf("4930100"));
    }

    [Theory]
    [InlineData("4930999 agent9", "-ERR")]
    [InlineData("4930100", "-ERR The argument list must have a size of 2 or higher!")]
    public void ConfigureAgentContactFailsWithoutAUserOrAgent(string a_args, string a_answerStart)
    {
        CreateUsers();

        // An unknown line and a missing agent both fail before any API command is sent.
        Assert.StartsWith(a_answerStart, m_host.Line("CALBEREL_ConfigureAgentContact " + a_args));

        Assert.Empty(StandIn.Commands);
    }

    [Fact]
    public void FallbackForwardingWalksTheFallbacksThenPlaysTheSoundAndHangsUp()
    {
        // The first run uses index 0: the call goes to q2@default in context callcenter, the
        // counter becomes 1 and call_timeout takes timeout0. An info event names the source queue,
        // the call and the target. The blocked agent gets its ready_time set to 0.
        var call = StandIn.NewCall("c1", new Dictionary<string, string> { ["CallCenterFallbackFwdDest"] = Fallback });

        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");

        Assert.Equal("TRANSFER q2@default XML callcenter", call.Actions.Last());
        Assert.Equal(("1", "20"), (call.Variables["CallCenterFallbackFwdDestCounter"], call.Variables["call_timeout"]));
        var info = StandIn.Events.Single(e => e.Subclass == "callcenter::info");
        Assert.Equal(new[] { "member-queue-fallback-fwd", "q1@default", "c1", "q2@default" },
            new[] { "CC-Action", "CC-Queue", "CC-Member-Session-UUID", "CC-Member-FWD-To" }.Select(info.Header));
        // Only a1 is blocked and in both queues.
        Assert.Equal(new[] { "callcenter_config agent set ready_time a1 0" }, StandIn.Commands.Where(c => c.Contains("ready_time")));

        // The second run uses index 1; there is no timeout1, so call_timeout falls back to 30.
        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");
        Assert.Equal("TRANSFER 5000 XML default", call.Actions.Last());
        Assert.Equal("30", call.Variables["call_timeout"]);

        // At counter 2, which equals count, the sound is played and the call hung up with an empty
        // cause. Both variables still exist but hold "", since indexing a missing one would throw.
        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");
        Assert.Equal(new[] { "EXECUTE playback ivr/closed.wav", "HANGUP " }, call.Actions.TakeLast(2));
        Assert.Equal("", call.Variables["CallCenterFallbackFwdDest"] + call.Variables["CallCenterFallbackFwdDestCounter"]);
    }

    /// <summary>
    /// A timeout below 15, including 0, is raised to 15, and one that does not parse gives 30.
    /// </summary>
    [Theory]
    [InlineData("5", "15")]
    [InlineData("0", "15")]
    [InlineData("abc", "30")]
    public void FallbackCallTimeoutIsAtLeast15Else30(string a_timeout, string a_callTimeout)
    {
        var call = StandIn.NewCall("c1", new Dictionary<string, string> { ["CallCenterFallbackFwdDest"] = Fallback.Replace("timeout0:|20", "timeout0:|" + a_timeout) });

        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");

        Assert.Equal(a_callTimeout, call.Variables["call_timeout"]);
    }

    /// <summary>
    /// Each list lacks something the step needs: the variable itself, count, a numeric count,
    /// dest0, gateway0, or gateway0's value. None of them may transfer, hang up, set a counter or
    /// raise an event.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("queue:|q1@default]|[dest0:|q2@default]|[gateway0:|callcenter")]
    [InlineData("count:|two]|[queue:|q1@default]|[dest0:|q2@default]|[gateway0:|callcenter")]
    [InlineData("count:|1]|[queue:|q1@default]|[gateway0:|callcenter")]
    [InlineData("count:|1]|[queue:|q1@default]|[dest0:|q2@default")]
    [InlineData("count:|1]|[queue:|q1@default]|[dest0:|q2@default]|[gateway0")]
    public void FallbackForwardingDoesNothingOnAnIncompleteList(string a_value)
    {
        var call = StandIn.NewCall("c1", a_value == null ? null : new Dictionary<string, string> { ["CallCenterFallbackFwdDest"] = a_value });

        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");

        Assert.DoesNotContain(call.Actions, a => a.StartsWith("TRANSFER") || a.StartsWith("HANGUP"));
        Assert.False(call.Variables.ContainsKey("CallCenterFallbackFwdDestCounter"));
        Assert.Empty(StandIn.Events);
    }

    [Fact]
    public void FallbackWithoutAQueueTransfers()
    {
        // Without a queue entry the destination is still used, and the transfer needs no queue.
        var call = StandIn.NewCall("c1", new Dictionary<string, string> { ["CallCenterFallbackFwdDest"] = "count:|1]|[dest0:|5000]|[gateway0:|default" });

        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");

        Assert.Equal("TRANSFER 5000 XML default", call.Actions.Last());
    }

    [Fact]
    public void FallbackToANonQueueResetsNoAgent()
    {
        // Starting at counter 1 picks destination 5000, which is no queue, so only the tier list
        // is fetched and no agent list or ready_time change follows.
        var call = StandIn.NewCall("c1", new Dictionary<string, string> { ["CallCenterFallbackFwdDest"] = Fallback, ["CallCenterFallbackFwdDestCounter"] = "1" });

        m_host.Line("app c1 CALBEREL_CallCenterFallbackForwarding");

        Assert.Equal(new[] { "callcenter_config tier list" }, StandIn.Commands);
    }

    [Fact]
    public void QueueAgentInfoLogsALinePerAgentOfTheQueue()
    {
        // The tier list is fetched before the agent list. For a1, 1765712400 and 1765712460 are
        // printed as 11:40:00 and 11:41:00; "CallsAnswerd" is matched as the plug-in spells it.
        string output = Output(() => m_host.Line("CALBEREL_QueueAgentInfo q2@default"));

        Assert.Equal(new[] { "callcenter_config tier list", "callcenter_config agent list" }, StandIn.Commands);
        Assert.Contains("Agent:a1; State:Ready; Level:1; Position:1;\n\tLastBridgeEnd:11:40:00; LastOfferedCall:11:41:00; NoAnswerCount:1; CallsAnswerd:5; TalkTime:300 seconds;", output);
        Assert.Contains("Agent:a2; State:Ready; Level:1; Position:1;", output);
        // a3 has a tier only in q1, so it is left out of the q2 report.
        Assert.DoesNotContain("Agent:a3", output);
    }

    /// <summary>
    /// A known queue lists its agents with their level, an unknown queue logs that no tier was
    /// found, and an empty name is reported as missing.
    /// </summary>
    [Theory]
    [InlineData("q1@default", "Agent:a3; State:Ready; Level:2; Position:1;")]
    [InlineData("q9@default", "No tier entry found.")]
    [InlineData("", "Queue name missing!")]
    public void QueueAgentInfoJoinsTiersAndAgents(string a_queue, string a_logged)
    {
        string output = Output(() => m_host.Line("CALBEREL_QueueAgentInfo " + a_queue));

        Assert.Contains(a_logged, output);
        // a4's last bridge end is no number: its row is left out.
        Assert.DoesNotContain("Agent:a4", output);
    }

    [Fact]
    public void CleanUpCallcenterEmptiesTheTablesFilesSoundsAndAvailabilityGlobals()
    {
        using (var db = CALBEREL_SQLite_Executor.CallcenterDb.AccessDatabase())
        {
            // callcenter.db belongs to the call-center module; made here as it would have made it.
            Assert.True(db.ExecuteWithoutResult("CREATE TABLE IF NOT EXISTS agents (name TEXT, contact TEXT, ready_time INTEGER); CREATE TABLE IF NOT EXISTS members (queue TEXT, uuid TEXT);"
                + " CREATE TABLE IF NOT EXISTS tiers (queue TEXT, agent TEXT); INSERT INTO agents VALUES ('a1', 'loopback/100', 0); INSERT INTO members VALUES ('q1', 'c1'); INSERT INTO tiers VALUES ('q1', 'a1');"));
        }
        // The queue configs, dialplans and sounds under the callcenter folders must go, while
        // default.xml outside them must stay.
        string[] gone = { "conf/autoload_configs/callcenter/q1.xml", "conf/dialplan/callcenter/q1.xml", "sounds/callcenter/moh.wav", "sounds/callcenter/q1/welcome.wav" };
        foreach (var f in gone.Append("conf/dialplan/default.xml").Select(f => Path.Combine(m_host.BaseDir, f)))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "x");
        }
        // Only q1IsAvailable should be cleared; the bare IsAvailable, a name that merely contains
        // IsAvailable and an unrelated global must keep their values.
        foreach (var g in new[] { "q1IsAvailable=true", "IsAvailable=x", "q1IsAvailableNot=x", "keep=1" })
            m_host.Line("global_setvar " + g);

        Assert.Equal("+OK", m_host.Line("CALBEREL_CleanUpCallcenter"));

        using (var db = CALBEREL_SQLite_Executor.CallcenterDb.AccessDatabase())
        {
            db.ExecuteWithResult("SELECT (SELECT COUNT(*) FROM agents) + (SELECT COUNT(*) FROM members) + (SELECT COUNT(*) FROM tiers) AS n", out DataTable t);
            // COUNT(*) comes back from SQLite as a 64-bit integer, hence 0L; the tables themselves
            // remain and only their rows are gone.
            Assert.Equal(0L, t.Rows[0]["n"]);
        }
        Assert.All(gone, f => Assert.False(File.Exists(Path.Combine(m_host.BaseDir, f))));
        // The queue's sound folder is removed, not just the file in it.
        Assert.False(Directory.Exists(Path.Combine(m_host.BaseDir, "sounds/callcenter/q1")));
        Assert.True(File.Exists(Path.Combine(m_host.BaseDir, "conf/dialplan/default.xml")));
        // "?? \"\"" accepts q1IsAvailable being either removed or set to empty.
        Assert.Equal(("", "x", "x", "1"), (StandIn.GetGlobal("q1IsAvailable") ?? "", StandIn.GetGlobal("IsAvailable"), StandIn.GetGlobal("q1IsAvailableNot"), StandIn.GetGlobal("keep")));
    }

    [Fact]
    public void CallCenterAgentStatusLogDoesNothing()
    {
        // The answer is empty and no API command is sent, whatever the argument.
        Assert.Equal("", m_host.Line("CALBEREL_CallCenterAgentStatusLog x"));
        Assert.Empty(StandIn.Commands);
    }
}
