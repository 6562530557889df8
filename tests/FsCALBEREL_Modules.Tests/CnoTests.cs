using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

// CNO number conversion (CALBEREL_CnoService with CNO_lib), CALBEREL_InternalGateway and
// CALBEREL_InternalNumber. CNO data, users and the internal number map are stored with
// "managedcore CALBEREL_DB <xml>" built by the 002 helpers.
[Collection(HostCollection.Name)]
public class CnoTests
{
    readonly HostFixture m_host;

    public CnoTests(HostFixture a_host)
    {
        m_host = a_host;
        m_host.Reset();
        Assert.EndsWith("+OK", m_host.Line("managedcore CALBEREL_DB createCommonDB"));
        // cno1 {49, 89, 1234, 00, 0, 3}; gateway cno1: in prefix 9, match/replace of sip URIs
        Store(CnoDataHelper.GetCommandObjectSetCnoData("cno1", "89", "49", "1234", 3, "00", "0"));
        // cno2: a second number block 3099xx is shown as extension of the main number 30555
        CnoDataHelper.TryCnoRegExpReplacerToString(new[,] { { @"^00493099(\d\d)$", @"030555\1" } }, out string replacer);
        Store(CnoDataHelper.GetCommandObjectSetCnoData("cno2", "30", "49", "555", 2, "00", "0", "regExpPhoneToDisplay=" + replacer));
        // cno3: external dial prefix 9, stripped from outbound callers
        Store(CnoDataHelper.GetCommandObjectSetCnoData("cno3", "40", "49", "777", 2, "00", "0", "externalDialPrefix=9;stripExtDialPrefixOutbound=true"));
        Store(User("cno1", "+49891234100", true, g => { g.inPrefix = "9"; g.param = @"MatchReplaceFromHeaderString=^sip:(\d+)@x$||$1".StringToFmcGwParamArray(); }));
        Store(User("gw4", "+49891234101", false));
        Store(InternalNumberHelper.GetCommandObjectSetInternalNumberMap(new[] { "+49891234200", "+49891234101" }, "confGw"));
    }

    void Store(dbApiCmd a_cmd)
    {
        Assert.EndsWith("+OK", m_host.Db(a_cmd));
    }

    static dbApiCmd User(string a_gw, string a_line, bool a_followMe, Action<FmcGw> a_gateway = null)
    {
        dbApiCmd cmd = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber(a_gw, a_line);
        var gw = (FmcGw)cmd.Items[0];
        gw.FmcUser.isActive = true;
        gw.FmcUser.isFollowMeEnabled = a_followMe;
        a_gateway?.Invoke(gw);
        return cmd;
    }

    string Cno(string a_args) => m_host.Line("managedcore CALBEREL_CnoService " + a_args);

    [Fact]
    public void CnoServiceConvertsANationalNumberToE164()
    {
        Assert.Equal("+49891234567", Cno("profile:|cno1]|[number:|0891234567"));
    }

    [Fact]
    public void InternalGatewayAnswersTheGatewayOfAFollowMeUser()
    {
        Assert.Equal("cno1", m_host.Line("managedcore CALBEREL_InternalGateway +49891234100"));
    }

    [Fact]
    public void InternalNumberAnswersTheMappedGateway()
    {
        Assert.Equal("confGw", m_host.Line("managedcore CALBEREL_InternalNumber +49891234200"));
    }

    // The incoming type: extension (length <= internalLength), "+" E164, "00" international,
    // "0" national, else regional; each converted to E164 or to an extension of the main number.
    [Theory]
    [InlineData("number:|567", "+49891234567")]
    [InlineData("number:|+49891234567", "+49891234567")]
    [InlineData("number:|00431234567", "+431234567")]
    [InlineData("number:|7654321", "+49897654321")]
    [InlineData("number:|567]|[outtype:|extension", "567")]
    [InlineData("number:|+49891234567]|[outtype:|extension", "567")]
    [InlineData("number:|0049891234567]|[outtype:|extension", "567")]
    [InlineData("number:|0891234567]|[outtype:|extension", "567")]
    [InlineData("number:|1234567]|[outtype:|extension", "567")]
    [InlineData("number:|+4930111]|[outtype:|extension", "+4930111")]
    [InlineData("number:|0891234567]|[outtype:|national", "0891234567")]
    public void NumbersAreClassifiedAndConverted(string a_args, string a_expected)
    {
        Assert.Equal(a_expected, Cno("profile:|cno1]|[" + a_args));
    }

