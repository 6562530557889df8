/*
 * Resolves a caller's conference room and member record from the SQLite store and prepares them
 * for a FreeSWITCH conference join. Every instance holds one Conference object, Conf, with a
 * single member slot at index 0. The caller fills in the member's from and to headers. One of the
 * query methods returns DataRows, VerifyDbResult copies a row into Conf, and FormatAddMemberData
 * turns Conf into the join string with moderator and mute flags. Live conference state comes from
 * "conference <name> ..." API commands whose XML replies go through the static parser helpers. A
 * static cache remembers started conferences across instances for ten minutes.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ConferenceHelper;
using FreeSWITCH;
using FreeSWITCH.Native;
using FsCALBEREL_Modules.DB;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using FsCALBEREL_Modules.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using static FsCALBEREL_Modules.Helper.CALBEREL_Event;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_ConferenceBase
    {
        /// <summary>
        /// Splits the stored to_header column into entries. Each entry is then split on a single
        /// '|' and only its first field is compared. Example: "team1|x||guid2" gives the entries
        /// "team1|x" and "guid2", whose first fields are "team1" and "guid2".
        /// </summary>
        private static readonly string[] ToHeaderSeperator = new string[] { "||" };

        #region ConferenceStarted Cache

        /// <summary>
        /// Maps a conference name to the UTC time it was last seen running. It is static, so all
        /// instances in the process share it, and the concurrent dictionary allows access from
        /// several threads at once.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> ConferenceStartedCache = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// An entry older than this is removed, and FreeSWITCH is asked again whether the
        /// conference is running.
        /// </summary>
        private static readonly TimeSpan ConferenceStartedCacheTimeout = TimeSpan.FromMinutes(10);

        #endregion

        /// <summary>
        /// Chooses which SQL search GetConfRoomDataByPin runs on the entered digits.
        /// </summary>
        protected enum EnumGetByPinOptions
        {
            /// <summary>
            /// The digits are the room's member PIN followed directly by the member's dial-in id.
            /// </summary>
            PIN_AND_DIALINID,
            /// <summary>
            /// The digits match either the moderator PIN or the member PIN. Only room columns come
            /// back.
            /// </summary>
            PIN,
            /// <summary>
            /// The dial-in id is passed separately, and the digits are matched against the member
            /// PIN only.
            /// </summary>
            DIALINID,
        }

        /// <summary>
        /// Key/value pairs parsed from the room's "extended" column. It is only replaced when
        /// parsing succeeds, so it stays null or keeps an earlier value otherwise.
        /// </summary>
        protected Dictionary<string, string> RoomExtended { get; set; }
        /// <summary>
        /// Set to true by VerifyDbResult and switched off only when the room's extended data has an
        /// autoAuthEnabled value other than "true".
        /// </summary>
        protected bool AutoAuthEnabled { get; set; }
        /// <summary>
        /// Keeps its previous value when the extended data lacks the key or holds a non-integer.
        /// </summary>
        protected int AutoAuthWithAnnouncedDialInCall { get; set; }


        /// <summary>
        /// The single conference record this instance builds. The property is get-only, so the
        /// object stays the same while its fields are rewritten.
        /// </summary>
        protected Conference Conf { get; } = new Conference();

        public CALBEREL_ConferenceBase()
        {
            // Creates the one member slot up front, so later code can write members[0] directly.
            // Its fromHeaders and toHeader are not set here and must be filled in before queries
            // that read them.
            Conf.members = new ConferenceMember[] { new ConferenceMember() };
        }

        /// <summary>
        /// Returns true when the member's type equals any of the given roles. A null member or an
        /// empty role list gives false.
        /// </summary>
        protected bool IsMemberRole(ConferenceMember a_member, params Role[] a_roles)
        {
            if (a_member == null)
                return false;
            return a_roles.Any(role => role == a_member.type);
        }
        protected bool IsMemberInternal(ConferenceMember a_member)
        {
            if (a_member == null)
                return false;
            return a_member.isInternalUser;
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal built with
        /// string.Format. Example: O'Neil becomes O''Neil. Null stays null.
        /// </summary>
        private static string SqlEscape(string a_value) => a_value?.Replace("'", "''");

        /// <summary>
        /// Builds the join target "name@profile", optionally followed by "++flags{...}", and
        /// returns it with the moderator decision and the effective mute state. The member defaults
        /// to members[0], and a_moderator, when given, overrides the role check. Example: room
        /// "abc" (not ADHOC), moderator, muted gives "abc@default++flags{moderator|mute}".
        /// </summary>
        protected (string, bool, ConferenceMuteOnJoinFlags) FormatAddMemberData(ConferenceMember a_member = null, bool? a_moderator = null, bool a_validateMemberRole = false, bool? a_conferenceStarted = null, string a_logFileInfo = null)
        {
            // When no member is passed and Conf has no first member, an ArgumentNullException is
            // thrown.
            ConferenceMember member = a_member ?? Conf.members?.FirstOrDefault() ?? throw new ArgumentNullException(nameof(a_member));
            if (a_validateMemberRole && member.type == Role.unknown)
                throw new ApplicationException("MemberType may not be Unknown!");
            // The conference name forms the left part of the result, so a blank name stops the
            // build here.
            if (string.IsNullOrWhiteSpace(Conf.name))
                throw new InvalidOperationException("Name of conference is missing!");

            List<string> profileParameter = new List<string>();
            bool isModerator = false;
            // Moderator and owner roles both count as moderator unless a_moderator explicitly says
            // otherwise.
            if (a_moderator ?? IsMemberRole(member, Role.moderator, Role.owner))
            {
                profileParameter.Add("moderator");
                isModerator = true;
            }

            // muteOnJoinFlags stays None when the room has no mute setting. confMemberExFlags is
            // only given a value when no mute-on-join flag ends up applying.
            ConferenceMuteOnJoinFlags muteOnJoinFlags = ConferenceMuteOnJoinFlags.None;
            ConfMemberExtendedFlags? confMemberExFlags = null;

            var confMuteOnJoinFlags = Conf.muteOnJoinFlags;
            if (confMuteOnJoinFlags != null)
            {
                // Set default
                var muteOnJoinMasks = (
                    ConferenceMuteOnJoinFlags.None, // Must be first!
                    ConferenceMuteOnJoinFlags.None  // Must be second!
                );

                // Picks the (mute, mute-and-lock) flag pair for the member's category. The first
                // match wins, in this order: moderator or owner, internal user, external user with
                // a dial-in id, and anyone else.
                if (IsMemberRole(member, Role.moderator, Role.owner))
                {
                    muteOnJoinMasks = (
                        ConferenceMuteOnJoinFlags.ModeratorMute,
                        ConferenceMuteOnJoinFlags.ModeratorMuteAndLock);
                }
                else if (IsMemberInternal(member))
                {
                    muteOnJoinMasks = (
                        ConferenceMuteOnJoinFlags.InternalMute,
                        ConferenceMuteOnJoinFlags.InternalMuteAndLock);
                }
                else if (!string.IsNullOrEmpty(member?.dialinId))
                {
                    muteOnJoinMasks = (
                        ConferenceMuteOnJoinFlags.ExternalMute,
                        ConferenceMuteOnJoinFlags.ExternalMuteAndLock);
                }
                else
                {
                    muteOnJoinMasks = (
                        ConferenceMuteOnJoinFlags.UnknownMute,
                        ConferenceMuteOnJoinFlags.UnknownMuteAndLock);
                }

                // Check flags
                confMuteOnJoinFlags = Conf.muteOnJoinFlags;
                // Keeps the room's plain mute bit for this category first, and tries the
                // mute-and-lock bit only when the plain bit is absent. Example: for an internal
                // member in a room that has only InternalMuteAndLock set, Item1 masks to None and
                // Item2 yields InternalMuteAndLock.
                muteOnJoinFlags = confMuteOnJoinFlags.Value & muteOnJoinMasks.Item1;
                if (muteOnJoinFlags <= ConferenceMuteOnJoinFlags.None)
                    muteOnJoinFlags = confMuteOnJoinFlags.Value & muteOnJoinMasks.Item2;

                // Check if default
                if (muteOnJoinFlags < ConferenceMuteOnJoinFlags.None)
                    muteOnJoinFlags = ConferenceMuteOnJoinFlags.None;
            }

            // Records the client kind only when nothing mutes the member. PHONEAPP takes
            // precedence over WEBAPP, and anything else becomes OTHER.
            if (muteOnJoinFlags == ConferenceMuteOnJoinFlags.None)
            {
                if ((member.extendedFlags & ConfMemberExtendedFlags.PHONEAPP) != 0)
                    confMemberExFlags = ConfMemberExtendedFlags.PHONEAPP;
                else if ((member.extendedFlags & ConfMemberExtendedFlags.WEBAPP) != 0)
                    confMemberExFlags = ConfMemberExtendedFlags.WEBAPP;
                else
                    confMemberExFlags = ConfMemberExtendedFlags.OTHER;
            }

            // In case the moderator not exists yet disable unmute, so that before the moderator join muting is on for all
            if (a_conferenceStarted == false && isModerator)
                muteOnJoinFlags = ConferenceMuteOnJoinFlags.None;

            // Add mute flag if muted on join or joined via app
            if ((muteOnJoinFlags > ConferenceMuteOnJoinFlags.None) || (confMemberExFlags.HasValue && confMemberExFlags.Value > ConfMemberExtendedFlags.OTHER))
                profileParameter.Add("mute");

            // ADHOC rooms join the "defaultAdHoc" profile, and all other rooms join "default".
            string profileName = (Conf.flags & ConferenceFlags.ADHOC) != 0 ? "defaultAdHoc" : "default";
            string result = profileParameter.Count == 0
                                ? $"{Conf.name}@{profileName}"
                                : $"{Conf.name}@{profileName}++flags{{{String.Join("|", profileParameter)}}}";
            // Logs at DEBUG level, with the same result string that is returned.
            CALBEREL_Log.WriteLine(a_logFileInfo ?? CALBEREL_Log.FileInfo(),
                LogLevel.DEBUG, "Put into Conference as {0} (mute={1}/{3}): {2}",
                    isModerator ? "Moderator" : "Member", muteOnJoinFlags, result,
                    confMemberExFlags);

            // For a client flag above OTHER, the third value is Unmuted even though "mute" was
            // added to the profile flags. Otherwise it is the computed mute-on-join flags.
            return (result, isModerator, confMemberExFlags.HasValue && confMemberExFlags.Value > ConfMemberExtendedFlags.OTHER ? ConferenceMuteOnJoinFlags.Unmuted : muteOnJoinFlags);
        }

        /// <summary>
        /// Stores the enum's name in the channel variable "calberel_muteOnJoin". A null session
        /// does nothing, and an exception from SetVariable is logged and not rethrown.
        /// </summary>
        protected void SetMuteOnJoinState(ManagedSession a_fsSession, ConferenceMuteOnJoinFlags a_muteOnJoin)
        {
            if (a_fsSession == null)
                return;

            try
            {
                a_fsSession.SetVariable("calberel_muteOnJoin", $"{a_muteOnJoin}");
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }
        }

        #region ExecData

        /// <summary>
        /// Reads a row into a tuple without touching Conf. It returns null for a null row, for a
        /// cr_id that is not a GUID, and for any exception, such as a missing column or a DBNull
        /// cast to string. Unlike VerifyDbResult, autoAuthEnabled defaults to false here.
        /// </summary>
        public static (Guid cr_id, bool autoAuthEnabled, int autoAuthWithAnnouncedDialInCall, Guid? memberID, bool? memberIsInternal)? ParseDbResult(DataRow a_dataRow, bool a_roomOnly = false)
        {
            try
            {
                if (a_dataRow == null)
                    return null;

                // The string cast throws on DBNull, and the outer catch then turns that into a
                // null result.
                if (!Guid.TryParse((string)a_dataRow["cr_id"], out var cr_id))
                    return null;

                Guid? memberID = null;
                bool? memberIsInternal = null;
                bool autoAuthEnabled = false;
                int autoAuthWithAnnouncedDialInCall = 0;

                // A DBNull roomExtended also throws on the cast, so the whole result becomes null
                // rather than just the auto-auth defaults.
                var extendedStr = (string)a_dataRow["roomExtended"];
                if (!string.IsNullOrEmpty(extendedStr) && CALBEREL_Helper.TryGetDictionaryFromString(extendedStr, out var extended))
                {
                    // Only the exact text "true" enables auto-auth. A non-integer
                    // announced-dial-in value leaves 0, because int.TryParse writes 0 on failure.
                    autoAuthEnabled = extended.TryGetValue("autoAuthEnabled", out var valAutoAuthEnabled) && valAutoAuthEnabled == "true";
                    if (extended.TryGetValue("autoAuthWithAnnouncedDialInCall", out var valAutoAuthWithAnnouncedDialInCall))
                        int.TryParse(valAutoAuthWithAnnouncedDialInCall, out autoAuthWithAnnouncedDialInCall);
                }

                // Member errors are swallowed so the room values are still returned. If ReadBool
                // throws after memberID was set, memberID keeps its value and memberIsInternal
                // stays null.
                if (!a_roomOnly)
                {
                    try
                    {
                        // When the xmpp text parses, the first element of the returned tuple
                        // becomes memberID. The second element is ignored.
                        if (CALBEREL_DbHelper.TryParseXPhoneUserConstXmpp((string)a_dataRow["xmpp"]) is (var xmppID, _))
                        {
                            memberID = xmppID;
                            memberIsInternal = CALBEREL_DbHelper.ReadBool(a_dataRow["isInternal"]);
                        }
                    }
                    catch
                    {
                    }
                }

                return (cr_id, autoAuthEnabled, autoAuthWithAnnouncedDialInCall, memberID, memberIsInternal);
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return null;
        }

        /// <summary>
        /// Copies a row into Conf and members[0] and decides whether the row is accepted. It
        /// returns false for a null row and, after logging, for any exception in the room part.
        /// With a_roomOnly the row is accepted once the room data is loaded; otherwise acceptance
        /// depends on the member's toHeader.
        /// </summary>
        protected bool VerifyDbResult(DataRow a_dataRow, bool a_roomOnly = false)
        {
            bool retval = false;
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, "Start VerifyDbResult");

            if (a_dataRow == null)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The \"a_dataRow\" may not be null!");
                return retval;
            }

            try
            {
                // cr_id becomes the conference name used by FormatAddMemberData and by the API
                // commands.
                Conf.name = (string)a_dataRow["cr_id"];
                Conf.language = FsXmlLibConference.StringToLanguage((string)a_dataRow["language"]);
                var extendedStr = (string)a_dataRow["roomExtended"];
                if (!string.IsNullOrEmpty(extendedStr) && CALBEREL_Helper.TryGetDictionaryFromString(extendedStr, out var ext))
                    RoomExtended = ext;

                // Defaults to true. Only an autoAuthEnabled value in RoomExtended that differs
                // from "true" switches it off.
                AutoAuthEnabled = true;

                if (RoomExtended != null)
                {
                    if (RoomExtended.TryGetValue("autoAuthEnabled", out var valAutoAuthEnabled))
                        AutoAuthEnabled = valAutoAuthEnabled == "true";
                    if (RoomExtended.TryGetValue("autoAuthWithAnnouncedDialInCall", out var valAutoAuthWithAnnouncedDialInCall) && int.TryParse(valAutoAuthWithAnnouncedDialInCall, out var tmpAutoAuthWithAnnouncedDialInCall))
                        AutoAuthWithAnnouncedDialInCall = tmpAutoAuthWithAnnouncedDialInCall;
                }
                // SQLite integers arrive as long. A DBNull value, another type, or a missing
                // column (the indexer throws) gives null, which makes FormatAddMemberData skip
                // mute-on-join entirely.
                try
                {
                    var muteOnJoinFlags = a_dataRow["muteOnJoinFlags"];
                    if (muteOnJoinFlags is long)
                        Conf.muteOnJoinFlags = (ConferenceMuteOnJoinFlags)(long)muteOnJoinFlags;
                    else
                        Conf.muteOnJoinFlags = null;
                }
                catch
                {
                    Conf.muteOnJoinFlags = null;
                }
                // Same handling as above. The default value means no flags, so the room is neither
                // ADHOC nor LOCKED.
                try
                {
                    var flags = a_dataRow["flags"];
                    if (flags is long)
                        Conf.flags = (ConferenceFlags)(long)flags;
                    else
                        Conf.flags = default;
                }
                catch
                {
                    Conf.flags = default;
                }


                // Each member column is read in its own try, so a missing or null column falls
                // back to a default instead of failing the row: type becomes member, id becomes
                // "", isInternal becomes false, dialinId becomes "", and exFlags becomes OTHER.
                if (!a_roomOnly)
                {
                    try { Conf.members[0].type = FsXmlLibConference.StringToRole((string)a_dataRow["type"]); }
                    catch { Conf.members[0].type = Role.member; }
                    try { Conf.members[0].name = (string)a_dataRow["id"]; }
                    catch { Conf.members[0].name = ""; }
                    try
                    {
                        Conf.members[0].isInternalUser = CALBEREL_DbHelper.ReadBool(a_dataRow["isInternal"]);
                    }
                    catch
                    {
                        Conf.members[0].isInternalUser = false;
                    }
                    try { Conf.members[0].dialinId = (string)a_dataRow["dialinId"]; }
                    catch { Conf.members[0].dialinId = ""; }
                    try { Conf.members[0].extendedFlags = CALBEREL_DbHelper.ReadExFlags(a_dataRow["exFlags"]); }
                    catch { Conf.members[0].extendedFlags = ConfMemberExtendedFlags.OTHER; }

                    //To header must be a guid
                    if (Guid.TryParse(Conf.members[0].toHeader, out var _))
                    {
                        retval = true;
                    }
                    // Or to be backwards compatible teamID ||  guid
                    else if (!string.IsNullOrEmpty(Conf.members[0].toHeader))
                    {

                        // A DBNull to_header throws here, and the outer catch logs it and returns
                        // false.
                        var tempToHeader = (string)a_dataRow["to_header"];
                        if (!string.IsNullOrEmpty(tempToHeader))
                        {
                            var toHeaders = tempToHeader.Split(ToHeaderSeperator, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string tH in toHeaders)
                            {
                                string[] fields = tH.Split('|');
                                if (fields.Length > 0)
                                {
                                    // Old format used the team id as to_header
                                    if (fields[0] == Conf.members[0].toHeader)
                                    {
                                        retval = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // Logged at WARNING level whatever the outcome, with retval as argument 7.
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Result:[{7}]; To:[{0}]; From:[{1}]; MemberType:[{2}/{6}]; ConfGuid:[{3}]; Language:[{4}]; MuteOnJoin:[{5}]; ExFlags:[{8}]",
                        Conf.members[0].toHeader, Conf.members[0].fromHeaders?.FirstOrDefault(), Conf.members[0].type, Conf.name,
                        Conf.language, Conf.muteOnJoinFlags, Conf.members[0].isInternalUser, retval,
                        Conf.members[0].extendedFlags);
                }
                else
                {
                    // Room-only rows are accepted without any header check.
                    retval = true;
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Result:[true]; ConfGuid:[{0}]; Language:[{1}]; MuteOnJoin:[{2}]",
                        Conf.name, Conf.language, Conf.muteOnJoinFlags);
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
                return retval;
            }

            return retval;
        }
        /// <summary>
        /// Finds member rows whose from-header entry equals the caller's first from header, joined
        /// with their non-hidden room. All rows are returned; more than one row only logs a
        /// warning. It returns false for an empty header, a closed database, a failed query, no
        /// rows or an exception.
        /// </summary>
        protected bool GetDataFromDbByFromHeader(out System.Data.DataRowCollection a_dataRowCol)
        {
            bool retval = false;
            a_dataRowCol = null;

            try
            {
                // A null fromHeaders array throws here, and the catch below turns that into false.
                if (string.IsNullOrEmpty(Conf.members[0].fromHeaders[0]))
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "\"Conf.members[0].fromHeaders[0]\" is null or empty!");
                    return retval;
                }

                // confMember links to confMemberFromHeader through cm_id and to confRoom through
                // cr_id. The header value is escaped with SqlEscape before it is placed inside the
                // quotes.
                string query = string.Format(@"SELECT DISTINCT {0}.id as id, {0}.type as type, {0}.to_header as to_header, {0}.cr_id as cr_id, {2}.language as language, {2}.extended as roomExtended, {2}.moderatorPin as moderatorPin, {2}.memberPin as memberPin, {0}.isInternal as isInternal, {0}.dialinId as dialinId, {2}.muteOnJoinFlags as muteOnJoinFlags, {0}.exFlags as exFlags, {2}.flags as flags, {0}.xmpp as xmpp
                                        FROM {0}, {1}, {2} 
                                        WHERE {0}.id = {1}.cm_id AND {1}.from_header = '{3}' AND {0}.cr_id = {2}.id AND {2}.isHidden = '0';", "confMember"
                                                                            , "confMemberFromHeader"
                                                                            , "confRoom"
                                                                            , SqlEscape(Conf.members[0].fromHeaders[0]));

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, query);

                // The DbAccess is disposed when the using block ends, including on the early
                // return.
                using (DbAccess dbAccess = CALBERELDb.AccessDatabase())
                {
                    // A closed database or a failed query leaves retval false without a log entry.
                    if (dbAccess.IsOpen && dbAccess.ExecuteWithResult(query, out var dataTable))
                    {
                        if (dataTable.Rows.Count > 1)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "{0} The DB query get more like one members!", Conf.members[0].fromHeaders[0]);
                        }
                        if (dataTable.Rows.Count == 0)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "{0} The DB query returns no member!", Conf.members[0].fromHeaders[0]);
                            return retval;
                        }

                        a_dataRowCol = dataTable.Rows;
                        retval = true;
                    }
                }
            }
            catch (Exception ex)
            {
                retval = false;
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return retval;
        }

        /// <summary>
        /// Without a_xmpp, only the room row is selected, and it has no member columns, so it suits
        /// VerifyDbResult with a_roomOnly. With a_xmpp, member rows of that room whose xmpp column
        /// starts with the value are selected (a LIKE prefix match). Any failure returns false with
        /// a_dataRowCol null.
        /// </summary>
        protected bool GetDataFromDbByConferenceID(Guid a_conferenceID, string a_xmpp, out System.Data.DataRowCollection a_dataRowCol)
        {
            a_dataRowCol = null;

            try
            {
                string query;
                // The GUID is formatted by string.Format into its standard text form inside the
                // quotes.
                if (string.IsNullOrEmpty(a_xmpp))
                {
                    query = string.Format(@"SELECT DISTINCT {0}.id as cr_id, {0}.language as language, {0}.extended as roomExtended, {0}.moderatorPin as moderatorPin, {0}.memberPin as memberPin, {0}.muteOnJoinFlags as muteOnJoinFlags, {0}.flags as flags
                                        FROM {0}
                                        WHERE {0}.id = '{1}' AND {0}.isHidden = '0';", "confRoom"
                                                                                , a_conferenceID);
                }
                else
                {

                    query = string.Format(@"SELECT DISTINCT {0}.id as id, {0}.type as type, {0}.to_header as to_header, {0}.cr_id as cr_id, {1}.language as language, {1}.extended as roomExtended, {1}.moderatorPin as moderatorPin, {1}.memberPin as memberPin, {0}.isInternal as isInternal, {0}.dialinId as dialinId, {1}.muteOnJoinFlags as muteOnJoinFlags, {0}.exFlags as exFlags, {1}.flags as flags
                                        FROM {0}, {1}
                                        WHERE {0}.cr_id = {1}.id AND {1}.id = '{3}' AND {1}.isHidden = '0' AND {0}.xmpp LIKE '{2}%';", "confMember"
                                                            , "confRoom"
                                                            , SqlEscape(a_xmpp)
                                                            , a_conferenceID);
                }
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, query);

                using (DbAccess dbAccess = CALBERELDb.AccessDatabase())
                {
                    if (dbAccess.IsOpen && dbAccess.ExecuteWithResult(query, out var dataTable))
                    {
                        // More than one row only warns, and all rows are returned to the caller.
                        if (dataTable.Rows.Count > 1)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "{0} The DB query get more like one members!", Conf.members[0].fromHeaders[0]);
                        }
                        if (dataTable.Rows.Count == 0)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "{0} The DB query returns no member!", Conf.members[0].fromHeaders[0]);
                            return false;
                        }

                        a_dataRowCol = dataTable.Rows;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return false;
        }

        /// <summary>
        /// Returns true when at least one room that is not hidden exists. A closed database, a
        /// failed query or an exception gives false.
        /// </summary>
        protected bool IsConferenceAvailable()
        {
            string query = string.Format(@"SELECT * FROM {0} WHERE isHidden = '0';", "confRoom");

            try
            {
                using (DbAccess dbAccess = CALBERELDb.AccessDatabase())
                {
                    if (dbAccess.IsOpen && dbAccess.ExecuteWithResult(query, out DataTable dataTable)
                        && dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return false;
        }

        /// <summary>
        /// Searches the raw xml_list reply for the text
        /// "&lt;is_moderator&gt;true&lt;/is_moderator&gt;" instead of parsing it. A match at
        /// position 0 is not counted. The name defaults to Conf.name, and a missing API or name
        /// gives false.
        /// </summary>
        protected bool IsModeratorInside(Api a_fsApi, string a_conferenceName = null)
        {
            string confName = a_conferenceName ?? Conf.name;
            if (a_fsApi == null || string.IsNullOrEmpty(confName))
                return false;

            try
            {
                string response = a_fsApi.ExecuteString($"conference {confName} xml_list");
                var result = !string.IsNullOrWhiteSpace(response) && response.IndexOf("<is_moderator>true</is_moderator>", StringComparison.InvariantCulture) > 0;

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "IsModeratorInside[{0}] -> {1}", confName, result);
                return result;
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return false;
        }

        /// <summary>
        /// Returns null when the API or name is missing or an exception occurs, and otherwise true
        /// or false. A cache entry younger than ten minutes answers true without a query. Example:
        /// an entry 9 minutes old is used, while an entry 11 minutes old is removed and FreeSWITCH
        /// is queried.
        /// </summary>
        protected bool? IsConferenceStarted(Api a_fsApi, string a_conferenceName = null)
        {
            string confName = a_conferenceName ?? Conf.name;
            if (a_fsApi == null || string.IsNullOrEmpty(confName))
                return null;

            try
            {
                // Caching
                bool cacheUsed = false;
                bool result = false;
                if (ConferenceStartedCache.TryGetValue(confName, out var cachedTime))
                {
                    if (cachedTime + ConferenceStartedCacheTimeout > DateTime.UtcNow)
                    {
                        result = true;
                        cacheUsed = true;
                    }
                    else
                    {
                        ConferenceStartedCache.TryRemove(confName, out _);
                    }
                }

                if (cacheUsed == false)
                {
                    // Counts as started when the reply is not blank, does not begin with "-ERR",
                    // and contains the conference name in double quotes.
                    string response = a_fsApi.ExecuteString($"conference {confName} xml_list");
                    result = !string.IsNullOrWhiteSpace(response)
                                && !response.StartsWith("-ERR")
                                && response.Contains("\"" + confName + "\"");
                }
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "IsConferenceStarted[{0}] -> {1}, cache={2}", confName, result, cacheUsed);
                if (result)
                {
                    // The timestamp is refreshed even on a cache hit, so a conference checked at
                    // least once every ten minutes keeps answering from the cache. A false result
                    // adds no entry.
                    ConferenceStartedCache[confName] = DateTime.UtcNow;
                }
                return result;
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return null;
        }

        /// <summary>
        /// Parses the xml_list reply with the throwing parser, so a blank reply, an "-ERR" reply or
        /// invalid XML is logged and gives false. The member counts as muted only when its
        /// can_speak is "false". memberUuid is only filled in when the member is muted.
        /// </summary>
        protected bool IsMemberMuted(Api a_fsApi, string a_conferenceName, string memberId, out string memberUuid)
        {
            memberUuid = null;
            if (a_fsApi == null || string.IsNullOrEmpty(a_conferenceName) || string.IsNullOrEmpty(memberId))
                return false;

            try
            {
                string response = a_fsApi.ExecuteString($"conference {a_conferenceName} xml_list");
                var xml = ConferenceListXmlParseThrow(response);

                var result = ConferenceList_IsMemberMuted(xml, memberId);
                if (result)
                    memberUuid = ConferenceList_MemberUuid(xml, memberId);

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "IsMemberMuted[{0}/{1}] -> {2}/{3}", a_conferenceName, memberId, result, memberUuid);
                return result;
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return false;
        }

        /// <summary>
        /// A LOCKED flag loaded from the database answers true without asking FreeSWITCH. Otherwise
        /// a reply to "get is_locked" that contains the text "locked" counts as locked. A null
        /// reply or an exception gives false.
        /// </summary>
        protected bool IsLocked(Api a_fsApi, string a_conferenceName = null)
        {
            if ((Conf.flags & ConferenceFlags.LOCKED) != 0)
                return true;

            string confName = a_conferenceName ?? Conf.name;
            if (a_fsApi == null || string.IsNullOrEmpty(confName))
                return false;

            try
            {
                string response = a_fsApi.ExecuteString($"conference {confName} get is_locked");
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "IsLocked[{0}] -> result [{1}]", confName, response?.Trim());

                if (response != null)
                    return response.Contains("locked");
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return false;
        }

        /// <summary>
        /// Returns true only when exactly one row matches. Zero rows, several rows, a closed
        /// database or an exception give false with a_dataRow null. The log call reads
        /// fromHeaders[0], so a null array also ends in the catch and gives false.
        /// </summary>
        protected bool GetConfRoomDataByPin(string a_digits, out DataRow a_dataRow, EnumGetByPinOptions a_pinOption, string a_dialInId = "")
        {
            a_dataRow = null;
            DataTable dataTable;
            bool retVal = false;
            try
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "{0} - Get member for PIN", Conf.members[0].fromHeaders[0]);

                string query = "";
                switch (a_pinOption)
                {
                    case EnumGetByPinOptions.PIN_AND_DIALINID:
                        // SQLite's || concatenates the two columns. Example: memberPin "1234" and
                        // dialinId "56" match the digits "123456". The IFNULL test excludes empty
                        // dial-in ids, so the PIN alone cannot match.
                        query = string.Format(@"SELECT DISTINCT {0}.id as id, {0}.type as type, {0}.to_header as to_header, {0}.cr_id as cr_id, {1}.language as language, {1}.extended as roomExtended, {0}.isInternal as isInternal, {0}.dialinId as dialinId, {1}.muteOnJoinFlags as muteOnJoinFlags, {0}.exFlags as exFlags, {1}.flags as flags
                                                    FROM {0}, {1}
                                                    WHERE IFNULL({0}.dialinId, '') <> '' AND ({1}.memberPin || {0}.dialinId) = '{2}' AND {0}.cr_id = {1}.id AND {1}.isHidden = '0';", "confMember"
                                                                        , "confRoom"
                                                                        , SqlEscape(a_digits));
                        break;
                    case EnumGetByPinOptions.PIN:
                        // The digits may be either PIN. moderatorPin is selected along with the
                        // room columns, and no member columns come back.
                        query = string.Format(@"SELECT DISTINCT {0}.id as cr_id, {0}.language as language, {0}.extended as roomExtended, {0}.moderatorPin, {0}.muteOnJoinFlags as muteOnJoinFlags, {0}.flags as flags    
                                                    FROM {0}
                                                    WHERE ({0}.moderatorPin = '{1}' OR {0}.memberPin = '{1}') AND {0}.isHidden = '0';", "confRoom"
                                                                        , SqlEscape(a_digits));
                        break;
                    case EnumGetByPinOptions.DIALINID:
                        // The DIALINID search needs a_dialInId. a_digits is
                        // compared with the room's member PIN.
                        if (string.IsNullOrEmpty(a_dialInId))
                            return retVal;

                        query = string.Format(@"SELECT DISTINCT {0}.id as id, {0}.type as type, {0}.to_header as to_header, {0}.cr_id as cr_id, {1}.language as language, {1}.extended as roomExtended, {0}.isInternal as isInternal, {0}.dialinId as dialinId, {1}.muteOnJoinFlags as muteOnJoinFlags, {0}.exFlags as exFlags, {1}.flags as flags  
                                                    FROM {0}, {1}
                                                    WHERE IFNULL({0}.dialinId, '') <> '' AND {0}.dialinId = '{2}' AND {1}.memberPin = '{3}' AND {0}.cr_id = {1}.id AND {1}.isHidden = '0';", "confMember"
                                                                        , "confRoom"
                                                                        , SqlEscape(a_dialInId)
                                                                        , SqlEscape(a_digits));
                        break;
                }

                using (DbAccess dbAccess = CALBERELDb.AccessDatabase())
                {
                    if (dbAccess.IsOpen)
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "Query conference room by {0}", a_pinOption);

                        if (!dbAccess.ExecuteWithResult(query, out dataTable) || dataTable.Rows.Count <= 0)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, "{0} - No Member found!", Conf.members[0].fromHeaders[0]);
                            return retVal;
                        }

                        // Unlike the GetDataFromDb methods, an ambiguous match is rejected here
                        // instead of being passed on.
                        if (dataTable.Rows.Count > 1)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "{0}The DB get more like one members!", Conf.members[0].fromHeaders[0]);
                            return retVal;
                        }

                        a_dataRow = dataTable.Rows[0];
                        retVal = true;
                    }
                }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return retVal;
        }

        /// <summary>
        /// Marks Conf as partialSuccess, stores the caller's uuid in members[0], wraps Conf in a
        /// dbApiCmd and sends it as the XML body of a CONFERENCE event with the header
        /// Action=guid_uuid_map. An empty member name only warns. These fields stay changed even
        /// when a later step returns false.
        /// </summary>
        protected bool FireGuidUuidMapEvent(string a_callerUuid)
        {
            if (string.IsNullOrEmpty(a_callerUuid))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "\"a_callerUuid\" is empty!");
                return false;
            }

            if (string.IsNullOrEmpty(Conf.members[0].name))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Member is unknown!");
            }

            Conf.result = Result.partialSuccess;
            Conf.members[0].uuid = a_callerUuid;

            dbApiCmd dbApiCmd = new dbApiCmd();
            dbApiCmd.Items = [Conf];

            try
            {
                string serializationMessage = null;
                // serializationMessage collects serialization messages. They are logged as errors, but only a
                // null result stops the event.
                string xml = FsXmlLibHelper.ObjectToXmlString(dbApiCmd, ref serializationMessage);
                if (!string.IsNullOrEmpty(serializationMessage))
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, serializationMessage);

                if (xml == null)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERROR, "Serialization of the {0} returns \"null\"!", Conf.ToString());
                    return false;
                }

                // This instance's ToString() result is passed as the event's second argument.
                CALBEREL_Event eventData = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.CONFERENCE, ToString());
                eventData.AddHeader("Action", "guid_uuid_map");

                eventData.AddBody(xml);

                // FireAndFree fires the event and releases it, so eventData is not used
                // afterwards.
                eventData.FireAndFree();
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// A non-empty language argument replaces Conf.language first. The sound path is then built
        /// as sounds_dir/&lt;LanguageToPath result&gt;/callie and set as sound_prefix. Example:
        /// sounds_dir "/snd" with the path "de" gives "/snd/de/callie".
        /// </summary>
        protected void SetConferenceLanguage(ManagedSession a_session, string language = null)
        {
            if (!string.IsNullOrEmpty(language))
            {
                Conf.language = FsXmlLibConference.StringToLanguage(language);
            }

            string lang_path = string.Format(@"{0}/{1}/callie", a_session.GetVariable("sounds_dir"), CALBEREL_Helper.LanguageToPath(Conf.language));

            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Set language sound path:[{0}] for the conference room:[{1}]", lang_path, Conf.name);
            a_session.SetVariable("sound_prefix", lang_path);
        }

        /// <summary>
        /// Logs the file name at WARNING level and plays it on the context's session.
        /// </summary>
        protected void StreamSound(FreeSWITCH.AppContext a_context, string a_soundFile)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, "Play:[{0}]", a_soundFile);
            a_context.Session.StreamFile(a_soundFile);
        }
        #endregion

        #region XML Parser
        /// <summary>
        /// Throwing form used by IsMemberMuted, so every parse failure arrives there as an
        /// exception.
        /// </summary>
        public static XDocument ConferenceListXmlParseThrow(string xml) => ConferenceListXmlParse(xml, true);

        /// <summary>
        /// A blank input gives ArgumentNullException or null. A reply beginning with "-ERR" gives
        /// ApplicationException carrying the reply text, or null. An XML parse error is rethrown or
        /// gives null, depending on throwException.
        /// </summary>
        public static XDocument ConferenceListXmlParse(string xml, bool throwException = false)
        {
            if (String.IsNullOrWhiteSpace(xml))
            {
                if (throwException) throw new ArgumentNullException(nameof(xml));
                return null;
            }

            if (xml.StartsWith("-ERR"))
            {
                if (throwException) throw new ApplicationException(xml);
                return null;
            }

            try
            {
                return XDocument.Parse(xml);
            }
            catch
            {
                if (throwException) throw;
            }

            return null;
        }

        /// <summary>
        /// True when any is_moderator element anywhere in the document holds "true".
        /// </summary>
        public static bool ConferenceList_AnyModerator(XDocument xml)
        {
            if (xml == null)
                return false;
            return xml.Descendants("is_moderator").Any(x => x.Value == "true");
        }

        /// <summary>
        /// Uses the first member element whose id child equals memberId. An unknown member or a
        /// blank memberId gives false.
        /// </summary>
        public static bool ConferenceList_IsModerator(XDocument xml, string memberId)
        {
            if (xml == null || String.IsNullOrWhiteSpace(memberId))
                return false;

            var member = xml.Descendants("member").FirstOrDefault(e => e.Element("id")?.Value == memberId);

            var isModerator = member?.Descendants("is_moderator")?.FirstOrDefault()?.Value;
            return isModerator == "true";
        }

        /// <summary>
        /// Only an explicit can_speak value of "false" counts as muted. A missing member or a
        /// missing can_speak element gives false.
        /// </summary>
        public static bool ConferenceList_IsMemberMuted(XDocument xml, string memberId)
        {
            if (xml == null)
                return false;

            var member = xml.Descendants("member").FirstOrDefault(e => e.Element("id")?.Value == memberId);
            var canSpeak = member?.Descendants("can_speak")?.FirstOrDefault()?.Value;
            return canSpeak == "false";
        }
        /// <summary>
        /// Returns the uuid child of the first member with a matching id, or null when either is
        /// missing.
        /// </summary>
        public static string ConferenceList_MemberUuid(XDocument xml, string memberId)
        {
            if (xml == null)
                return null;

            return xml.Descendants("member").FirstOrDefault(e => e.Element("id")?.Value == memberId)?.Element("uuid")?.Value;
        }

        #endregion
    }
}
