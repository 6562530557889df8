using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using FreeSWITCH.Native.NativeImplementation;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

// FMC routing: CALBEREL_GetFmcNumber (api) answers the number to dial and prepares leg A;
// CALBEREL_Forwarding (app) forwards after a failed bridge. Gateways, users and forwardings are
// stored with "managedcore CALBEREL_DB <xml>" built by the 002 helpers.
[Collection(HostCollection.Name)]
public class FmcRoutingTests
{
    readonly HostFixture m_host;

    public FmcRoutingTests(HostFixture a_host)
    {
        m_host = a_host;
        // xUnit builds a new instance of this class per test, so this Reset runs before every
        // test; the fixture's own constructor covers only the first.
        m_host.Reset();
    }

    /// <summary>
    /// numberInt, numberExt and time default to empty and 0; lineName and gwName are left unset
    /// here because UserCommand stamps them with the user's line and gateway.
    /// </summary>
    static FmcForwarding Fwd(ForwardingType a_type, ForwardState a_state, string a_int = "", string a_ext = "", int a_time = 0)
        => new FmcForwarding { type = a_type, state = a_state, numberInt = a_int, numberExt = a_ext, time = a_time };

    // A user SET carries its gateway's data (the row is updated from it); gw1: out prefix "0",
    // in prefix "9", redirecting id via global extension 999.
    void StoreUser(string a_gw, string a_line, string a_ext, string a_fmc, bool a_softphone = false, string a_redirectingId = "", params FmcForwarding[] a_fwds)
        => Store(UserCommand(a_gw, a_line, a_ext, a_fmc, a_softphone, a_redirectingId, a_fwds));

    /// <summary>
    /// Builds the SET command without storing it, so callers can change fields such as isActive or
    /// param before calling Store; it relies on Items[0] being the FmcGw that carries the user.
    /// </summary>
    static dbApiCmd UserCommand(string a_gw, string a_line, string a_ext, string a_fmc, bool a_softphone, string a_redirectingId, params FmcForwarding[] a_fwds)
    {
        dbApiCmd cmd = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber(a_gw, a_line);
        var gw = (FmcGw)cmd.Items[0];
        // Only gw1 gets prefixes, redirecting-id settings and a global extension; gw2 keeps
        // whatever the helper put there.
        if (a_gw == "gw1")
        {
            // The capture group takes the user part of a SIP URI, e.g. "sip:105@pbx" yields 105,
            // while "tel:100" does not match and the lookup answers -ERR.
            gw.outPrefix = "0"; gw.inPrefix = "9"; gw.useRedirectingId = true; gw.diversionPattern = @"^sip:(\d+)@"; gw.globalExtension = "999";
        }
        var user = gw.FmcUser;
        // Every user built here is active and follow-me enabled; the inactive user is made by
        // flipping isActive afterwards.
        user.isActive = user.isFollowMeEnabled = true;
        user.isSoftphoneEnabled = a_softphone;
        (user.extension, user.fmcNumber, user.fromNumber, user.fromName, user.redirectingId) = (a_ext, a_fmc, a_line, "N" + a_ext, a_redirectingId);
        foreach (var fwd in a_fwds)
        {
            (fwd.lineName, fwd.gwName) = (a_line, a_gw);
        }
        // A user without forwardings is stored with a null list rather than an empty array.
        user.fmcForwardings = a_fwds.Length == 0 ? null : a_fwds;
        return cmd;
    }

    void Store(dbApiCmd a_cmd)
    {
        // The CALBEREL_DB reply must end in +OK, so a store that fails stops the test here instead
        // of at a later lookup.
        Assert.EndsWith("+OK", m_host.Db(a_cmd));
    }

