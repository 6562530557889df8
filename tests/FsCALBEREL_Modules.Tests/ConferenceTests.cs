/*
 * Runs the CALBEREL conference commands against rooms stored in the common DB. These are the
 * ConferenceIVR app, which admits callers by room and member GUID or by dial-in header and PINs,
 * plus member role change, bridging parked calls into a conference, and the screen-sharing entry.
 * A running room is simulated with canned StandIn replies to the "conference <room> ..." api
 * commands. Outcomes are read from the call's actions and variables, the api commands issued and
 * the events fired. The constructor resets the host and creates the DB tables before any test
 * stores its room.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing;
using FreeSWITCH.Native.NativeImplementation;
using Xunit;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;

namespace FsCALBEREL_Modules.Tests;

// Rooms are stored as callers store them (`managedcore CALBEREL_DB <dbApiCmd xml>`); each room gets a
// new GUID, as the plug-in remembers started rooms for the whole process.
[Collection(HostCollection.Name)]
public class ConferenceTests
{
    /// <summary>
    /// Collection fixture shared by every test class in HostCollection.
    /// </summary>
    readonly HostFixture m_host;
    /// <summary>
    /// Set per test instance, since xUnit creates the class for each test; it is also appended to
    /// every member name.
    /// </summary>
    readonly string m_room = Guid.NewGuid().ToString();
    /// <summary>
    /// Member GUIDs for the moderator, the external member and the internal member. They form the
    /// local part of each xmpp address and serve as the second IVR argument when joining by GUID.
    /// </summary>
    const string Mod = "aaaaaaaa-0000-0000-0000-000000000001", Ext = "aaaaaaaa-0000-0000-0000-000000000002", Int = "aaaaaaaa-0000-0000-0000-000000000003";

    public ConferenceTests(HostFixture a_host)
    {
        m_host = a_host;
        m_host.Reset();
        // The tables must exist before StoreRoom writes; the answer must end in +OK.
        Assert.EndsWith("+OK", m_host.Line("managedcore CALBEREL_DB createCommonDB"));
    }

    // Room with PINs 1111 (member) / 9999 (moderator): mod1 (internal moderator), ext1 (external, dial-in id 42),
    // int1 (internal member); members are reached by the To header "dialin7".
    void StoreRoom(ConferenceMuteOnJoinFlags a_mute = ConferenceMuteOnJoinFlags.ExternalMute | ConferenceMuteOnJoinFlags.UnknownMute,
        ConferenceFlags a_flags = ConferenceFlags.EMPTY, string a_extended = "autoAuthEnabled=true")
    {
        // Names get the room GUID appended, e.g. "mod1" + m_room, which the guid_uuid_map check
        // compares against. Each member has one From header for caller-number matching.
        ConferenceMember M(string a_name, Role a_type, string a_xmpp, string a_dialinId, bool a_internal, string a_from) => new ConferenceMember
        { name = a_name + m_room, type = a_type, xmppAddress = a_xmpp + "@xmpp.test", toHeader = "dialin7|x", dialinId = a_dialinId, isInternalUser = a_internal, fromHeaders = [a_from] };
        // ext1's From header +4989200 lets the caller-number test find a member, while +4989999
        // matches nobody and forces the PIN prompt.
        var room = new Conference { name = m_room, language = Language.DE, memberPassword = "1111", moderatorPassword = "9999", muteOnJoinFlags = a_mute, flags = a_flags, extended = a_extended,
            members = [M("mod1", Role.moderator, Mod, "", true, "+4989100"), M("ext1", Role.member, Ext, "42", false, "+4989200"), M("int1", Role.member, Int, "", true, "+4989300")] };
        // A set command with the room as its only item, stored through the same DB line callers
        // use.
        Assert.EndsWith("+OK", m_host.Db(new dbApiCmd { action = Action.set, Items = [room] }));
    }

    // FreeSWITCH's answer to `conference <room> xml_list`: the room running with one member.
    void Running(bool a_moderatorInside, bool a_canSpeak = true, string a_id = "7") =>
        StandIn.Replies[$"conference {m_room} xml_list"] = $"<conferences><conference name=\"{m_room}\"><members><member type=\"caller\"><id>{a_id}</id>" +
            $"<flags><can_speak>{(a_canSpeak ? "true" : "false")}</can_speak><is_moderator>{(a_moderatorInside ? "true" : "false")}</is_moderator></flags><uuid>m7</uuid></member></members></conference></conferences>";

    /// <summary>
    /// Queues one digit string per expected prompt before the app runs. A uuid of "c-" plus a new
    /// GUID keeps calls apart.
    /// </summary>
    StandIn.Call Ivr(string a_args, params string[] a_digits)
    {
        var call = StandIn.NewCall("c-" + Guid.NewGuid());
        foreach (string digits in a_digits)
            call.Digits.Enqueue(digits);
        // Arguments are the room GUID or dial-in To header, the member GUID or caller number, and
        // the language.
        m_host.Line($"app {call.Uuid} CALBEREL_ConferenceIVR {a_args}");
        return call;
    }

    static string Joined(StandIn.Call a_call) => a_call.Actions.SingleOrDefault(a => a.StartsWith("EXECUTE conference "))?.Substring("EXECUTE conference ".Length);

    [Fact]
    public void GuidJoinRunsConferenceSetsVariablesAndFiresGuidUuidMap()
    {
        StoreRoom();

        var call = Ivr($"{m_room} {Mod} de");

        // The room has no running reply, so the moderator joins with the moderator flag only and
        // muteOnJoin is None.
        Assert.Equal($"{m_room}@default++flags{{moderator}}", Joined(call));
        // sound_prefix is "<BaseDir>/sounds" plus /<lang>/<lang>/callie, e.g.
        // .../sounds/de/de/callie.
        Assert.Equal(Path.Combine(m_host.BaseDir, "sounds") + "/de/de/callie", call.Variables["sound_prefix"]);
        Assert.Equal("None", call.Variables["calberel_muteOnJoin"]);
        var map = Assert.Single(StandIn.Events, e => e.Header("CALBEREL-Action") == "guid_uuid_map");
        Assert.Equal("calberel::conference", map.Subclass);
        string message = null;
        // The event body is a dbApiCmd XML whose first item is the room, pairing the member name
        // with the joining call's uuid.
        var conf = (Conference)((dbApiCmd)map.Body.XmlStringToObject(typeof(dbApiCmd), ref message)).Items[0];
        Assert.Equal((m_room, Result.partialSuccess, "mod1" + m_room, call.Uuid), (conf.name, conf.result, conf.members[0].name, conf.members[0].uuid));
    }

    /// <summary>
    /// Empty extended text counts as enabled and only autoAuthEnabled=false turns it off. The
    /// caller then meets three digit prompts with no digits queued and never joins.
    /// </summary>
    [Theory]
    [InlineData("autoAuthEnabled=true", true)]
    [InlineData("", true)]
    [InlineData("autoAuthEnabled=false", false)]
    public void CallerNumberAuthenticatesAutomaticallyWhenTheRoomAllowsIt(string a_extended, bool a_auto)
    {
        StoreRoom(a_extended: a_extended);
        Running(a_moderatorInside: true);

        // +4989200 is ext1's From header, so the caller is known as the external member and joins
        // muted by ExternalMute.
        var call = Ivr("dialin7 +4989200 de");

        Assert.Equal(a_auto, call.Actions.Contains("STREAMFILE de/de/callie/conference/8000/conf-you_are_authenticated_automatically_by_your_number.wav"));
        Assert.Equal(a_auto ? $"{m_room}@default++flags{{mute}}" : null, Joined(call));
        Assert.Equal(a_auto ? 0 : 3, call.Actions.Count(a => a.StartsWith("PLAYANDGETDIGITS")));
    }

    /// <summary>
    /// A moderator PIN skips the member-id prompt. Each wrong PIN plays bad_pin until the third,
    /// which plays bad_pin_goodbye instead. Only a join fires guid_uuid_map.
    /// </summary>
    [Theory]
    [InlineData("{0}@default++flags{{mute}}", 0, "1111#", "42#")]        // member PIN, then member id
    [InlineData("{0}@default++flags{{mute}}", 0, "111142#")]             // member PIN and member id at once
    [InlineData("{0}@default++flags{{mute}}", 0, "1111#", "#")]          // member PIN, no member id: unknown member
    [InlineData("{0}@default++flags{{mute}}", 0, "1111#", "7#", "8#", "9#")] // three wrong member ids: unknown member
    [InlineData("{0}@default++flags{{moderator}}", 0, "9999#")]          // moderator PIN
    [InlineData("{0}@default++flags{{moderator}}", 1, "0000#", "9999#")]
    [InlineData(null, 2, "0000#", "1234#", "5#")]                        // wrong PIN three times
    public void PinPromptJoinsByMemberOrModeratorPin(string a_joined, int a_badPins, params string[] a_digits)
    {
        // The same mute flags as StoreRoom's default, given here explicitly.
        StoreRoom(ConferenceMuteOnJoinFlags.ExternalMute | ConferenceMuteOnJoinFlags.UnknownMute);

        var call = Ivr("dialin7 +4989999 de", a_digits);

        Assert.Equal(a_joined == null ? null : string.Format(a_joined, m_room), Joined(call));
        Assert.Equal(a_badPins, call.Actions.Count(a => a == "STREAMFILE de/de/callie/conference/8000/conf-bad_pin.wav"));
        Assert.Equal(a_joined == null, call.Actions.Contains("STREAMFILE de/de/callie/conference/8000/conf-bad_pin_goodbye.wav"));
        Assert.Equal(a_joined != null, StandIn.Events.Any(e => e.Header("CALBEREL-Action") == "guid_uuid_map"));
    }

    /// <summary>
    /// Either the LOCKED flag in the DB or "locked" as FreeSWITCH's answer to get is_locked ends
    /// the call with is_locked_goodbye and no join.
    /// </summary>
    [Theory]
    [InlineData(true, false)]   // locked in the DB, PIN caller
    [InlineData(false, true)]   // FreeSWITCH says locked, GUID caller
    public void LockedRoomSaysGoodbye(bool a_dbLocked, bool a_fsLocked)
    {
        StoreRoom(a_flags: a_dbLocked ? ConferenceFlags.LOCKED : ConferenceFlags.EMPTY, a_extended: "autoAuthEnabled=false");
        if (a_fsLocked)
            StandIn.Replies[$"conference {m_room} get is_locked"] = "locked";

        // Auto authentication is off, so the PIN caller enters the member PIN and ext1's id 42.
        var call = a_dbLocked ? Ivr("dialin7 +4989999 de", "1111#", "42#") : Ivr($"{m_room} {Ext} de");

        Assert.Null(Joined(call));
        Assert.Contains("STREAMFILE de/de/callie/conference/8000/conf-is_locked_goodbye.wav", call.Actions);
    }

    /// <summary>
    /// Null means no running reply is set. Without WAIT_MOD the member hears the wait prompt unless
    /// the running room already has a moderator; with WAIT_MOD it does not. It joins in every case.
    /// </summary>
    [Theory]
    [InlineData(null, ConferenceFlags.EMPTY, true)]
    [InlineData(false, ConferenceFlags.EMPTY, true)]
    [InlineData(true, ConferenceFlags.EMPTY, false)]
    [InlineData(null, ConferenceFlags.WAIT_MOD, false)]
    public void MemberHearsTheModeratorIsNotYetPresent(bool? a_moderatorInside, ConferenceFlags a_flags, bool a_wait)
    {
        StoreRoom(a_flags: a_flags);
        if (a_moderatorInside.HasValue)
            Running(a_moderatorInside.Value);

        var call = Ivr($"{m_room} {Ext} de");

        // This path is absolute under BaseDir, unlike the relative de/de/callie paths checked in
        // the PIN tests.
        Assert.Equal(a_wait, call.Actions.Contains($"STREAMFILE {Path.Combine(m_host.BaseDir, "sounds")}/de/de/callie/conference/8000/conf-the_moderator_is_not_yet_present_please_wait.wav"));
        Assert.NotNull(Joined(call));
    }

    /// <summary>
    /// Join flags follow the room's mute-on-join set and the member's kind; calberel_muteOnJoin
    /// names the flag that applied. When InternalMute and InternalMuteAndLock are both set,
    /// InternalMute is reported.
    /// </summary>
    [Theory]
    [InlineData(Mod, ConferenceMuteOnJoinFlags.ModeratorMute, true, "moderator|mute", "ModeratorMute")]
    [InlineData(Mod, ConferenceMuteOnJoinFlags.ModeratorMute, false, "moderator", "None")]    // no moderator yet: moderator joins unmuted
    [InlineData(Int, ConferenceMuteOnJoinFlags.InternalMuteAndLock, true, "mute", "InternalMuteAndLock")]
    [InlineData(Int, ConferenceMuteOnJoinFlags.InternalMute | ConferenceMuteOnJoinFlags.InternalMuteAndLock, true, "mute", "InternalMute")]
    [InlineData(Int, ConferenceMuteOnJoinFlags.ExternalMute, true, null, "None")]
    [InlineData(Ext, ConferenceMuteOnJoinFlags.ExternalMuteAndLock, true, "mute", "ExternalMuteAndLock")]
    [InlineData(Ext, ConferenceMuteOnJoinFlags.ModeratorMute | ConferenceMuteOnJoinFlags.InternalMute, true, null, "None")]
    public void MuteOnJoinFollowsRoomFlagsAndMemberKind(string a_member, ConferenceMuteOnJoinFlags a_mute, bool a_started, string a_flags, string a_state)
    {
        StoreRoom(a_mute);
        if (a_started)
            Running(a_moderatorInside: true);

        var call = Ivr($"{m_room} {a_member} de");

        // No flags gives the bare "<room>@default".
        Assert.Equal(a_flags == null ? $"{m_room}@default" : $"{m_room}@default++flags{{{a_flags}}}", Joined(call));
        Assert.Equal(a_state, call.Variables["calberel_muteOnJoin"]);
    }

    /// <summary>
    /// Member 7 of the running room is transferred into the same room with the moderator flag,
    /// keeping mute when can_speak was false; an ADHOC room uses the defaultAdHoc profile.
    /// </summary>
    [Theory]
    [InlineData(false, ConferenceFlags.EMPTY, "default++flags{moderator}")]
    [InlineData(true, ConferenceFlags.EMPTY, "default++flags{moderator|mute}")]
    [InlineData(false, ConferenceFlags.ADHOC, "defaultAdHoc++flags{moderator}")]
    public void ChangeMemberRoleTransfersTheLiveMemberAsModerator(bool a_muted, ConferenceFlags a_flags, string a_target)
    {
        StoreRoom(a_flags: a_flags);
        Running(false, a_canSpeak: !a_muted);
        // m7 is the uuid listed for member 7 in the xml_list reply; only in the muted case does
        // this call get calberel_muteOnJoin=Unmuted.
        var member = StandIn.NewCall("m7");

        // Room and member id are joined by "]|[".
        Assert.Equal("+OK", m_host.Line($"managedcore CALBEREL_ChangeMemberRole {m_room}]|[7"));

        Assert.Equal($"conference {m_room} transfer {m_room}@{a_target} 7", StandIn.Commands.Last());
        Assert.Equal(a_muted ? "Unmuted" : null, member.Variables.GetValueOrDefault("calberel_muteOnJoin"));
    }

    /// <summary>
    /// A GUID never stored and a non-GUID name both give not found. Without the member id the
    /// answer reports the index exception. No transfer is sent in any case.
    /// </summary>
    [Theory]
    [InlineData("{0}]|[7", "-ERR Conference '{0}' not found!")]
    [InlineData("x]|[7", "-ERR Conference 'x' not found!")]
    [InlineData("{0}", "-ERR System.IndexOutOfRangeException")]
    public void ChangeMemberRoleRejectsUnknownRoomsAndMissingMember(string a_args, string a_answer)
    {
        string unknown = Guid.NewGuid().ToString();
        string answer = m_host.Line("managedcore CALBEREL_ChangeMemberRole " + string.Format(a_args, unknown));

        Assert.StartsWith(string.Format(a_answer, unknown), answer);
        Assert.DoesNotContain(StandIn.Commands, c => c.Contains(" transfer "));
    }

    // "yes": the listed calls are also to be parked after their bridge ends.
    [Theory]
    [InlineData("no")]
    [InlineData("yes")]
    public void UuidConferenceBridgeParksAndTransfersBothCalls(string a_hangup)
    {
        // Each uuid:role pair is parked, given the room name and sound prefix, then gets SLEEP 100
        // and a transfer to conference in the XML default context. Only the moderator role is
        // stored on the call.
        var (u1, u2) = (StandIn.NewCall("u1"), StandIn.NewCall("u2"));

        Assert.Equal("+OK", m_host.Line($"managedcore CALBEREL_UuidConferenceBridge u1:moderator|u2:member room9 {a_hangup} fr"));

        Assert.Equal(new[] { "uuid_park u1", "uuid_park u2" }, StandIn.Commands);
        foreach (var call in new[] { u1, u2 })
        {
            Assert.Equal(("room9", Path.Combine(m_host.BaseDir, "sounds") + "/fr/fr/callie"), (call.Variables["calberel_conference_name"], call.Variables["sound_prefix"]));
            Assert.Equal(new[] { "SLEEP 100", "TRANSFER conference XML default" }, call.Actions);
            // The two values are joined with "|", so a call with neither variable reads "|" and
            // "yes" reads "2|true".
            Assert.Equal(a_hangup == "yes" ? "2|true" : "|", call.Variables.GetValueOrDefault("park_timeout") + "|" + call.Variables.GetValueOrDefault("park_after_bridge"));
        }
        Assert.Equal("moderator", u1.Variables["calberel_conference_role"]);
        Assert.False(u2.Variables.ContainsKey("calberel_conference_role"));
    }

    /// <summary>
    /// An unknown role still transfers but stores no role. A pair without a role, or the same uuid
    /// twice, raises the exception answer. Three arguments are rejected.
    /// </summary>
    [Theory]
    [InlineData("u1:moderator room9 no de", "+OK", true)]
    [InlineData("u1:Moderator room9 no de", "+OK", false)]    // roles are case-sensitive
    [InlineData("u1:Participant room9 no de", "+OK", false)]
    [InlineData("u1 room9 no de", "-ERR Exception occurred!", false)]
    [InlineData("u1:moderator|u1:member room9 no de", "-ERR Exception occurred!", false)]
    [InlineData("u1:moderator room9 no", "-ERR The argument list must have a size of 4!", false)]
    public void UuidConferenceBridgeParsesRoles(string a_args, string a_answer, bool a_moderator)
    {
        var u1 = StandIn.NewCall("u1");

        Assert.Equal(a_answer, m_host.Line("managedcore CALBEREL_UuidConferenceBridge " + a_args));

        Assert.Equal(a_moderator, u1.Variables.ContainsKey("calberel_conference_role"));
        Assert.Equal(a_answer == "+OK", u1.Actions.Contains("TRANSFER conference XML default"));
    }

    /// <summary>
    /// Subclasses whose constructors only set the base properties used here: type and connection
    /// id, member name, session id.
    /// </summary>
    class Connection : ConnectionDataBase { public Connection(InternalMemberType a_type, Guid a_id) { Type = a_type; ConnectionID = a_id; } }
    class Member : InternalMemberBase { public Member(string a_name) { Name = a_name; } }
    class Session : InternalSessionBase { public Session(string a_id) { ID = a_id; } }

    /// <summary>
    /// The session XML sits in the global named after sip_to_user: alice as presenter and bob as
    /// consumer, one connection each. The caller must match both a member by From user and that
    /// member's connection id. The presenter first sets an api_hangup_hook running "conference
    /// &lt;room&gt; hup all", then joins with join-vid-floor; the consumer joins plainly; any
    /// mismatch runs nothing.
    /// </summary>
    [Theory]
    [InlineData("alice", "cccccccc-0000-0000-0000-000000000001", "set api_hangup_hook=conference room7-screen hup all", "conference room7-screen@screenShare+flags{join-vid-floor}")]
    [InlineData("bob", "cccccccc-0000-0000-0000-000000000002", "conference room7-screen@screenShare", null)]
    [InlineData("bob", "cccccccc-0000-0000-0000-000000000001", null, null)]   // connection of another member
    [InlineData("carol", "cccccccc-0000-0000-0000-000000000002", null, null)]
    public void ScreenSharingEntryJoinsPresenterAndViewer(string a_from, string a_connection, string a_first, string a_second)
    {
        var session = new Session("room7-screen");
        foreach (var (name, type, id) in new[] { ("alice@pbx.test", InternalMemberType.Presenter, 1), ("bob@pbx.test", InternalMemberType.Consumer, 2) })
        {
            var member = new Member(name);
            // The id fills the last digit, so alice's connection ends in 1 and bob's in 2.
            member.ConnectionList.Add(new Connection(type, Guid.Parse($"cccccccc-0000-0000-0000-00000000000{id}")));
            session.MemberList.Add(member);
        }
        StandIn.SetGlobal("room7-screen", ScreenSharingSerialization.GetInternalSessionXml(session));
        var call = StandIn.NewCall("s1", new Dictionary<string, string> { ["sip_to_user"] = "room7-screen", ["sip_from_user"] = a_from, ["sip_h_X-calberel-connectionID"] = a_connection });

        m_host.Line("app s1 CALBEREL_ScreenSharingEntry");

        // Skip(1) leaves out the call's first action, which is not compared; nulls drop out of the
        // expected list.
        Assert.Equal(new[] { a_first, a_second }.Where(a => a != null).Select(a => "EXECUTE " + a), call.Actions.Skip(1));
    }
}
