/*
 * Dialplan application that joins the current call to a screen-sharing conference. It checks that
 * the SIP to-user ends in "-screen" and that a from-user is set, then reads the global variable
 * named after the destination and deserializes the session info stored there. It looks for the
 * member whose name before '@' equals the from-user, and for that member's connection whose ID
 * matches the X-calberel-connectionID header, taking that connection's type. Consumers join
 * plainly; presenters join with the video floor and arm a hangup hook that ends the conference for
 * everyone. Each failure throws, is logged with the current prefix, and leaves the call unjoined.
 */
using FreeSWITCH;
using FreeSWITCH.Native;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.Helper;
using AppContext = FreeSWITCH.AppContext;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_ScreenSharingEntry : IAppPlugin
    {
        public void Run(AppContext context)
        {
            // Declared before the try so the catch can log with it; it is refined once the
            // destination and caller are known.
            string logPrefix = "ScreenSharing:";
            try
            {
                CALBEREL_Log.WriteLine(() => logPrefix + " " + "CALBEREL_ScreenSharingEntry start!", LogLevel.Info);

                var destination = context.Session.Variables.SipToUser;
                if (string.IsNullOrEmpty(destination) || !destination.EndsWith("-screen"))
                {
                    throw new ApplicationException("Invalid destination!");
                }

                var sipFromUser = context.Session.Variables.SipFromUser;
                if (string.IsNullOrEmpty(sipFromUser))
                {
                    throw new ApplicationException("Invalid caller, SipFromUser is empty!");
                }

                // Example: destination "room1-screen" and caller "1001" give the prefix
                // "ScreenSharing-room1-screen-1001:".
                logPrefix = $"ScreenSharing-{destination}-{sipFromUser}:";

                string? sessionInfoString = new Api(context.Session).Execute("global_getvar", destination);
                if (string.IsNullOrEmpty(sessionInfoString))
                {
                    throw new ApplicationException("No session found!");
                }
                CALBEREL_Log.WriteLine(() => sessionInfoString, LogLevel.Info);

                var sessionObj = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing.ScreenSharingSerialization.GetInternalSessionObject(sessionInfoString);
                if (sessionObj == null)
                {
                    throw new ApplicationException("session is null!");
                }

                var memberList = sessionObj.MemberList;
                if (memberList == null || memberList.Count == 0)
                {
                    throw new ApplicationException("memberlist is null!");
                }

                string connectionIdString = context.Session.GetVariable("sip_h_X-calberel-connectionID");
                if (string.IsNullOrEmpty(connectionIdString) || !Guid.TryParse(connectionIdString, out Guid connectionId))
                {
                    throw new ApplicationException("Invalid connection ID!");
                }

                // Stays Unknown when no member and connection match, which ends in the default
                // branch throwing "Member type not found!".
                var memberType = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing.InternalMemberType.Unknown;

                foreach (var member in memberList)
                {
                    // Example: a member name "1001@host" yields "1001" for comparison with the SIP
                    // from-user.
                    var sipUsername = member.Name.Split(new[] { '@' }, StringSplitOptions.RemoveEmptyEntries)[0];
                    if (sipUsername != sipFromUser)
                    {
                        continue;
                    }

                    // The loops do not break, so if several connections match, the last one's type
                    // wins.
                    foreach (var connection in member.ConnectionList)
                    {
                        if (connection.ConnectionID != connectionId)
                        {
                            continue;
                        }

                        memberType = connection.Type;
                    }
                }

                switch (memberType)
                {
                    case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing.InternalMemberType.Consumer:
                        CALBEREL_Log.WriteLine(() => logPrefix + " " + "Add consumer!", LogLevel.Info);
                        // Joins the conference named after the destination using the screenShare
                        // profile, for example "room1-screen@screenShare".
                        context.Session.Execute("conference", destination + "@screenShare");
                        break;

                    case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Helper.ScreenSharing.InternalMemberType.Presenter:
                        CALBEREL_Log.WriteLine(() => logPrefix + " " + "Add presenter!", LogLevel.Info);
                        // The hangup hook runs "conference room1-screen hup all" when the
                        // presenter's channel hangs up, so consumers are dropped together with the
                        // presenter.
                        context.Session.Execute("set", "api_hangup_hook=conference " + destination + " hup all");
                        context.Session.Execute("conference", destination + "@screenShare+flags{join-vid-floor}");
                        break;

                    default:
                        throw new ApplicationException("Member type not found!");

                }

            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(() => logPrefix + " " + ex.Message, LogLevel.Error);
            }
        }
    }
}
