/*
 * Exercises the CALBEREL_DB administration command end to end. Each test builds a dbApiCmd, either
 * through the helper classes or by hand, and sends it through the shared HostFixture. It then
 * checks the answer text, the events collected in StandIn.Events and the rows left in the SQLite
 * store, which Scalar reads back. The constructor resets the host and runs createCommonDB before
 * every test, so a test does not rely on rows written by another. Room and Gateway produce fixed,
 * fully filled records that most tests store first and then change. The last tests cover the
 * in-memory store, CALBEREL_SpeedTest and CALBEREL_SetConfigXml, which write user files under the
 * host's BaseDir.
 */
using System.Data;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.DB;
using Xunit;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;

namespace FsCALBEREL_Modules.Tests;

// DB administration: "managedcore CALBEREL_DB <dbApiCmd xml>" built with the 002 helpers (or the
// 002 types, as their callers build them), the memory store, CALBEREL_SpeedTest and
// CALBEREL_SetConfigXml.
[Collection(HostCollection.Name)]
public class DbAdminTests
{
    /// <summary>
    /// The fixture comes from the xUnit collection, so every test class in that collection shares
    /// one host process and one database.
    /// </summary>
    readonly HostFixture m_host;

    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor runs before every test. The
    /// createCommonDB assertion fails the test early if the tables cannot be made, rather than
    /// leaving a later SQL check to fail with an unclear error.
    /// </summary>
    public DbAdminTests(HostFixture a_host)
    {
        m_host = a_host;
        m_host.Reset();
        Assert.EndsWith("+OK", m_host.Line("managedcore CALBEREL_DB createCommonDB"));
    }

    // The answer of a GET: the reply XML, then "+OK".
    static dbApiCmd Reply(string a_answer)
    {
        // A GET answer is the serialized dbApiCmd directly followed by "+OK". The suffix is
        // asserted first, so that cutting the last three characters with [..^3] removes exactly
        // that marker and leaves only the XML to deserialize.
        Assert.EndsWith("+OK", a_answer);
        string message = null;
        return (dbApiCmd)a_answer[..^3].XmlStringToObject(typeof(dbApiCmd), ref message);
    }

    static string Scalar(string a_sql)
    {
        // Opens its own access to the shared store and disposes it with using, so each check sees
        // what the command under test committed. The first column of the first row comes back as a
        // string. No rows gives null, which the tests use to assert that a row is gone.
        using var dbAccess = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase();
        Assert.True(dbAccess.ExecuteWithResult(a_sql, out DataTable table));
        return table.Rows.Count == 0 ? null : Convert.ToString(table.Rows[0][0]);
    }

    /// <summary>
    /// Wraps a single item. The command needs a non-empty Items array, otherwise it answers the
    /// "Items-Array is emtpy" error tested in MalformedRequestAnswersErr.
    /// </summary>
    static dbApiCmd Cmd(Action a_action, object a_item) => new dbApiCmd { action = a_action, Items = new[] { a_item } };

    static ConferenceMember Member(string a_name) => new ConferenceMember { name = a_name };

    /// <summary>
    /// Member names are built from the room name, so Room("room2") yields room2m1 and room2m2 and
    /// several rooms can be stored side by side. Only the first member carries fromHeaders and
    /// isInternalUser. The second carries LAST_CONFMEMBER, which the SetFlags update case expects
    /// to keep.
    /// </summary>
    static Conference Room(string a_name = "room1", ConferenceFlags a_flags = ConferenceFlags.EMPTY) => new Conference
    {
        name = a_name, cnoServiceId = "svc1", subject = "Weekly call", groupName = "Team A", language = Language.DE, moderatorPassword = "1111",
        memberPassword = "2222", flags = a_flags, muteOnJoinFlags = ConferenceMuteOnJoinFlags.ModeratorMute,
        members = new[]
        {
            new ConferenceMember { name = a_name + "m1", type = Role.member, toHeader = "100", dialinId = "5", displayName = "Alice", isInternalUser = true, fromHeaders = new[] { "+498912345" } },
            new ConferenceMember { name = a_name + "m2", type = Role.moderator, toHeader = "101", displayName = "Bob", extendedFlags = ConfMemberExtendedFlags.LAST_CONFMEMBER },
        },
    };

