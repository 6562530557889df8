/*
 * Builds database command objects with the FreeSwitchXmlLib helpers and checks each one by writing
 * it to XML, parsing it back and writing it again. The tests then compare the action and the
 * fields of the first item. They also check that invalid input gives null instead of a command.
 * The hex and parameter-string conversions are checked in both directions. The screen-sharing
 * serialization is checked through small nested subclasses whose constructors fill the base types'
 * properties.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Common;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using Xunit;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;

namespace FreeSwitchXmlLib.Tests;

public class XmlLibTests
{
    // Writes the command as it travels to CALBEREL_DB, reads it back the way CALBEREL_DB does and
    // checks that writing the result again gives the same XML, so nothing was lost on the way.
    static T RoundTrip<T>(dbApiCmd a_cmd, Action a_action)
    {
        // The serializer reports problems through this ref string, so it starts as null and any
        // text in it after a call means that call failed.
        string message = null;
        string xml = a_cmd.ObjectToXmlString(ref message);
        Assert.Null(message);
        // The whole command must be one line that starts with the XML declaration, since the
        // assertion also rejects any line break.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><dbApiCmd", xml);
        Assert.DoesNotContain("\n", xml);

        // The parsed object is cast with "as", so a result of the wrong type shows up as a null
        // reference at the next assertion.
        dbApiCmd back = xml.XmlStringToObject(typeof(dbApiCmd), ref message) as dbApiCmd;
        Assert.Null(message);
        Assert.Equal(a_action, back.action);
        Assert.Equal(xml, back.ObjectToXmlString(ref message));
        // Commands that carry no items, such as createCommon, must come back with no items; the
        // default of T is returned, which is null for the object callers.
        if (a_cmd.Items == null)
        {
            Assert.Null(back.Items);
            return default;
        }
        // The item counts are compared so that items after the first one are not dropped silently,
        // but only the first item is typed and returned for field checks.
        Assert.Equal(a_cmd.Items.Length, back.Items.Length);
        return Assert.IsType<T>(back.Items[0]);
    }

    [Fact]
    public void CommonCreateCommonDbParsesBack()
    {
        // The type argument is object only because this command has no item type to check.
        RoundTrip<object>(FsXmlLibCommon.GetCommandObjectCreateCommonDB(), Action.createCommon);
    }

    [Fact]
    public void ConferenceCommandsParseBack()
    {
        Assert.Equal("room1", RoundTrip<Conference>(FsXmlLibConference.GetDeleteConferenceObj("room1"), Action.delete).name);
        // An empty room name yields no command at all rather than a delete without a name.
        Assert.Null(FsXmlLibConference.GetDeleteConferenceObj(""));

        RoundTrip<Conference>(FsXmlLibConference.GetCleanupConferencesObj(), Action.cleanup);
        var keep = new List<Conference> { new Conference { name = "a" }, new Conference { name = "b" } };
        // With a keep list of "a" and "b", the first item is conference "a", and RoundTrip has
        // already checked that both items came back.
        Assert.Equal("a", RoundTrip<Conference>(FsXmlLibConference.GetCleanupConferencesObj(keep), Action.cleanup).name);

        var one = RoundTrip<Conference>(FsXmlLibConference.GetDeleteConferenceMemberObj("room1", "m1"), Action.delete);
        Assert.Equal(new[] { "m1" }, one.members.Select(m => m.name));
        Assert.Null(FsXmlLibConference.GetDeleteConferenceMemberObj("room1", ""));

        // Empty member names are skipped: "m1", "", "m2" gives two members, and a list of only
        // empty names gives null.
        var list = RoundTrip<Conference>(FsXmlLibConference.GetDeleteConferenceMemberObjList("room1", new[] { "m1", "", "m2" }), Action.delete);
        Assert.Equal(new[] { "m1", "m2" }, list.members.Select(m => m.name));
        Assert.Null(FsXmlLibConference.GetDeleteConferenceMemberObjList("room1", new[] { "" }));
    }

    [Fact]
    public void OneNumberCommandsParseBack()
    {
        // Deleting a gateway sends only its name, with no user part.
        var gw = RoundTrip<FmcGw>(FsXmlLibOneNumber.GetCommandObjectDeleteFmcGateway("gw1"), Action.delete);
        Assert.Equal("gw1", gw.name);
        Assert.Null(gw.FmcUser);

        // The number helpers take the line number first and the gateway second, while the set
        // helper takes them the other way round; deleting a number also sets followMe to disabled.
        gw = RoundTrip<FmcGw>(FsXmlLibOneNumber.GetCommandObjectDeleteFmcNumber("+4989", "gw1"), Action.delete);
        Assert.Equal(("+4989", FollowMe.disabled), (gw.FmcUser.lineNumber, gw.FmcUser.followMe));

        gw = RoundTrip<FmcGw>(FsXmlLibOneNumber.GetCommandObjectGetFmcNumber("+4989", "gw1"), Action.get);
        Assert.Equal(("gw1", "+4989"), (gw.name, gw.FmcUser.lineNumber));

        gw = RoundTrip<FmcGw>(FsXmlLibOneNumber.GetCommandObjectSetFmcNumber("gw1", "+4989"), Action.set);
        Assert.Equal(("gw1", "+4989"), (gw.name, gw.FmcUser.lineNumber));

        // An empty gateway name yields null.
        Assert.Null(FsXmlLibOneNumber.GetCommandObjectGetFmcNumber("+4989", ""));
    }

    [Fact]
    public void ForwardingCommandsParseBack()
    {
        var fwds = new[]
        {
            new FmcForwarding { lineName = "+4989", gwName = "gw1", type = ForwardingType.time, time = 20, numberExt = "0171",
                state = ForwardState.externOn, param = new[] { new FmcForwardingParam { name = "Uuid", value = "u1" } } },
            new FmcForwarding { lineName = "+4989", gwName = "gw1", type = ForwardingType.busy },
        };
        // A new forwarding has type unknown, so every entry below sets its type explicitly.
        Assert.Equal(ForwardingType.unknown, new FmcForwarding().type);

        // The first of the two entries comes back with its type, time, state and parameter value
        // intact.
        var fwd = RoundTrip<FmcForwarding>(FsXmlLibForwarding.GetCommandObjectSetForwarding(fwds), Action.set);
        Assert.Equal(("+4989", ForwardingType.time, 20, ForwardState.externOn, "u1"), (fwd.lineName, fwd.type, fwd.time, fwd.state, fwd.param[0].value));
        RoundTrip<FmcForwarding>(FsXmlLibForwarding.GetCommandObjectGetForwarding(fwds), Action.get);
        RoundTrip<FmcForwarding>(FsXmlLibForwarding.GetCommandObjectDeleteForwarding(fwds), Action.delete);
        // An empty array of forwardings yields null rather than an empty command.
        Assert.Null(FsXmlLibForwarding.GetCommandObjectSetForwarding(new FmcForwarding[0]));
    }

    [Fact]
    public void CnoDataCommandsParseBack()
    {
        Assert.Equal("gw1", RoundTrip<DialParameter>(CnoDataHelper.GetCommandObjectDeleteCnoData("gw1"), Action.delete).gwName);
        Assert.Equal("gw1", RoundTrip<DialParameter>(CnoDataHelper.GetCommandObjectGetCnoData("gw1"), Action.get).gwName);

        // The arguments are gateway, area code, country code, home number, internal length and
        // international prefix, so "89" lands in areaCode and "49" in countryCode. The
        // long-distance prefix that is not passed comes back as "", and 3u matches the unsigned
        // internalLength.
        var dp = RoundTrip<DialParameter>(CnoDataHelper.GetCommandObjectSetCnoData("gw1", "89", "49", "555010", 3, "00"), Action.set);
        Assert.Equal(("49", "89", "555010", 3u, "00", ""), (dp.countryCode, dp.areaCode, dp.homeNumber, dp.internalLength, dp.internationalDialPrefix, dp.longDistanceDialPrefix));
        // An empty country code makes the helper refuse the command.
        Assert.Null(CnoDataHelper.GetCommandObjectSetCnoData("gw1", "89", "", "555010", 3));
    }

    [Fact]
    public void InternalNumberCommandsParseBack()
    {
        // Looking up the gateway of a number fills only the number, and deleting a gateway's map
        // fills only gwName.
        var map = RoundTrip<InternalNumberMap>(InternalNumberHelper.GetCommandObjectGetInternalNumberGateway("+4989"), Action.get);
        Assert.Equal(("+4989", null), (map.Entry[0].number, map.Entry[0].gwName));

        map = RoundTrip<InternalNumberMap>(InternalNumberHelper.GetCommandObjectDeleteInternalNumberMap("gw1"), Action.delete);
        Assert.Equal((null, "gw1"), (map.Entry[0].number, map.Entry[0].gwName));

        map = RoundTrip<InternalNumberMap>(InternalNumberHelper.GetCommandObjectSetInternalNumberMap(new[] { "+491", "+492" }, "gw1"), Action.set);
        // Setting two numbers for gw1 gives two entries, and the dictionary maps each number to
        // gw1.
        Assert.Equal(new Dictionary<string, string> { ["+491"] = "gw1", ["+492"] = "gw1" }, InternalNumberHelper.InternalNumberArrayToDictionary(map.Entry));
    }

    /// <summary>
    /// "Raum Süd" has eight characters but gives 18 upper-case hex digits, nine bytes, so a
    /// character can take more than one byte; empty text maps to empty hex.
    /// </summary>
    [Theory]
    [InlineData("", "")]
    [InlineData("Raum Süd", "5261756D2053C3BC64")]
    public void HexConversionsRoundTrip(string a_text, string a_hex)
    {
        string hex = null, text = null, error = null;
        Assert.True(FsXmlLibHelper.TryStringToHexString(a_text, ref hex, ref error));
        Assert.Equal(a_hex, hex);
        Assert.True(FsXmlLibHelper.TryHexStringToString(hex, ref text, ref error));
        Assert.Equal(a_text, text);
        // "G" is not a hex digit, so the conversion returns false and fills the error text.
        Assert.False(FsXmlLibHelper.TryHexStringToString("5G", ref text, ref error));
        Assert.NotNull(error);
    }

    /// <summary>
    /// The text is a run of name=value pairs, each ended by ';' and possibly with an empty value.
    /// Each of the three parameter kinds must give back the same text, including the empty string.
    /// </summary>
    [Theory]
    [InlineData("a=1;b=;")]
    [InlineData("")]
    public void ParamArrayStringFormsRoundTrip(string a_text)
    {
        Assert.Equal(a_text, a_text.StringToFmcGwParamArray().FmcGwParamArrayToString());
        Assert.Equal(a_text, a_text.StringToFmcGwFmcUserParamArray().FmcGwFmcUserParamArrayToString());
        Assert.Equal(a_text, a_text.StringToFmcForwardParamArray().FmcForwardParamArrayToString());
    }

    class Connection : ConnectionDataBase
    {
        public Connection(InternalMemberType a_type, Guid a_id) { Type = a_type; ConnectionID = a_id; }
    }

    class Member : InternalMemberBase
    {
        public Member(string a_name) { Name = a_name; }
    }

    class Session : InternalSessionBase
    {
        public Session(string a_id, string a_lastChange) { ID = a_id; LastChangeUtc = a_lastChange; }
    }

    [Fact]
    public void ScreenSharingSerializationReadsWhatItWrites()
    {
        var id = Guid.NewGuid();
        var member = new Member("alice & bob");
        member.ConnectionList.Add(new Connection(InternalMemberType.Presenter, id));
        var session = new Session("room-screen", "2026-12-14T12:00:00Z");
        session.MemberList.Add(member);

        // The produced string holds no '<' at all, yet the '&' in the member name must come back
        // unchanged after parsing.
        string xml = ScreenSharingSerialization.GetInternalSessionXml(session);
        Assert.DoesNotContain("<", xml);
        var back = ScreenSharingSerialization.GetInternalSessionObject(xml);

        Assert.Equal(("room-screen", "2026-12-14T12:00:00Z"), (back.ID, back.LastChangeUtc));
        var m = Assert.Single(back.MemberList);
        Assert.Equal("alice & bob", m.Name);
        var c = Assert.Single(m.ConnectionList);
        Assert.Equal((InternalMemberType.Presenter, id), (c.Type, c.ConnectionID));
        // Empty input throws instead of returning null.
        Assert.Throws<ArgumentNullException>(() => ScreenSharingSerialization.GetInternalSessionObject(""));
    }
}