    void StoreUsers()
    {
        // The common database is created before any user SET is sent.
        Assert.EndsWith("+OK", m_host.Line("managedcore CALBEREL_DB createCommonDB"));
        // User 100 on gw1 has no forwarding, so dialling 9100 yields out prefix plus FMC number.
        StoreUser("gw1", "+4930100", "100", "1701234567");
        // User 101 forwards immediately to an external number.
        StoreUser("gw1", "+4930101", "101", "1701111111", false, "", Fwd(ForwardingType.immediate, ForwardState.externOn, "", "301234"));
        // User 200 lives on gw2 under line +4940200, the target of user 102's forwarding.
        StoreUser("gw2", "+4940200", "200", "1702222222");
        // User 102 forwards to a line that belongs to gw2, which produces a transfer answer
        // instead of a number.
        StoreUser("gw1", "+4930102", "102", "1703333333", false, "", Fwd(ForwardingType.immediate, ForwardState.externOn, "", "+4940200"));
        // User 103 has do-not-disturb on for both internal and external callers.
        StoreUser("gw1", "+4930103", "103", "1704444444", false, "", Fwd(ForwardingType.dnd, ForwardState.internOn | ForwardState.externOn));
        // User 104 is softphone enabled, so its line number is answered instead of the FMC number.
        StoreUser("gw1", "+4930104", "104", "1705555555", true);
        // User 108 is a softphone user stored as inactive, used by the CTI test.
        dbApiCmd inactive = UserCommand("gw1", "+4930108", "108", "1709999999", true, "");
        ((FmcGw)inactive.Items[0]).FmcUser.isActive = false;
        Store(inactive);
        // User 107 has redirecting id 4930107 and the Clip and FromHeaderAsCLIP parameters used by
        // the caller-id theory.
        dbApiCmd clip = UserCommand("gw1", "+4930107", "107", "1708888888", false, "4930107");
        ((FmcGw)clip.Items[0]).FmcUser.param = new[] { new FmcGwFmcUserParam { name = "Clip", value = "+4930999" }, new FmcGwFmcUserParam { name = "FromHeaderAsCLIP", value = "true" } };
        Store(clip);
        // User 105 has a busy forward with separate internal and external targets, a 20-second
        // time forward, and an unavailable forward that rejects.
        StoreUser("gw1", "+4930105", "105", "1706666666", false, "105",
            Fwd(ForwardingType.busy, ForwardState.internOn | ForwardState.externOn, "201", "0301111"),
            Fwd(ForwardingType.time, ForwardState.externOn, "", "0302222", 20),
            Fwd(ForwardingType.unavailable, ForwardState.externOn | ForwardState.externReject));
        // User 106 is a softphone user with the busy_2/busy_3 and unavailable/unavailable_2
        // variants, plus a dnd forward that is switched off.
        StoreUser("gw1", "+4930106", "106", "1707777777", true, "",
            Fwd(ForwardingType.busy_2, ForwardState.externOn | ForwardState.externCampOn),
            Fwd(ForwardingType.busy_3, ForwardState.externOn, "", "0303333"),
            Fwd(ForwardingType.unavailable, ForwardState.externOn, "", "0304444"),
            Fwd(ForwardingType.unavailable_2, ForwardState.externOn, "", "0305555"),
            Fwd(ForwardingType.dnd, ForwardState.off));
    }

    StandIn.Call GetFmcNumber(string a_args, out string a_answer, string a_to = "9105", string a_toUser = "105")
    {
        var call = StandIn.NewCall("a1", new Dictionary<string, string> { ["channel_name"] = "sofia/internal/x", ["sip_to_user"] = a_toUser, ["sip_to_host"] = "h" });
        // Arguments are key:|value pairs joined by "]|[", so a_args must start with "]|[" to
        // append more pairs after uuid.
        a_answer = m_host.Line($"managedcore CALBEREL_GetFmcNumber gateway:|GW_gw1]|[to:|{a_to}]|[uuid:|a1{a_args}");
        return call;
    }

    [Fact]
    public void GetFmcNumberAnswersTheFmcNumberAndPreparesLegA()
    {
        StoreUsers();

        // The default destination 9105 is gw1's in prefix "9" plus extension 105.
        var call = GetFmcNumber("", out string answer);

        // User 105 gives out prefix "0" + FMC number 1706666666 = "01706666666".
        Assert.Equal("01706666666", answer);
        Assert.Equal(("+4930105", "N105", "false"), (call.Variables["callee_number"], call.Variables["callee_name"], call.Variables["SoftphoneEnabled"]));
        // Without an internal location the external busy target 0301111 is used, the 20-second
        // time forward becomes FwdNoAnswer and leg_timeout 20, and unavailable with externReject
        // gives "reject".
        Assert.Equal(("0301111", "0302222", "[leg_timeout=20]", "reject"),
            (call.Variables["FwdBusy"], call.Variables["FwdNoAnswer"], call.Variables["CallTimeout"], call.Variables["FwdUnavailable"]));
        // The diversion address is built from sip_to_user 105 and sip_to_host h.
        Assert.Equal(("1706666666", "<sip:105@h>"), (call.Variables["calberel_fmc_no_other_leg"], call.Variables["FwdDiversionAddrFormatted"]));
        Assert.Contains("EXECUTE export nolocal:calberel_fmc_no_own_leg=1706666666", call.Actions);
        Assert.Contains("EXECUTE export nolocal:calberel_is_AnyDevice_call=true", call.Actions);
    }