    static FmcGw Gateway()
    {
        // Starts from the helper's set command so that the gateway name and line number are filled
        // in the helper's way, then overwrites the prefixes and user fields. This relies on the
        // helper creating FmcUser.
        dbApiCmd cmd = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber("gw1", "+49891234100");
        var gw = (FmcGw)cmd.Items[0];
        (gw.inPrefix, gw.outPrefix, gw.globalExtension) = ("0", "00", "999");
        (gw.FmcUser.isActive, gw.FmcUser.extension, gw.FmcUser.fmcNumber, gw.FmcUser.fromName) = (true, "100", "+491701234567", "Alice");
        // Two forwardings: busy with both an internal and an external number, and dnd with only
        // the externOn state and no numbers.
        gw.FmcUser.fmcForwardings = new[]
        {
            new FmcForwarding { gwName = "gw1", lineName = "+49891234100", type = ForwardingType.busy, state = ForwardState.internOn | ForwardState.externOn, numberInt = "200", numberExt = "+4989555" },
            new FmcForwarding { gwName = "gw1", lineName = "+49891234100", type = ForwardingType.dnd, state = ForwardState.externOn },
        };
        return gw;
    }

    [Fact]
    public void ConferenceSetThenGetAnswersTheStoredRoom()
    {
        // The set must fire exactly one calberel::conference event; Single fails on none or
        // several.
        dbApiCmd set = Cmd(Action.set, Room());
        Assert.Equal("+OK", m_host.Db(set));
        var setEvent = StandIn.Events.Single(e => e.Subclass == "calberel::conference");
        Assert.Equal("initialized", setEvent.Header("CALBEREL-Action"));
        Assert.Contains("Weekly call", setEvent.Body);

        // The GET names the room and both members, and the answer's single item is the stored
        // room.
        var room = (Conference)Reply(m_host.Db(Cmd(Action.get, new Conference { name = "room1", members = new[] { Member("room1m1"), Member("room1m2") } }))).Items.Single();

        Assert.Equal(("Weekly call", "Team A", Language.DE, "2222", ConferenceMuteOnJoinFlags.ModeratorMute), (room.subject, room.groupName, room.language, room.memberPassword, room.muteOnJoinFlags));
        // Bob was stored without isInternalUser, so he reads back as false.
        Assert.Equal(new[] { ("Alice", Role.member, true), ("Bob", Role.moderator, false) }, room.members.Select(m => (m.displayName, m.type, m.isInternalUser)));
        Assert.Equal(new[] { "+498912345" }, room.members[0].fromHeaders);
    }

    [Fact]
    public void FmcGatewaySetThenGetAnswersUserAndForwardings()
    {
        Assert.Equal("+OK", m_host.Db(Cmd(Action.set, Gateway())));
        Assert.Contains(StandIn.Events, e => e.Subclass == "calberel::fmc" && e.Body.Contains("+491701234567"));

        // The FMC GET answers +OK; the request filled with the stored data is the event body.
        Assert.Equal("+OK", m_host.Db(FsXmlLibOneNumber.GetCommandObjectGetFmcNumber("+49891234100", "gw1")));
        // The event body holds bare XML, so "+OK" is appended to reuse Reply's suffix check and
        // cut.
        var gw = (FmcGw)Reply(StandIn.Events.Last().Body + "+OK").Items.Single();

        Assert.Equal(("0", "00", "999", Result.ok), (gw.inPrefix, gw.outPrefix, gw.globalExtension, gw.result));
        Assert.Equal(("100", "+491701234567", "Alice", true), (gw.FmcUser.extension, gw.FmcUser.fmcNumber, gw.FmcUser.fromName, gw.FmcUser.isActive));
        var busy = gw.FmcUser.fmcForwardings.Single(f => f.type == ForwardingType.busy);
        Assert.Equal(("200", "+4989555"), (busy.numberInt, busy.numberExt));
        var dnd = gw.FmcUser.fmcForwardings.Single(f => f.type == ForwardingType.dnd);
        Assert.True(dnd.state.HasFlag(ForwardState.externOn));
        Assert.True(string.IsNullOrEmpty(dnd.numberExt));                           // "dnd" is read back as the flag only
    }