    // "main" in each format, dialable forms with the external dial prefix, E164 not dialable.
    [Theory]
    [InlineData("cno1]|[number:|main", "+49891234")]
    [InlineData("cno1]|[number:|main]|[outtype:|international", "0049891234")]
    [InlineData("cno1]|[number:|main]|[outtype:|national", "0891234")]
    [InlineData("cno1]|[number:|main]|[outtype:|regional", "1234")]
    [InlineData("cno3]|[number:|main]|[outtype:|international]|[dialable:|true", "9004940777")]
    [InlineData("cno3]|[number:|main]|[outtype:|national]|[dialable:|true", "9040777")]
    [InlineData("cno3]|[number:|main]|[outtype:|regional]|[dialable:|true", "9777")]
    [InlineData("cno1]|[number:|main]|[dialable:|true", "main")]
    public void MainNumberInEachFormat(string a_args, string a_expected)
    {
        Assert.Equal(a_expected, Cno("profile:|" + a_args));
    }

    // location, match/replace and in prefix from the gateway data, display patterns, stripping
    // of the external dial prefix by role and direction, the GW_ prefix of a profile name.
    [Theory]
    [InlineData("cno1]|[number:|0891234567]|[location:|true", "+49891234567|intern")]
    [InlineData("cno1]|[number:|+4930111]|[location:|true", "+4930111|extern")]
    [InlineData("cno1]|[number:|0891234567]|[location:|true]|[outtype:|canonical", "0891234567")]
    [InlineData("GW_cno1]|[number:|567]|[location:|true", "+49891234567|intern")]
    [InlineData("cno1]|[number:|sip:4711@x]|[matchreplace:|true]|[location:|true", "4711|intern")]
    [InlineData("cno1]|[number:|sip:4711@y]|[matchreplace:|true", "+4989sip:4711@y")]
    [InlineData("cno1]|[number:|+49891234912", "+4989123412")]
    [InlineData("cno1]|[number:|912", "+4989123412")]
    [InlineData("cno2]|[number:|+49309912", "+493055512")]
    [InlineData("cno2]|[number:|+49309912]|[outtype:|extension", "12")]
    [InlineData("cno3]|[number:|90301234]|[numberrole:|caller]|[direction:|outbound", "+49301234")]
    [InlineData("cno3]|[number:|90301234]|[numberrole:|caller]|[direction:|inbound", "+494090301234")]
    public void GatewayRulesApply(string a_args, string a_expected)
    {
        Assert.Equal(a_expected, Cno("profile:|" + a_args));
    }

    // A missing profile row, anonymous and call-center ids come back unchanged; no profile gives "".
    [Theory]
    [InlineData("profile:|gw9]|[number:|0891234567", "0891234567")]
    [InlineData("profile:|cno1]|[number:|anonymous", "anonymous")]
    [InlineData("profile:|cno1]|[number:|ab12-3@cd-45", "ab12-3@cd-45")]
    [InlineData("number:|0891234567", "")]
    [InlineData("profile:|cno1]|[number:|rules", "")]
    public void RequestsWithoutConversion(string a_args, string a_expected)
    {
        Assert.Equal(a_expected, Cno(a_args));
    }

    [Fact]
    public void HelpShowsTheUsage()
    {
        Assert.Contains("managedcore CALBEREL_CnoService profile:|GW_OR_PROFILE_NAME]|[number:|ANY_NUMBER]", Cno("HELP"));
    }

    // A user without follow-me falls back to the map; unknown and invalid numbers give nothing.
    [Theory]
    [InlineData("CALBEREL_InternalGateway +49891234101", "confGw")]
    [InlineData("CALBEREL_InternalGateway +49891234200", "confGw")]
    [InlineData("CALBEREL_InternalGateway +49891234999", "")]
    [InlineData("CALBEREL_InternalGateway 0891234100", "")]
    [InlineData("CALBEREL_InternalGateway +49891234100 x", "")]
    [InlineData("CALBEREL_InternalNumber +49891234999", "")]
    [InlineData("CALBEREL_InternalNumber +49891234200 x", "")]
    public void GatewayAndNumberLookups(string a_line, string a_expected)
    {
        Assert.Equal(a_expected, m_host.Line("managedcore " + a_line));
    }
}