    [Theory]
    [InlineData("9100", "", "01701234567")]                                       // no forwarding: out prefix + FMC number
    [InlineData("9101", "", "0301234")]                                           // immediate forward to a number
    [InlineData("9102", "", "transfer|gw2|+4940200")]                             // immediate forward behind another gateway
    [InlineData("9103", "", "dnd")]
    [InlineData("9104", "", "+4930104")]                                          // softphone: the line number
    [InlineData("+4930104", "", "+4930104")]                                      // "+": looked up as line number
    [InlineData("999", "]|[redirectingid:|sip:105@pbx", "01706666666")]           // global extension: by redirecting id
    [InlineData("999", "]|[redirectingid:|tel:100", "-ERR")]                      // pattern does not match
    [InlineData("9177", "", "-ERR")]                                              // no such user
    public void GetFmcNumberAnswerPerUser(string a_to, string a_args, string a_expected)
    {
        StoreUsers();

        // a_to replaces the default destination; sip_to_user stays "105" for every row.
        GetFmcNumber(a_args, out string answer, a_to);

        Assert.Equal(a_expected, answer);
    }

    // uuid is optional: without a call the number is still answered.
    [Theory]
    [InlineData("9100", "01701234567")]
    [InlineData("9102", "transfer|gw2|+4940200")]
    public void GetFmcNumberWithoutUuid(string a_to, string a_expected)
    {
        StoreUsers();

        // The gateway is given as plain "gw1" and no call is created, so only the answer can be
        // checked.
        Assert.Equal(a_expected, m_host.Line($"managedcore CALBEREL_GetFmcNumber gateway:|gw1]|[to:|{a_to}"));
    }

    [Theory]
    [InlineData("gateway:|gw1")]                                                  // one argument
    [InlineData("gateway:|gw1]|[uuid:|a1")]                                       // no to
    [InlineData("gateway:|gw9]|[to:|9100]|[uuid:|a1")]                            // unknown gateway
    public void GetFmcNumberMissingArgumentsGiveErr(string a_args)
    {
        StoreUsers();
        // Call a1 exists, so each -ERR comes from the arguments and not from a missing call.
        StandIn.NewCall("a1");

        Assert.Equal("-ERR", m_host.Line("managedcore CALBEREL_GetFmcNumber " + a_args));
        // Each failure also raises a log event whose CALBEREL-LogType is error, and it must be the
        // last event raised.
        Assert.Equal("error", StandIn.Events.Last().Header("CALBEREL-LogType"));
    }

    [Fact]
    public void GetFmcNumberImmediateForwardMarksLegA()
    {
        StoreUsers();

        // The first lookup, to 101, forwards immediately to 301234; the second, on call a2 to 102,
        // answers a transfer to gw2.
        var call = GetFmcNumber("", out _, "9101", "101");
        // Call a2 already carries a Diversion header; it must be kept next to the new one in
        // calberel_diversion.
        var transferred = StandIn.NewCall("a2", new Dictionary<string, string> { ["sip_to_host"] = "h", ["sip_h_Diversion"] = "<sip:555@x>;reason=user-busy" });
        string transfer = m_host.Line("managedcore CALBEREL_GetFmcNumber gateway:|gw1]|[to:|9102]|[uuid:|a2");

        Assert.Equal(("true", "false"), (call.Variables["IsForwardAlways"], call.Variables["SoftphoneEnabled"]));
        // The immediate forward exports a Diversion header with reason unconditional, built from
        // extension 101 and host h.
        Assert.Contains("EXECUTE export sip_h_Diversion=<sip:101@h>;reason=unconditional", call.Actions);
        Assert.Equal("transfer|gw2|+4940200", transfer);
        Assert.Contains("EXECUTE export calberel_forwarded=true", transferred.Actions);
        // For 102 the new diversion uses the line number +4930102 rather than the extension.
        Assert.Contains("+4930102@h", transferred.Variables["calberel_diversion"]);
        Assert.Contains("555@x", transferred.Variables["calberel_diversion"]);
        var forwards = StandIn.Events.Where(e => e.Subclass == "calberel::forwarding").Select(e => e.Header("CALBEREL-Destination"));
        // Each immediate forward raises one forwarding event, in call order.
        Assert.Equal(new[] { "0301234", "+4940200" }, forwards);
    }