    [Fact]
    public void FmcGatewaySetWithoutUserStoresTheGateway()
    {
        FmcGw gw = Gateway();
        // With no user, only the gateway row is written; its globalExtension "999" proves the
        // write.
        gw.FmcUser = null;

        Assert.Equal("+OK", m_host.Db(Cmd(Action.set, gw)));

        Assert.Equal("999", Scalar("SELECT globalExtension FROM fmcGwData WHERE gwName = 'gw1'"));
    }

    [Fact]
    public void FmcUserThatIsNotWrittenAnswersAnError()
    {
        // The first set stores line +49891234100. The trigger then aborts every later insert into
        // fmcUserData.
        m_host.Db(Cmd(Action.set, Gateway()));
        using (var dbAccess = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase())
        {
            Assert.True(dbAccess.ExecuteWithoutResult("CREATE TRIGGER full BEFORE INSERT ON fmcUserData BEGIN SELECT RAISE(ABORT, 'disk full'); END;"));
        }
        FmcGw gw = Gateway();
        // A different line number makes the second set insert a new user row, which the trigger
        // rejects. The answer then begins with the failing INSERT.
        gw.FmcUser.lineNumber = "+49891234101";

        Assert.StartsWith("-ERR Error occurred while -> INSERT INTO 'fmcUserData'", m_host.Db(Cmd(Action.set, gw)));
    }

    [Fact]
    public void CnoDataSetWithoutCountryCodeAnswersAnError()
    {
        // The helper fills countryCode with "49"; clearing it afterwards reaches the argument
        // check.
        dbApiCmd set = CnoDataHelper.GetCommandObjectSetCnoData("gw1", "89", "49", "1234", 3);
        ((DialParameter)set.Items[0]).countryCode = "";

        Assert.Equal("-ERR gwName and countryCode may not be null or empty!", m_host.Db(set));
    }

    [Fact]
    public void CnoDataSetIsReadByTheCnoServiceAndDeleteRemovesIt()
    {
        // The extra "00" and "0" arguments are stored with the country code 49 and area code 89.
        Assert.Equal("+OK", m_host.Db(CnoDataHelper.GetCommandObjectSetCnoData("gw1", "89", "49", "1234", 3, "00", "0")));
        Assert.Equal("calberel::cno", StandIn.Events.Last().Subclass);
        // The CnoService reads the stored row for gw1 and turns the national number 0891234567
        // into +49891234567.
        Assert.Equal("+49891234567", m_host.Line("managedcore CALBEREL_CnoService profile:|gw1]|[number:|0891234567"));

        Assert.Equal("+OK", m_host.Db(CnoDataHelper.GetCommandObjectDeleteCnoData("gw1")));
        Assert.Null(Scalar("SELECT gwName FROM cnoData WHERE gwName = 'gw1'"));
    }

    [Fact]
    public void InternalNumberMapSetGetDelete()
    {
        // Both numbers map to gw1 in one request.
        Assert.Equal("+OK", m_host.Db(InternalNumberHelper.GetCommandObjectSetInternalNumberMap(new[] { "+49891234100", "+49891234101" }, "gw1")));
        Assert.StartsWith("-ERR Error occurred while -> INSERT INTO 'internalNumberMap'",                   // already mapped
            m_host.Db(InternalNumberHelper.GetCommandObjectSetInternalNumberMap(new[] { "+49891234100" }, "gw2")));

        // The lookup by number answers one map with one entry holding the number and its gateway.
        var map = (InternalNumberMap)Reply(m_host.Db(InternalNumberHelper.GetCommandObjectGetInternalNumberGateway("+49891234101"))).Items.Single();
        Assert.Equal(("+49891234101", "gw1"), (map.Entry.Single().number, map.Entry.Single().gwName));

        Assert.Equal("+OK", m_host.Db(InternalNumberHelper.GetCommandObjectDeleteInternalNumberMap("gw1")));
        // After deleting gw1's map, the lookup answers no items at all rather than an empty entry.
        Assert.Null(Reply(m_host.Db(InternalNumberHelper.GetCommandObjectGetInternalNumberGateway("+49891234101"))).Items);
    }

