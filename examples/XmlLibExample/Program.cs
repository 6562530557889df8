// Example for the XML library: builds CALBEREL_DB commands with its helpers and prints them as
// console lines for the host example, then lines that read the data back:
//   dotnet run --project examples/XmlLibExample | dotnet run --project stubs/FsHost -- --base /tmp/fs
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Common;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.InternalNumberHelper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;

var room = new Conference
{
    name = "room1", cnoServiceId = "svc1", subject = "Weekly call", language = Language.DE, moderatorPassword = "1111", memberPassword = "2222",
    members = [new ConferenceMember { name = "m1", type = Role.moderator, toHeader = "100", displayName = "Alice" }, new ConferenceMember { name = "m2", type = Role.member, toHeader = "101", displayName = "Bob" }],
};
dbApiCmd gateway = FsXmlLibOneNumber.GetCommandObjectSetFmcNumber("gw1", "+49891234100");
var user = ((FmcGw)gateway.Items[0]).FmcUser;
(user.isActive, user.extension, user.fmcNumber) = (true, "100", "+491701234567");

Db(FsXmlLibCommon.GetCommandObjectCreateCommonDB());
Db(new dbApiCmd { action = Action.set, Items = [room] });
Db(gateway);
Db(FsXmlLibForwarding.GetCommandObjectSetForwarding([new FmcForwarding { gwName = "gw1", lineName = "+49891234100", type = ForwardingType.busy, state = ForwardState.externOn, numberExt = "+4989555" }]));
Db(CnoDataHelper.GetCommandObjectSetCnoData("gw1", "89", "49", "1234", 3, "00", "0"));
Db(InternalNumberHelper.GetCommandObjectSetInternalNumberMap(["+49891234101"], "gw1"));
Db(new dbApiCmd { action = Action.get, Items = [room] });         // a GET reads the room and the members by name
Console.WriteLine("managedcore CALBEREL_CnoService profile:|gw1]|[number:|0891234567");
Console.WriteLine("managedcore CALBEREL_InternalGateway +49891234101");

static void Db(dbApiCmd a_cmd)
{
    string message = null;
    Console.WriteLine("managedcore CALBEREL_DB " + a_cmd.ObjectToXmlString(ref message));
}