    [Fact]
    public void GetFmcNumberCtiCallToAnInactiveLineAnswersTheFmcNumber()
    {
        StoreUsers();
        // The call carries calberel_agent_profile and no sip_to_user; even though user 108 is
        // inactive, the FMC number is answered and the call is marked as CTI.
        StandIn.NewCall("a1", new Dictionary<string, string> { ["channel_name"] = "sofia/internal/x", ["calberel_agent_profile"] = "agents" });

        string answer = m_host.Line("managedcore CALBEREL_GetFmcNumber gateway:|gw1]|[to:|+4930108]|[uuid:|a1");

        Assert.Equal("01709999999", answer);
        Assert.Equal(("true", "false"), (StandIn.FindCall("a1").Variables["calberel_is_CTI_call"], StandIn.FindCall("a1").Variables["SoftphoneEnabled"]));
    }

    // Caller id on leg A for a user with parameters (redirecting id 4930107, FromHeaderAsCLIP).
    [Theory]
    [InlineData("]|[sipReplacement:|ClipHeader", "4930107", "0891234@${sip_from_host}:${sip_from_port}")]
    [InlineData("]|[sipReplacement:|FromHeader", null, "4930107@${sip_from_host}:${sip_from_port}")]
    [InlineData("]|[from:|0301", "0301", null)]
    [InlineData("", "0897777", null)]                                             // FromHeaderAsCLIP: the From user
    public void GetFmcNumberCallerIdOnLegA(string a_args, string a_callerId, string a_fromUri)
    {
        StoreUsers();
        // caller_id_number and sip_from_user differ, so each row shows which of them ends up as
        // the exported caller id.
        StandIn.NewCall("a1", new Dictionary<string, string> { ["channel_name"] = "sofia/internal/x", ["caller_id_number"] = "0891234", ["sip_from_user"] = "0897777" });

        Assert.Equal("01708888888", m_host.Line("managedcore CALBEREL_GetFmcNumber gateway:|gw1]|[to:|9107]|[uuid:|a1" + a_args));

        var actions = StandIn.FindCall("a1").Actions;
        Assert.Contains("EXECUTE export nolocal:calberel_clip=+4930999", actions);
        // SingleOrDefault allows at most one such export; null expects none at all.
        Assert.Equal(a_callerId, actions.Where(a => a.StartsWith("EXECUTE export origination_caller_id_number=")).Select(a => a.Split('=')[1]).SingleOrDefault());
        // The split uses a count of 2, so only the first '=' separates the variable name from the
        // value.
        Assert.Equal(a_fromUri, actions.Where(a => a.StartsWith("EXECUTE export sip_from_uri=")).Select(a => a.Split('=', 2)[1]).SingleOrDefault());
    }

    // Which forwarding reaches which channel variable, per type, state and caller side.
    [Theory]
    [InlineData("9105", "105", "]|[location:|intern", "FwdBusy", "201")]          // busy: numberInt for internal callers
    [InlineData("9105", "105", "]|[location:|intern", "FwdNoAnswer", null)]       // time only set for external
    [InlineData("9106", "106", "", "FwdBusy", "campon")]                          // busy_2 (softphone), camp-on
    [InlineData("9106", "106", "", "FwdBusySpMobile", "0303333")]                 // busy_3
    [InlineData("9106", "106", "", "FwdUnavailable", "0304444")]                  // unavailable
    [InlineData("9106", "106", "", "FwdUnavailableMobile", "0305555")]            // unavailable_2
    public void ForwardingChoicePerTypeAndState(string a_to, string a_toUser, string a_args, string a_variable, string a_expected)
    {
        StoreUsers();

        // a_toUser must match the extension so that the diversion address and user lookup line up.
        var call = GetFmcNumber(a_args, out string answer, a_to, a_toUser);

        Assert.NotEqual("-ERR", answer);
        // A missing variable reads as null, which is what the rows that expect no forwarding
        // check.
        Assert.Equal(a_expected, call.Variables.GetValueOrDefault(a_variable));
    }