    [Theory]
    [InlineData(true, "del-member", "1|0|1")]                                       // members listed: only they go
    [InlineData(false, "conference-destroy", "0|0|0")]                              // no members: the room, its members cascade
    public void ConferenceDelete(bool a_member, string a_action, string a_counts)
    {
        m_host.Db(Cmd(Action.set, Room()));
        // A member delete names room1m1 only; a conference delete names the room alone.
        dbApiCmd delete = a_member ? FsXmlLibConference.GetDeleteConferenceMemberObj("room1", "room1m1") : FsXmlLibConference.GetDeleteConferenceObj("room1");

        Assert.Equal("+OK", m_host.Db(delete));

        Assert.Equal(a_action, StandIn.Events.Last().Header("CALBEREL-Action"));
        // Three counts joined by "|": the room, then room1m1, then room1m2. "1|0|1" means only the
        // named member went.
        Assert.Equal(a_counts, Scalar("SELECT (SELECT count(*) FROM confRoom WHERE id = 'room1') || '|' || (SELECT count(*) FROM confMember WHERE id = 'room1m1') || '|' || (SELECT count(*) FROM confMember WHERE id = 'room1m2')"));
    }

    [Theory]
    [InlineData("<dbApiCmd><action>set</act", "-ERR Could not verify the arguments!")]
    [InlineData("<dbApiCmd xmlns=\"http://www.calberel.de\"><action>unknown</action></dbApiCmd>", "-ERR Could not verify the arguments!")]
    [InlineData("<dbApiCmd xmlns=\"http://www.calberel.de\"><action>set</action></dbApiCmd>", "-ERR The Items-Array is emtpy!")]
    public void MalformedRequestAnswersErr(string a_xml, string a_expected)
    {
        // The three inputs are cut-off XML, an unknown action and a set with no items. Each is
        // answered by the host line without reaching storage.
        Assert.Equal(a_expected, m_host.Line("managedcore CALBEREL_DB " + a_xml));
        // None of them may fire a conference event.
        Assert.DoesNotContain(StandIn.Events, e => e.Subclass == "calberel::conference");
    }

    // Two rooms whose member has the caller's number; auto-authentication by an announced dial-in
    // call picks the announced room, else the caller is asked for the PIN.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void MemoryStoreAnnouncementLetsConferenceIvrJoinWithoutPin(bool a_announce)
    {
        const string user = "bbbbbbbb-0000-0000-0000-000000000001";
        // Both rooms hold a member with the same toHeader 5000 and caller number +4989777, and
        // both enable auto-authentication with the announced dial-in call. The number alone
        // therefore cannot pick a room.
        foreach (string guid in new[] { "aaaaaaaa-0000-0000-0000-000000000001", "aaaaaaaa-0000-0000-0000-000000000002" })
        {
            m_host.Db(Cmd(Action.set, new Conference
            {
                name = guid, cnoServiceId = "svc", moderatorPassword = "9", memberPassword = "8", language = Language.DE, extended = "autoAuthEnabled=true;autoAuthWithAnnouncedDialInCall=1",
                members = new[] { new ConferenceMember { name = "c" + guid[^1], type = Role.member, toHeader = "5000", xmppAddress = "x" + user + "@ucserver.local", isInternalUser = true, fromHeaders = new[] { "+4989777" } } },
            }));
        }
        if (a_announce)
        {
            // The announcement is a member with the AnnounceDialInCall param, an id and ISDN
            // dial-in type, set on the second room only.
            Assert.Equal("+OK", m_host.Db(Cmd(Action.set, new Conference
            {
                name = "aaaaaaaa-0000-0000-0000-000000000002",
                members = new[] { new ConferenceMember { name = "a2", id = user, isInternalUser = true, idIsXPhoneUser = true, dialInType = ConferenceDialInType.ISDNAccess, param = new[] { new ConferenceMemberParam { name = "AnnounceDialInCall" } } } },
            })));
            Assert.Null(Scalar("SELECT id FROM confMember WHERE id = 'a2'"));              // taken by the memory store
        }
        // The call must exist before the IVR line runs, so that its actions are recorded under u1.
        var call = StandIn.NewCall("u1");

        // The IVR gets the dialed number 5000, the caller +4989777 and the language.
        m_host.Line("app u1 CALBEREL_ConferenceIVR 5000 +4989777 de");

        // With the announcement, the call joins the announced room directly. Without it, the
        // caller is prompted through PLAYANDGETDIGITS instead; the two asserts are exact
        // opposites.
        Assert.Equal(a_announce, call.Actions.Contains("EXECUTE conference aaaaaaaa-0000-0000-0000-000000000002@default"));
        Assert.Equal(!a_announce, call.Actions.Any(a => a.StartsWith("PLAYANDGETDIGITS")));
        m_host.Db(FsXmlLibConference.GetDeleteConferenceObj("aaaaaaaa-0000-0000-0000-000000000002"));  // forgets the announcement
    }

