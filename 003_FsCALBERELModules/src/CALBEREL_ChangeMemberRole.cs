/*
 * API command that transfers a conference member back into the same conference with the moderator
 * flag. Its argument holds a conference id and a member id separated by "]|[". The id must parse
 * as a Guid and match exactly one database row that passes VerifyDbResult; otherwise -ERR is
 * written. The ADHOC bit of Conf then chooses the profile. A muted member keeps mute as a transfer
 * flag, and its channel's mute-on-join state is set to Unmuted before the conference transfer
 * command runs.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using FreeSWITCH;
using FsCALBEREL_Modules.Helper;
using System;
using System.Collections.Generic;

namespace FsCALBEREL_Modules
{
    /*A user wants to turn the moderator role on and off via the conference.
    It is not important what the base role of the participant is. */
    public class CALBEREL_ChangeMemberRole : CALBEREL_ConferenceBase, IApiPlugin
    {
        public void Execute(ApiContext a_context)
        {
            CALBEREL_Log.WriteLine(LogLevel.INFO, "Arguments:{0}!", a_context.Arguments);

            FreeSWITCH.Native.Api l_api = new FreeSWITCH.Native.Api(null);

            try
            {
                // With fewer than two parts, the indexing below throws; the catch block then
                // reports the exception as -ERR.
                string[] l_args = a_context.Arguments.Split(new string[] { "]|[" }, StringSplitOptions.RemoveEmptyEntries);

                string l_confId = l_args[0];
                string l_memberId = l_args[1];

                Guid l_id;
                System.Data.DataRowCollection l_data;
                // A non-Guid id short-circuits, so the database lookup runs only for a valid Guid.
                if (Guid.TryParse(l_confId, out l_id) == false || GetDataFromDbByConferenceID(l_id, null, out l_data) == false)
                {
                    CALBEREL_Log.WriteLine(LogLevel.ERR, $"Conference '{l_confId}' not found ID:{l_id}");
                    a_context.Stream.Write($"-ERR Conference '{l_confId}' not found!");
                    return;
                }

                if (l_data.Count != 1)
                {
                    CALBEREL_Log.WriteLine(LogLevel.ERR, $"Invalid DB result ID:{l_id}!");
                    a_context.Stream.Write($"-ERR Conference '{l_confId}' not found!");
                    return;
                }

                if (VerifyDbResult(l_data[0], true) == false)
                {
                    CALBEREL_Log.WriteLine(LogLevel.ERR, $"VerifyDbResult(data[0])");
                    a_context.Stream.Write($"-ERR Conference '{l_confId}' not found!");
                    return;
                }

                List<string> l_flags = new List<string>() { "moderator" };
                // The ADHOC bit of Conf.flags selects the defaultAdHoc profile instead of default.
                string l_profile = ( Conf.flags & ConferenceFlags.ADHOC ) == 0 ? "default" : "defaultAdHoc";

                bool l_isMuted = IsMemberMuted( l_api, l_confId, l_memberId, out string l_memberUuid );
                if ( l_isMuted && ( ! string.IsNullOrEmpty( l_memberUuid ) ) )
                {
                    l_flags.Add( "mute" );

                    // getConferenceMemberInfo crashes, so we have to emulate the behavior by setting the flags directly
                    using FreeSWITCH.Native.ManagedSession l_UuidChannel = new FreeSWITCH.Native.ManagedSession( l_memberUuid );
                    SetMuteOnJoinState( l_UuidChannel, ConferenceMuteOnJoinFlags.Unmuted );
                }

                // Example: conference abc, profile default, member 7 and a muted member give "abc
                // transfer abc@default++flags{moderator|mute} 7"; the doubled braces produce the
                // literal braces.
                l_api.Execute( "conference", $"{l_confId} transfer {l_confId}@{l_profile}++flags{{{string.Join( "|", l_flags )}}} {l_memberId}" );

                a_context.Stream.Write("+OK");
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(ex);
                // The full exception text, not only its message, goes back to the caller after
                // -ERR.
                a_context.Stream.Write(string.Format("-ERR {0}", ex));
            }
        }

        /// <summary>
        /// Background invocation only logs at debug level and writes nothing.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            CALBEREL_Log.WriteLine(LogLevel.DEBUG, "Not implemented");
        }
    }
}
