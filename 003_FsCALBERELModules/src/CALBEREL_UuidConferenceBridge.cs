using System;
using System.Collections.Generic;
using FreeSWITCH;
using FreeSWITCH.Native;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;

namespace FsCALBEREL_Modules
{
    /// <summary>
    /// Bridge two conferences together.
    /// Members of the first conference will become members of the second conference.
    /// 
    /// First argument is a Pair which maps a UUID to a member role: seperated by '|'.
    /// e.g. 293ca118-eb15-4466-9b1a-38829d0467d2:Participant|7aa87e16-fe6c-4b52-9004-65964ed8f27f:Participant|...
    /// 
    /// Second argument is the name of the new conference.
    /// 
    /// Third argument decides whether the parked members should be hanged up.
    /// 'no' means that only the new conference will be created and the second conference will have no members.
    /// 
    /// Fourth argument is the language of the audio files
    /// </summary>
    public class CALBEREL_UuidConferenceBridge : IApiPlugin
    {
        /// <summary>
        /// Arguments are split on single spaces, so no argument may contain a space; exactly four
        /// are required or the call answers "-ERR" without touching any session.
        /// </summary>
        public void Execute(ApiContext a_context)
        {
            bool doHangup = true;

            Helper.CALBEREL_Log.WriteLine(LogLevel.NOTICE, $"Arguments:{a_context.Arguments}!");

            string errorMessage = "";
            try
            {
                // Split on spaces with empty entries removed, so repeated or leading spaces do not
                // shift the argument positions.
                string[] args = a_context.Arguments.Trim().Split(new string[1] { " " },
                    StringSplitOptions.RemoveEmptyEntries);

                if (args.Length != 4)
                {
                    errorMessage = "The argument list must have a size of 4!";
                }
                else
                {
                    string uuids = args[0];
                    string confName = args[1];
                    string doHangupStr = args[2];
                    string fsLang = args[3];

                    Dictionary<string, string> uuidRoleMap = new Dictionary<string, string>();
                    string soundPrefix = "";

                    // Only the exact lowercase "no" turns the hangup step off; any other third
                    // argument, including "No" or "false", leaves doHangup true.
                    switch (doHangupStr)
                    {
                        case "no":
                            doHangup = false;
                            break;
                        default:
                            break;
                    }

                    foreach (string uuidRoleEntry in uuids.Split(new char[1] { '|' },
                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Each entry must contain a ':' or pair[1] throws; the catch below then
                        // reports "Exception occurred!". A repeated UUID makes Add throw the same
                        // way, before any session is changed.
                        string[] pair = uuidRoleEntry.Split(':');
                        uuidRoleMap.Add(pair[0], pair[1]);
                    }

                    if (doHangup)
                    {
                        // The UUIDs of the first argument are flagged for parking after their
                        // bridge ends.
                        IEnumerable<string> members = uuidRoleMap.Keys;

                        Helper.CALBEREL_Log.WriteLine(LogLevel.DEBUG,
                            "CALBEREL -> set park_after_bridge = true for obsolete members");
                        foreach (string member in members)
                        {
                            using (ManagedSession session = new ManagedSession(member))
                            {
                                // Flagged sessions are parked when their bridge ends, with a park
                                // timeout of 2.
                                session.SetVariable("park_timeout", "2");
                                session.SetVariable("park_after_bridge", "true");
                            }
                        }
                    }

                    Helper.CALBEREL_Log.WriteLine(LogLevel.DEBUG, "CALBEREL -> park the conference member");
                    foreach (KeyValuePair<string, string> uuidRolePair in uuidRoleMap)
                    {
                        ManagedSession session;
                        using (session = new ManagedSession(uuidRolePair.Key))
                        {
                            // The prompt path is built once from the first listed session's
                            // sounds_dir and then reused for every member, e.g.
                            // "<sounds_dir>/<lang path>/callie".
                            if (string.IsNullOrEmpty(soundPrefix))
                            {
                                soundPrefix = string.Format("{0}/{1}/callie",
                                    session.GetVariable("sounds_dir"),
                                    Helper.CALBEREL_Helper.LanguageStringToPath(fsLang));
                            }

                            session.SetVariable("calberel_conference_name", confName);
                            session.SetVariable("sound_prefix", soundPrefix);
                            Role role = FsXmlLibConference.StringToRole(uuidRolePair.Value.Trim());
                            // Only moderators get calberel_conference_role set; participants and
                            // unrecognised roles leave the variable as it was on the channel.
                            switch (role)
                            {
                                case Role.moderator:
                                    Helper.CALBEREL_Log.WriteLine(LogLevel.NOTICE,
                                        "Role is moderator.");
                                    session.SetVariable("calberel_conference_role", uuidRolePair.Value);
                                    break;
                                case Role.member:
                                default:
                                    Helper.CALBEREL_Log.WriteLine(LogLevel.NOTICE,
                                        "Role is member.");
                                    break;
                            }
                        }

                        // uuid_park is addressed by the UUID argument, so the Api needs no session.
                        using Api api = new Api(null);
                        string result = api.Execute("uuid_park", uuidRolePair.Key);
                        Helper.CALBEREL_Log.WriteLine(LogLevel.DEBUG, "CALBEREL -> {0}", result);
                    }


                    // All members are parked first in a separate loop, and only then transferred,
                    // so no member enters the conference before every listed call has its
                    // conference variables set.
                    foreach (KeyValuePair<string, string> uuidRolePair in uuidRoleMap)
                    {
                        using (ManagedSession session = new ManagedSession(uuidRolePair.Key))
                        {
                            // A 100 ms pause per member before the transfer to the "conference"
                            // extension in the default XML context, which reads the variables set
                            // above.
                            session.sleep(100);
                            session.Transfer("conference", "XML", "default");
                        }
                    }

                    a_context.Stream.Write("+OK");
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Exception occurred!";
                Helper.CALBEREL_Log.WriteLine(LogLevel.ALERT, "CALBEREL -> {0} Message:{1}", errorMessage,
                    ex.Message);
            }

            // Errors from both the argument check and the catch end up here, so the caller always
            // gets either "+OK" or "-ERR <reason>".
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Helper.CALBEREL_Log.WriteLine(LogLevel.ALERT, "{0}", errorMessage);

                a_context.Stream.Write(string.Format("-ERR {0}", errorMessage));
            }
        }

        /// <summary>
        /// Background execution only logs; nothing is bridged.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            Helper.CALBEREL_Log.WriteLine(LogLevel.ALERT, "Not implemented");
        }
    }
}