    [Theory]
    [InlineData(true, null)]                                                        // MemoryDb param: the memory store answers, no row
    [InlineData(false, "room2")]
    public void MemoryDbParamKeepsTheRequestFromTheDatabase(bool a_param, string a_expected)
    {
        dbApiCmd set = Cmd(Action.set, new Conference { name = "room2", cnoServiceId = "s", moderatorPassword = "3", memberPassword = "4", members = Array.Empty<ConferenceMember>() });
        if (a_param)
        {
            // The MemoryDb param diverts the set to the memory store, so no confRoom row appears.
            set.param = new[] { new dbApiCmdParam { name = "MemoryDb" } };
        }

        Assert.Equal("+OK", m_host.Db(set));

        Assert.Equal(a_expected, Scalar("SELECT id FROM confRoom WHERE id = 'room2'"));
    }

    [Theory]
    [InlineData("SetType", "SELECT type FROM confMember WHERE id = 'room1m1'", "moderator")]
    [InlineData("SetFlags", "SELECT exFlags FROM confMember WHERE id = 'room1m2'", "192")]    // LAST kept, SOLO added
    [InlineData("Member", "SELECT dialinId || '|' || dnReference || '|' || displayName FROM confMember WHERE id = 'room1m2'", "7|dn2|hex:Bobby")]
    [InlineData("Mute", "SELECT muteOnJoinFlags FROM confRoom WHERE id = 'room1'", "32")]
    [InlineData("Hidden", "SELECT isHidden FROM confRoom WHERE id = 'room1'", "1")]
    [InlineData("AddFlags", "SELECT flags FROM confRoom WHERE id = 'room1'", "13")]                // 1|4 + 8
    [InlineData("RemoveFlags", "SELECT flags FROM confRoom WHERE id = 'room1'", "1")]              // 1|4 - 4
    public void ConferenceUpdate(string a_kind, string a_sql, string a_expected)
    {
        // The room starts with EMPTY and LOCKED, the base for the AddFlags and RemoveFlags
        // results.
        m_host.Db(Cmd(Action.set, Room(a_flags: ConferenceFlags.EMPTY | ConferenceFlags.LOCKED)));
        // The Set* and Member cases change members and so use UpdateMembers; Mute, Hidden and the
        // flag cases change the room and use UpdateRoom.
        var room = new Conference { name = "room1", actionExtension = a_kind.StartsWith("Set") || a_kind == "Member" ? ActionExtension.UpdateMembers : ActionExtension.UpdateRoom };
        switch (a_kind)
        {
            case "SetType": room.members = new[] { new ConferenceMember { name = "room1m1", type = Role.moderator, param = new[] { new ConferenceMemberParam { name = "SetType" } } } }; break;
            // The SetFlags param carries "64" while the member's extendedFlags holds
            // SOLO_CONFMEMBER.
            case "SetFlags": room.members = new[] { new ConferenceMember { name = "room1m2", extendedFlags = ConfMemberExtendedFlags.SOLO_CONFMEMBER, param = new[] { new ConferenceMemberParam { name = "SetFlags", Value = "64" } } } }; break;
            // A full member update with new dial-in id, reference, display name and two caller
            // numbers.
            case "Member": room.members = new[] { new ConferenceMember { name = "room1m2", type = Role.member, dialinId = "7", dnReference = "dn2", displayName = "Bobby", fromHeaders = new[] { "+4930111", "+4930222" } } }; break;
            case "Mute": room.muteOnJoinFlags = ConferenceMuteOnJoinFlags.ExternalMute; break;
            // The room cases pair an actionExtensionFlags value with the flags it applies: set
            // hidden, add WAIT_MOD, remove LOCKED.
            case "Hidden": (room.actionExtensionFlags, room.flags) = (ActionExtensionFlags.RoomSetHidden, ConferenceFlags.HIDDEN); break;
            case "AddFlags": (room.actionExtensionFlags, room.flags) = (ActionExtensionFlags.RoomAddFlags, ConferenceFlags.WAIT_MOD); break;
            case "RemoveFlags": (room.actionExtensionFlags, room.flags) = (ActionExtensionFlags.RoomRemoveFlags, ConferenceFlags.LOCKED); break;
        }

        Assert.Equal("+OK", m_host.Db(Cmd(Action.update, room)));

        string hex = "", error = null;
        // displayName is stored hex-encoded, so the expected row text is built with the library's
        // own conversion instead of a literal.
        FsXmlLibHelper.TryStringToHexString("Bobby", ref hex, ref error);
        Assert.Equal(a_expected.Replace("hex:Bobby", hex), Scalar(a_sql));
        // For the member update, a GET also checks that the name is decoded back and both caller
        // numbers are stored.
        if (a_kind == "Member")
        {
            var member = ((Conference)Reply(m_host.Db(Cmd(Action.get, new Conference { name = "room1", members = new[] { Member("room1m2") } }))).Items[0]).members[0];
            Assert.Equal("Bobby", member.displayName);
            Assert.Equal(new[] { "+4930111", "+4930222" }, member.fromHeaders);
        }
    }

