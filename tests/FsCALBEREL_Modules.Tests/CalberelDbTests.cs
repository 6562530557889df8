/*
 * Sends the database API command through the shared host and checks what it leaves behind.
 * createCommonDB must answer +OK, raise a log event, create the database file and exactly eight
 * tables. Each spelling of help must print the synopsis ending in +OK.
 */
using System.Data;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.DB;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

[Collection(HostCollection.Name)]
public class CalberelDbTests
{
    readonly HostFixture m_host;

    public CalberelDbTests(HostFixture a_host)
    {
        m_host = a_host;
        // xUnit creates a new instance for each test, so Reset runs before every test; the
        // collection keeps these tests from running in parallel with others on the same host.
        m_host.Reset();
    }

    [Fact]
    public void CreateCommonDbMakesTheEightTables()
    {
        string answer = m_host.Line("managedcore CALBEREL_DB createCommonDB");

        Assert.EndsWith("+OK", answer);
        Assert.Contains(StandIn.Events, e => e.Subclass == "calberel::log");
        Assert.True(File.Exists(Path.Combine(m_host.BaseDir, "db", "calberel.db")));
        using (var dbAccess = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase())
        {
            Assert.True(dbAccess.ExecuteWithResult("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", out DataTable tables));
            // Both lists are in ordinal order, so the check does not depend on culture and any
            // extra or missing table fails it.
            Assert.Equal(new[] { "cnoData", "confMember", "confMemberFromHeader", "confRoom", "fmcForwardData", "fmcGwData", "fmcUserData", "internalNumberMap" },
                tables.Rows.Cast<DataRow>().Select(r => (string)r["name"]).OrderBy(n => n, StringComparer.Ordinal));
        }
    }

    [Theory]
    [InlineData("help")]
    [InlineData("--help")]
    [InlineData("-h")]
    public void HelpPrintsTheSynopsis(string a_arg)
    {
        string answer = m_host.Line("managedcore CALBEREL_DB " + a_arg);

        Assert.StartsWith("Synopsis:", answer);
        Assert.Contains("managedcore CALBEREL_DB custom \"options\"", answer);
        Assert.EndsWith("+OK", answer);
    }
}
