using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using FreeSWITCH.Native.NativeImplementation;
using FsHost;
using Xunit;

namespace FsCALBEREL_Modules.Tests;

// The stand-in's state is static and the plug-in keeps its calberel.db connection open for the
// whole process, so every test that runs plug-in classes joins this collection: one temporary
// FreeSWITCH base directory (db_dir = <BaseDir>/db) for the whole run, no parallel runs.
[CollectionDefinition(Name)]
public class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "FreeSWITCH host";
}

public sealed class HostFixture : IDisposable
{
    public string BaseDir { get; } = Directory.CreateTempSubdirectory("fshost").FullName;

    public HostFixture() => Reset();

    // Forgets globals, replies, calls, commands and events and sets the directories again.
    public void Reset()
    {
        StandIn.Reset();
        Host.Start(BaseDir);
    }

    // One console line through the host, e.g. "managedcore CALBEREL_DB help".
    public string Line(string line) => Host.Line(line);

    // A dbApiCmd serialized as its callers do it and sent to CALBEREL_DB.
    public string Db(dbApiCmd cmd)
    {
        string message = null;
        return Line("managedcore CALBEREL_DB " + cmd.ObjectToXmlString(ref message));
    }

    public void Dispose()
    {
        try { Directory.Delete(BaseDir, true); } catch (IOException) { }
    }
}