    // Rooms older than 5 minutes go, except those named.
    [Theory]
    [InlineData(false, null)]
    [InlineData(true, "room1")]
    public void ConferenceCleanupRemovesOldRoomsButTheNamed(bool a_butNot, string a_room1)
    {
        m_host.Db(Cmd(Action.set, Room("room1")));
        m_host.Db(Cmd(Action.set, Room("room2")));
        m_host.Db(Cmd(Action.set, Room("room3")));
        using (var dbAccess = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase())
        {
            // A timeStamp of 0 makes room1 and room2 older than the cutoff, while room3 keeps the
            // stamp from its set and survives.
            Assert.True(dbAccess.ExecuteWithoutResult("UPDATE confRoom SET timeStamp = 0 WHERE id IN ('room1', 'room2')"));
        }

        // Passing null asks for a plain cleanup; the list keeps room1 even though it is old.
        Assert.Equal("+OK", m_host.Db(FsXmlLibConference.GetCleanupConferencesObj(a_butNot ? new List<Conference> { new Conference { name = "room1" } } : null)));

        Assert.Equal("cleanup", StandIn.Events.Last().Header("CALBEREL-Action"));
        Assert.Equal(a_room1, Scalar("SELECT id FROM confRoom WHERE id = 'room1'"));
        Assert.Null(Scalar("SELECT id FROM confRoom WHERE id = 'room2'"));
        Assert.Equal("room3", Scalar("SELECT id FROM confRoom WHERE id = 'room3'"));
    }

    // A stored user with an agent name whose AnyDevice/FollowMe state changes fires calberel::device.
    [Theory]
    [InlineData("agent1", false, "False")]
    [InlineData("agent1", true, null)]                                              // nothing changed
    [InlineData("", false, null)]                                                   // no agent
    public void FmcUserChangeOfAnAgentFiresDeviceEvent(string a_agent, bool a_active, string a_expected)
    {
        m_host.Db(Cmd(Action.set, Gateway()));
        using (var dbAccess = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase())
        {
            // Gateway sets no agent name, so it is written into the stored user row directly; the
            // empty string case leaves the user without an agent.
            Assert.True(dbAccess.ExecuteWithoutResult($"UPDATE fmcUserData SET agentName = '{a_agent}'"));
        }
        FmcGw gw = Gateway();
        // The stored user is active. Setting false changes the state and fires the event with
        // "False"; setting true again changes nothing.
        gw.FmcUser.isActive = a_active;

        Assert.Equal("+OK", m_host.Db(Cmd(Action.set, gw)));

        // SingleOrDefault yields null when no device event fired, which the null expectations
        // match.
        var device = StandIn.Events.SingleOrDefault(e => e.Subclass == "calberel::device");
        Assert.Equal(a_expected, device?.Header("CALBEREL-New-AnyDevice-Enabled"));
        Assert.Equal(a_expected == null ? null : "agent1", device?.Header("CALBEREL-Agent-Name"));
    }