    [Fact]
    public void ForwardingBridgesBusyCallToTheBusyTarget()
    {
        // No users are stored, because the app reads its targets and diversion only from the
        // channel variables set here.
        var call = StandIn.NewCall("f1", new Dictionary<string, string> { ["channel_name"] = "sofia/internal/x", ["last_bridge_hangup_cause"] = "USER_BUSY",
            ["FwdBusy"] = "0301111", ["FwdDiversionAddrFormatted"] = "<sip:105@h>", ["calberel_orig_caller_id_number"] = "0891234" });

        m_host.Line("app f1 CALBEREL_Forwarding sofia/gateway/gw1");

        // The exact order matters: first the app's own EXECUTE line, then the exports, then the
        // bridge to gateway plus target, and finally a hangup with the original cause.
        Assert.Equal(new[] { "EXECUTE managedcore CALBEREL_Forwarding sofia/gateway/gw1", "EXECUTE export sip_h_Diversion=<sip:105@h>;reason=user-busy",
            "EXECUTE export origination_caller_id_number=0891234", "EXECUTE set routed_internal=", "EXECUTE export nolocal:calberel_forward_destination=0301111",
            "EXECUTE bridge sofia/gateway/gw1/0301111", "HANGUP USER_BUSY" }, call.Actions);
        var forward = StandIn.Events.Single(e => e.Subclass == "calberel::forwarding");
        Assert.Equal(("f1", "busy", "0301111"), (forward.Header("CALBEREL-Uuid"), forward.Header("CALBEREL-ForwardingType"), forward.Header("CALBEREL-Destination")));
    }

    [Theory]
    [InlineData("FwdBusy=campon", "USER_BUSY", "EXECUTE playback tone_stream://%(480,480,425);loops=3")]
    [InlineData("FwdBusy=reject", "USER_BUSY", "EXECUTE playback tone_stream://%(480,480,425);loops=3")]
    [InlineData("FwdNoAnswer=0302222", "NO_ANSWER", "EXECUTE bridge gw/0302222")]
    [InlineData("", "NO_ANSWER", "EXECUTE playback tone_stream://%(480,480,425);loops=3")]
    [InlineData("FwdUnavailable=0304444 FwdUnavailableMobile=0305555 IsSoftphoneMobile=true", "RECOVERY_ON_TIMER_EXPIRE", "EXECUTE bridge gw/0305555")]
    [InlineData("FwdUnavailable=reject", "RECOVERY_ON_TIMER_EXPIRE", "EXECUTE playback tone_stream://%(480,480,425);loops=3")]
    [InlineData("FwdUnavailable=0304444", "NO_ROUTE_DESTINATION", "EXECUTE bridge gw/0304444")]      // other causes: unavailable target
    [InlineData("FwdBusySpMobile=0303333 SoftphoneTypeIsMobile=true", "USER_BUSY", "EXECUTE bridge gw/0303333")]
    [InlineData("FwdBusy=+4940200 localGw=gw1", "USER_BUSY", "TRANSFER +4940200 XML gw2")]          // internal target: transfer
    [InlineData("FwdBusy=0301111", "NORMAL_CLEARING", "HANGUP NORMAL_CLEARING")]
    [InlineData("FwdBusy=0301111 channel_name=loopback/x-a", "USER_BUSY", null)]                     // agent leg: left alone
    public void ForwardingPerCause(string a_vars, string a_cause, string a_expected)
    {
        StoreUsers();
        var vars = new Dictionary<string, string> { ["channel_name"] = "sofia/internal/x" };
        // a_vars holds space-separated name=value pairs, split at the first '=' only; an empty
        // string adds nothing.
        foreach (var pair in a_vars.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => v.Split('=', 2)))
        {
            vars[pair[0]] = pair[1];
        }
        StandIn.NewCall("f1", vars);

        // The app arguments are the gateway prefix followed by the hangup cause to handle.
        m_host.Line("app f1 CALBEREL_Forwarding gw " + a_cause);

        var actions = StandIn.FindCall("f1").Actions;
        if (a_expected == null)
        {
            // Only the app's own EXECUTE line is recorded, so a loopback agent leg gets no further
            // action.
            Assert.Single(actions);
        }
        else
        {
            Assert.Contains(a_expected, actions);
        }
    }
}
