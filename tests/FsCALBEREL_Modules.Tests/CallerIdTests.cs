/*
 * Drives the CALBEREL caller-id and routing commands through the shared host. Some run as dialplan
 * apps on a named call ("app <uuid> ..."), others as API lines ("managedcore ..."). Each test
 * checks what the command leaves behind: the StandIn call's actions and variables, or the api
 * commands issued. A call must be registered with StandIn before the line that names its uuid
 * runs. Users reach the common DB through the XML library's set-FMC-number command, after
 * createCommonDB has built the tables.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using FreeSWITCH.Native.NativeImplementation;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

// FMC caller id and routing jobs: CLIP, soft phone destination, live channel lookup, diversion, bridge.
[Collection(HostCollection.Name)]
public class CallerIdTests
{
    /// <summary>
    /// Collection fixture, so every test in HostCollection runs against the same host instance.
    /// </summary>
    readonly HostFixture m_host;

    public CallerIdTests(HostFixture a_host)
    {
        m_host = a_host;
        // xUnit builds a new instance for each test, so Reset runs before every test in this
        // class.
        m_host.Reset();
    }

    // Stores a user with CALBEREL_DB as the XML library builds it.
    string StoreUser(string a_gw, string a_line, bool a_active, bool a_followMe, bool a_softphone, string a_extended = null)
    {
        // Starts from the library's set-FMC-number command, so the XML sent to CALBEREL_DB has the
        // shape other callers produce; the cast relies on Items[0] being the FmcGw.
        dbApiCmd cmd = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber(a_gw, a_line);
        FmcGwFmcUser user = ((FmcGw)cmd.Items[0]).FmcUser;
        user.isActive = a_active; user.isFollowMeEnabled = a_followMe; user.isSoftphoneEnabled = a_softphone;
        user.fmcNumber = "0170" + a_line;
        // A null extended string leaves param null; otherwise a string such as
        // "Clip=+4989111;ClipMode=2" becomes the user's param array.
        user.param = a_extended?.StringToFmcGwFmcUserParamArray();
        // Returns the module's answer text so callers can assert it ends with +OK.
        return m_host.Db(cmd);
    }

    /// <summary>
    /// Each var is "name=value" split at the first '=' only, so a value may itself contain '='. A
    /// var without '=' throws at p[1], and a repeated name throws in ToDictionary.
    /// </summary>
    static StandIn.Call Call(string a_uuid, params string[] a_vars) =>
        StandIn.NewCall(a_uuid, a_vars.Select(v => v.Split('=', 2)).ToDictionary(p => p[0], p => p[1]));

    /// <summary>
    /// Keeps only export actions and cuts the 15-character "EXECUTE export " prefix, leaving e.g.
    /// "nolocal:origination_caller_id_number=4711".
    /// </summary>
    static string[] Exports(StandIn.Call a_call) =>
        a_call.Actions.Where(a => a.StartsWith("EXECUTE export ")).Select(a => a.Substring(15)).ToArray();

    /// <summary>
    /// Any of three hangup-cause variables holding USER_BUSY makes the app play the busy tone;
    /// NO_ANSWER in the same variable plays nothing.
    /// </summary>
    [Theory]
    [InlineData("last_bridge_hangup_cause=USER_BUSY", true)]
    [InlineData("originate_disposition=USER_BUSY", true)]
    [InlineData("bridge_hangup_cause=USER_BUSY", true)]
    [InlineData("last_bridge_hangup_cause=NO_ANSWER", false)]
    public void AfterHangupPlaysBusyToneOnlyWhenTheBridgeEndedBusy(string a_var, bool a_tone)
    {
        var call = Call("ah1", a_var);
        m_host.Line("app ah1 CALBEREL_AfterHangup");
        Assert.Equal(a_tone, call.Actions.Contains("EXECUTE playback tone_stream://%(480,480,425);loops=3"));
    }

    [Fact]
    public void CallSoftphoneDestinationNeedsExactlyOneActiveRowWithFollowMeAndSoftphone()
    {
        // The tables must exist before the first StoreUser, and only that first store is asserted
        // to answer +OK.
        m_host.Line("managedcore CALBEREL_DB createCommonDB");
        Assert.EndsWith("+OK", StoreUser("gw1", "100", true, true, true));
        StoreUser("gw1", "200", true, true, false);
        StoreUser("gw1", "300", false, true, true);
        StoreUser("gw1", "400", true, true, true);
        StoreUser("gw2", "400", true, true, true);

        // Only 100 qualifies: 200 lacks the softphone flag, 300 is inactive, and 400 is stored on
        // two gateways, so it has two matching rows. A missing number also answers false.
        Assert.Equal("true", m_host.Line("managedcore CALBEREL_CallSoftphoneDestination 100"));
        Assert.Equal("false", m_host.Line("managedcore CALBEREL_CallSoftphoneDestination 200"));
        Assert.Equal("false", m_host.Line("managedcore CALBEREL_CallSoftphoneDestination 300"));
        Assert.Equal("false", m_host.Line("managedcore CALBEREL_CallSoftphoneDestination 400"));
        Assert.Equal("false", m_host.Line("managedcore CALBEREL_CallSoftphoneDestination"));
    }

    /// <summary>
    /// Three channels for 100: a newer RINGING and an older ACTIVE leg in context default, plus an
    /// ACTIVE leg in context external.
    /// </summary>
    const string ChannelsOf100 = "{\"row_count\":3,\"rows\":["
        + "{\"uuid\":\"ring\",\"created_epoch\":\"1700000009\",\"name\":\"sofia/default/100@pbx\",\"callstate\":\"RINGING\"},"
        + "{\"uuid\":\"act\",\"created_epoch\":\"1700000005\",\"name\":\"sofia/default/100@pbx\",\"callstate\":\"ACTIVE\"},"
        + "{\"uuid\":\"ext\",\"created_epoch\":\"1700000009\",\"name\":\"sofia/external/100@gw\",\"callstate\":\"ACTIVE\"}]}";

    [Fact]
    public void HaveChannelToFindsTheLiveLegAndMarksAMobileSoftphone()
    {
        // The JSON is the reply to exactly this api command. Only call act is registered, with the
        // mobile header, so own being marked mobile ties the YES to act.
        StandIn.Replies["show channels like 100 as json"] = ChannelsOf100;
        Call("act", "direction=outbound", "sip_ph_X-calberel-spMobile=true");
        var own = Call("own");

        // Arguments are context, number, a true/false flag, a host or "-", and the own uuid.
        // Context other matches no channel name, the four-argument form has no own uuid, and three
        // arguments are rejected.
        Assert.Equal("YES", m_host.Line("managedcore CALBEREL_HaveChannelTo default 100 false - own"));
        Assert.Equal("true", own.Variables["SoftphoneTypeIsMobile"]);
        Assert.Contains("show channels like 100 as json", StandIn.Commands);
        Assert.Equal("NO", m_host.Line("managedcore CALBEREL_HaveChannelTo other 100 false - own"));
        Assert.Equal("-ERR Own uuid is unknown!", m_host.Line("managedcore CALBEREL_HaveChannelTo default 100 false"));
        Assert.StartsWith("-ERR", m_host.Line("managedcore CALBEREL_HaveChannelTo default 100"));
    }

    /// <summary>
    /// One channel row decides the answer. A HANGUP leg answers NO. An ACTIVE outbound leg answers
    /// YES but marks nothing on own.
    /// </summary>
    [Theory]
    // soft phone routing: number@host in context <context>_B2Bua; the ringing outbound leg takes leg A's IsSoftphoneMobile
    [InlineData("default 200 true @sp.pbx own", "sofia/default_B2Bua/200@sp.pbx", "RINGING", "direction=outbound", "IsSoftphoneMobile=true", "YES", "true")]
    [InlineData("default 200 false - own", "sofia/default_B2Bua/200@sp.pbx", "RINGING", "direction=outbound", "IsSoftphoneMobile=true", "NO", null)]
    // an inbound leg is judged by its own X-calberel-spMobile header
    [InlineData("default 200 false - own", "sofia/default/200@pbx", "EARLY", "sip_h_X-calberel-spMobile=true", "x=y", "YES", "true")]
    [InlineData("default 200 false - own", "sofia/default/200@pbx", "ACTIVE", "direction=outbound", "IsSoftphoneMobile=true", "YES", null)]
    [InlineData("default 200 false - own", "sofia/default/200@pbx", "HANGUP", "direction=outbound", "x=y", "NO", null)]
    public void HaveChannelToRules(string a_args, string a_name, string a_state, string a_calleeVar, string a_ownVar, string a_answer, string a_mobile)
    {
        // created_epoch is a number here but a string in ChannelsOf100; the tests expect both
        // forms to be read.
        StandIn.Replies["show channels like 200 as json"] =
            $"{{\"rows\":[{{\"uuid\":\"callee\",\"created_epoch\":1,\"name\":\"{a_name}\",\"callstate\":\"{a_state}\"}}]}}";
        Call("callee", a_calleeVar);
        var own = Call("own", a_ownVar);

        Assert.Equal(a_answer, m_host.Line("managedcore CALBEREL_HaveChannelTo " + a_args));
        Assert.Equal(a_mobile, own.Variables.GetValueOrDefault("SoftphoneTypeIsMobile"));
    }

    /// <summary>
    /// Only the longest digit run is looked up. +4930100 gives 4930100, and 0049-30-100 splits into
    /// runs 0049, 30 and 100, so 0049 wins. anonymous has no digits, so no command is sent and the
    /// answer is NO.
    /// </summary>
    [Theory]
    [InlineData("+4930100", "show channels like 4930100 as json")]
    [InlineData("0049-30-100", "show channels like 0049 as json")]
    [InlineData("anonymous", null)]
    public void HaveChannelToLooksUpTheLongestDigitRun(string a_number, string a_command)
    {
        Assert.Equal("NO", m_host.Line($"managedcore CALBEREL_HaveChannelTo default {a_number} false - own"));
        Assert.Equal(a_command, StandIn.Commands.SingleOrDefault());
    }

    /// <summary>
    /// Arguments are key:|value pairs joined by "]|[". The new hop becomes
    /// &lt;sip:addr&gt;;reason=...;counter=1, quoted with a name when one is given, followed by the
    /// existing stack after ", ". Without a reason the answer is empty.
    /// </summary>
    [Theory]
    [InlineData("addr:|100@pbx]|[reason:|no-answer", "<sip:100@pbx>;reason=no-answer;counter=1")]
    [InlineData("addr:|200@pbx]|[reason:|user-busy]|[stack:|<sip:100@pbx>;reason=no-answer;counter=1]|[name:|Desk",
        "\"Desk\" <sip:200@pbx>;reason=user-busy;counter=1, <sip:100@pbx>;reason=no-answer;counter=1")]
    [InlineData("addr:|200@pbx", "")]
    public void DiversionAddHopPutsTheNewHopFirst(string a_args, string a_header) =>
        Assert.Equal(a_header, m_host.Line("managedcore CALBEREL_DiversionAddHop " + a_args));

    /// <summary>
    /// The bridge app runs on call br1 with the dial string; a single argument gets the
    /// argument-count error.
    /// </summary>
    [Fact]
    public void BridgeRunsTheBridgeAppOnTheNamedCall()
    {
        var call = Call("br1");
        Assert.Equal("+OK", m_host.Line("managedcore CALBEREL_Bridge br1 sofia/gw1/100"));
        Assert.Contains("EXECUTE bridge sofia/gw1/100", call.Actions);
        Assert.Equal("-ERR The argument count must be 2!", m_host.Line("managedcore CALBEREL_Bridge br1"));
    }

    /// <summary>
    /// User 100's Clip, ClipIntern and ClipMode params land in calberel_clip, calberel_clip_intern
    /// and calberel_clip_mode. User 200 has no params, so clip2 keeps its preset calberel_clip and
    /// gets no mode.
    /// </summary>
    [Fact]
    public void SetClipInfoOnChannelCopiesTheUsersClipSettings()
    {
        m_host.Line("managedcore CALBEREL_DB createCommonDB");
        StoreUser("gw1", "100", true, false, false, "Clip=+4989111;ClipIntern=111;ClipMode=2;Other=x");
        StoreUser("gw1", "200", true, false, false);
        var call = Call("clip1");
        var none = Call("clip2", "calberel_clip=keep");

        m_host.Line("app clip1 CALBEREL_SetClipInfoOnChannel 100");
        m_host.Line("app clip2 CALBEREL_SetClipInfoOnChannel 200");

        Assert.Equal(("+4989111", "111", "2"), (call.Variables["calberel_clip"], call.Variables["calberel_clip_intern"], call.Variables["calberel_clip_mode"]));
        Assert.Equal("keep", none.Variables["calberel_clip"]);
        Assert.False(none.Variables.ContainsKey("calberel_clip_mode"));
    }

    /// <summary>
    /// Exports come as a pair: caller id name _undef_ and the chosen number. No export at all means
    /// the leg keeps its own caller id.
    /// </summary>
    [Theory]
    // external legs and legs without a CLIP setting keep their own number (outbound only)
    [InlineData("direction=outbound", "4711")]
    [InlineData("direction=inbound", null)]
    [InlineData("direction=outbound calberel_is_Softphone_call=true calberel_clip_mode=3 calberel_clip=+49", "4711")]
    [InlineData("direction=outbound anydevice_outbound=true origination_caller_id_number_leg_b=0815", "0815")]
    // mode 0: internal number to internal destinations, else the external one
    [InlineData("calberel_is_AnyDevice_call=true calberel_clip_mode=0 calberel_clip=+49 calberel_clip_intern=11 internalGateway=true", "11")]
    [InlineData("calberel_is_AnyDevice_call=true calberel_clip_mode=0 calberel_clip=+49 calberel_clip_intern=11", "+49")]
    // mode 1: external destinations only
    [InlineData("calberel_is_Softphone_call=true calberel_clip_mode=1 calberel_clip=+49 internalGateway=true", null)]
    [InlineData("calberel_is_Softphone_call=true calberel_clip_mode=1 calberel_clip=+49", "+49")]
    // mode 2: internal destinations only, the external number when no internal one is set
    [InlineData("calberel_is_Softphone_call=true calberel_clip_mode=2 calberel_clip=+49", null)]
    [InlineData("calberel_is_Softphone_call=true calberel_clip_mode=2 calberel_clip=+49 internalGateway=true", "+49")]
    public void ExportCallerIdNoFollowsTheClipMode(string a_vars, string a_number)
    {
        // Every case starts from caller_id_number=4711, and vars are split on spaces, so values
        // here hold none.
        var call = Call("exp1", ("caller_id_number=4711 " + a_vars).Split(' '));
        m_host.Line("app exp1 CALBEREL_ExportCallerIdNo");
        Assert.Equal(a_number == null ? Array.Empty<string>()
            : new[] { "nolocal:origination_caller_id_name=_undef_", "nolocal:origination_caller_id_number=" + a_number }, Exports(call));
    }

    /// <summary>
    /// A number alone is used as given. After anonymous, a number-like second value is used, while
    /// a non-number second value leaves anonymous. Three arguments set nothing.
    /// </summary>
    [Theory]
    [InlineData("+4930999", "+4930999")]
    [InlineData("anonymous +4930123", "+4930123")]
    [InlineData("anonymous abc", "anonymous")]
    [InlineData("1 2 3", null)]
    public void ForceOverwriteCallerIdSetsTheProfileVariable(string a_args, string a_number)
    {
        var call = Call("foc1");
        m_host.Line("app foc1 CALBEREL_ForceOverwriteCallerID " + a_args);
        // The Substring skips the whole "caller_id_number=" prefix, so only the value is compared;
        // SingleOrDefault gives null when nothing was set.
        Assert.Equal(a_number, call.Actions.Where(a => a.StartsWith("EXECUTE set_profile_var "))
            .Select(a => a.Substring("EXECUTE set_profile_var caller_id_number=".Length)).SingleOrDefault());
    }
}