    [Theory]
    [InlineData(true, "gw1")]                                                       // a user given: only the user goes
    [InlineData(false, null)]                                                       // the gateway, its users cascade
    public void FmcDelete(bool a_user, string a_gateway)
    {
        m_host.Db(Cmd(Action.set, Gateway()));

        // Deleting a line removes its user and forwardings but keeps the gateway row. Deleting the
        // gateway removes all three.
        Assert.Equal("+OK", m_host.Db(a_user ? FsXmlLibOneNumber.GetCommandObjectDeleteFmcNumber("+49891234100", "gw1") : FsXmlLibOneNumber.GetCommandObjectDeleteFmcGateway("gw1")));

        Assert.Equal(a_gateway, Scalar("SELECT gwName FROM fmcGwData WHERE gwName = 'gw1'"));
        Assert.Null(Scalar("SELECT lineNumber FROM fmcUserData WHERE gwName = 'gw1'"));
        Assert.Null(Scalar("SELECT lineNumber FROM fmcForwardData WHERE gwName = 'gw1'"));
    }

    [Fact]
    public void ForwardingSetStoresNumbersByStateAndDeleteClearsTheLine()
    {
        m_host.Db(Cmd(Action.set, Gateway()));

        // The gateway set stored busy and dnd rows for the line; this request writes three
        // forwardings of other kinds for the same line.
        Assert.Equal("+OK", m_host.Db(FsXmlLibForwarding.GetCommandObjectSetForwarding(new[]
        {
            new FmcForwarding { gwName = "gw1", lineName = "+49891234100", type = ForwardingType.immediate, state = ForwardState.internOn, numberInt = "300", numberExt = "+4930" },
            new FmcForwarding { gwName = "gw1", lineName = "+49891234100", type = ForwardingType.unavailable, state = ForwardState.externOn | ForwardState.externReject, numberExt = "+4931" },
            new FmcForwarding { gwName = "gw1", lineName = "+49891234100", type = ForwardingType.dnd, state = ForwardState.internOn | ForwardState.externOn, numberExt = "+4917000500" },
        })));

        Assert.Equal("calberel::forwarding", StandIn.Events.Last().Subclass);
        // immediate with internOn only keeps numberInt "300" and drops the external number.
        Assert.Equal("300|", Scalar($"SELECT numberInt || '|' || numberExt FROM fmcForwardData WHERE forwardType = {(int)ForwardingType.immediate}"));
        // externReject replaces the external number with "reject", and no internal number was
        // given.
        Assert.Equal("|reject", Scalar($"SELECT numberInt || '|' || numberExt FROM fmcForwardData WHERE forwardType = {(int)ForwardingType.unavailable}"));
        // dnd stores "dnd" on both sides, replacing the given number.
        Assert.Equal("dnd|dnd", Scalar($"SELECT numberInt || '|' || numberExt FROM fmcForwardData WHERE forwardType = {(int)ForwardingType.dnd}"));

        // A forwarding naming only gateway and line clears every forwarding of that line, so the
        // table is empty afterwards.
        Assert.Equal("+OK", m_host.Db(FsXmlLibForwarding.GetCommandObjectDeleteForwarding(new[] { new FmcForwarding { gwName = "gw1", lineName = "+49891234100" } })));
        Assert.Equal("0", Scalar("SELECT count(*) FROM fmcForwardData"));
    }

