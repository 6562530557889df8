/*
 * Builds a dbApiCmd with Action.createCommon and no Items, so the request carries only its action.
 */
namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Common
{
    public static class FsXmlLibCommon
    {
        public static dbApiCmd GetCommandObjectCreateCommonDB()
        {
            var cmdObj = new dbApiCmd();
            cmdObj.action = Action.createCommon;
            cmdObj.Items = null;
            return cmdObj;
        }
    }
}