    [Theory]
    [InlineData("custom -s confRoom", "Conference DBGuid:room1\n")]
    [InlineData("custom -s confRoom 2222", "meetingId/memberPin:2222\n")]
    [InlineData("custom -s confRoom 9999", "\tNo results\n")]
    [InlineData("custom --show confMember 2222", "\tto_header:101\n")]
    [InlineData("custom -s confMember", "meetingId/memberPin:2222\n")]
    [InlineData("custom -s sipGw", "SIP Gateway:gw1\n\tprefixIn:0\n")]
    [InlineData("custom -r", "+OK\n+OK")]
    [InlineData("custom confRoom", "Error: No valid option is set!+OK")]
    [InlineData("custom -s", "Error: No valid target is set!+OK")]
    public void CustomShowsTheStoredRows(string a_args, string a_expected)
    {
        m_host.Db(Cmd(Action.set, Room()));
        m_host.Db(Cmd(Action.set, Gateway()));

        // The custom command takes -s or --show, a target table and an optional PIN filter; -r has
        // its own answer.
        string answer = m_host.Line("managedcore CALBEREL_DB " + a_args);

        // Contains is used because the listing has more lines than the checked one.
        Assert.Contains(a_expected, answer);
        // Even the option and target errors end with "+OK".
        Assert.EndsWith("+OK", answer);
    }

    [Fact]
    public void SpeedTestFillsTheStoreAndWritesUserFiles()
    {
        m_host.Db(Cmd(Action.set, Gateway()));

        // The command answers at once and does its work in the background, so the checks wait with
        // WaitBackground first.
        Assert.Equal("", m_host.Line("managedcore CALBEREL_SpeedTest -rd -f -u 3"));
        StandIn.WaitBackground();

        // -rd makes the tables anew, so the gateway set above is gone.
        Assert.Null(Scalar("SELECT gwName FROM fmcGwData WHERE gwName = 'gw1'"));                       // -rd: tables made anew
        Assert.Equal("666", Scalar("SELECT globalExtension FROM fmcGwData WHERE gwName = 'SpeedTestHell'"));
        Assert.Equal("3", Scalar("SELECT count(*) FROM fmcUserData WHERE gwName = 'SpeedTestHell'"));
        // The line number is stored as formatted, with brackets and a dash, while fmcNumber holds
        // the plain digits.
        Assert.Equal("+49895550102", Scalar("SELECT fmcNumber FROM fmcUserData WHERE lineNumber = '+49(89)555010-2'"));
        string dir = Path.Combine(m_host.BaseDir, "conf", "directory", "default");
        // -u 3 writes one user file per index, 0.xml to 2.xml.
        Assert.All(new[] { "0.xml", "1.xml" }, f => Assert.True(File.Exists(Path.Combine(dir, f))));
        string file = Path.Combine(dir, "2.xml");
        Assert.Contains("<line name=\"+49(89)555010-2\" />", File.ReadAllText(file));
        Assert.StartsWith("<include>", File.ReadAllText(file));
    }

    [Theory]
    [InlineData("set][directoryUser][<user id=\"7\"><params /></user>", "+OK")]
    [InlineData("get][directoryUser][<user id=\"7\" />", "-ERR Usage: CALBEREL_SetConfigXml set][directoryUser][<user xml>")]
    [InlineData("set][directoryUser][<user />", "-ERR The xml is no user with a valid id!")]
    [InlineData("set][directoryUser][<user id=\"a/b\" />", "-ERR The xml is no user with a valid id!")]
    [InlineData("set][directoryUser][<user", "-ERR ")]
    public void SetConfigXmlWritesTheDirectoryUser(string a_args, string a_expected)
    {
        // The file is removed first, so its existence afterwards reflects only this call.
        string file = Path.Combine(m_host.BaseDir, "conf", "directory", "default", "7.xml");
        if (File.Exists(file))
        {
            File.Delete(file);
        }

        // StartsWith is used because the malformed-XML case appends the parser's message after
        // "-ERR ".
        Assert.StartsWith(a_expected, m_host.Line("managedcore CALBEREL_SetConfigXml " + a_args));
        // Only the successful set may leave 7.xml; a rejected id or action must not create it.
        Assert.Equal(a_expected == "+OK", File.Exists(file));
    }
}
