/*
 * Keeps an in-process record of announced dial-in calls for each conference room, and uses it to
 * pick which conference database row an incoming FreeSWITCH call belongs to.
 * HandleConferenceAction takes set and delete commands. A set with a single member carrying an
 * AnnounceDialInCall parameter stores that member's dial-in type and a UTC timestamp under the
 * room name. A delete with no members drops the whole room. FindConferenceByAnnouncedDialInCall
 * later parses the candidate rows, checks each one against the shared Rooms map, and answers only
 * when exactly one row qualifies, flagging the matched announcement as used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using FreeSWITCH;
using FreeSWITCH.Native;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;
using AppContext = FreeSWITCH.AppContext;

// ReSharper disable once CheckNamespace

namespace FsCALBEREL_Modules.DB;

static class CALBEREL_MemoryDb
{
    #region Fields, Properties

    /// <summary>
    /// Keys are conference names from set commands, but lookups use Guid.ToString(), so a room is
    /// found only when its stored name equals the GUID's default lowercase hyphenated form.
    /// </summary>
    static readonly ConcurrentDictionary<string, RoomData> Rooms = new();

    /// <summary>
    /// An announcement stored at or before the channel creation time minus this span fails the
    /// freshness check.
    /// </summary>
    public static TimeSpan AnnouncedDialInTimeout { get; set; } = TimeSpan.FromSeconds(10);

    #endregion Fields, Properties

    #region Methods

    public static bool HandleConferenceAction(dbApiCmd? cmd)
    {
        if (cmd == null)
            return false;

        // Only the presence of a parameter named MemoryDb counts, not its value; it becomes the
        // fallback result of every rejected or unhandled command.
        bool isMemoryDb = cmd.param?.FirstOrDefault(p => p.name == "MemoryDb") != null;

        Conference? conference = cmd.Items?.FirstOrDefault() as Conference;

        return cmd.action switch
        {
            Action.set => HandleAdd(conference, isMemoryDb),
            Action.delete => HandleDel(conference, isMemoryDb),
            _          => isMemoryDb
        };
    }

    /// <summary>
    /// Every rejected shape returns result. Once all checks pass, true is returned even when the
    /// member is not stored because it is not an internal XPhone user with an id.
    /// </summary>
    static bool HandleAdd(Conference? conference, bool result)
    {
        if (conference == null)
            return result;

        if (conference.members == null)
            return result;

        if (conference.members.Length != 1)
            return result;

        if (conference.members[0] == null)
            return result;

        if (string.IsNullOrWhiteSpace(conference.name))
            return result;

        ConferenceMember member = conference.members[0];

        if (!member.dialInType.HasValue)
            return result;

        if (member.param == null)
            return result;

        if (member.param.Length != 1)
            return result;

        if (member.param[0] == null)
            return result;

        if (member.param[0].name != "AnnounceDialInCall")
            return result;

        if (member is { isInternalUser: true, idIsXPhoneUser: true } && !string.IsNullOrWhiteSpace(member.id))
        {
            MemberData data = new(member.id, member.dialInType.Value);
            // Both branches replace any earlier entry for the same member, which resets its
            // timestamp and IsUsed, so re-announcing makes the member claimable again.
            RoomData add = Rooms.AddOrUpdate(conference.name,
                                             k =>
                                             {
                                                 RoomData r = new(k);
                                                 r.Members.AddOrUpdate(member.id, data, (_, _) => data);
                                                 return r;
                                             },
                                             (k, v) =>
                                             {
                                                 v.Members.AddOrUpdate(member.id, data, (_, _) => data);
                                                 return v;
                                             });
            FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine($"Added: {add}, {data}");
        }

        return true;
    }

    static bool HandleDel(Conference? conference, bool result)
    {
        // Passes only when conference is non-null and its members are null or empty; a delete that
        // lists members leaves the room in place.
        if (conference is not { members: null or [] })
            return result;

        if (string.IsNullOrEmpty(conference.name))
            return result;

        // Drops all announcements of the room at once; a room that is not stored is simply
        // ignored.
        Rooms.TryRemove(conference.name, out _);
        return result;
    }

    /// <summary>
    /// Searches the given conference data rows for the one matching a recently announced dial-in call.
    /// </summary>
    /// <returns>The index of the matching data row, or -1 if there is none or more than one.</returns>
    public static int FindConferenceByAnnouncedDialInCall(DataRowCollection dataRowCollection, AppContext context, DateTime? channelCreatedTimeUtc = null)
    {
        if (dataRowCollection == null || dataRowCollection.Count == 0)
            return -1;

        if (context == null)
            return -1;

        try
        {
            // As read here, Item1 is the room GUID, Item3 the mode, Item4 the user GUID and Item5
            // the internal-user flag; Item2 is not read.
            List<(Guid, bool, int, Guid?, bool?)?> parsed = [];

            foreach (DataRow dataRow in dataRowCollection)
                parsed.Add(CALBEREL_ConferenceBase.ParseDbResult(dataRow));

            // n must advance on every path so that ret is the index of the row that matched.
            int n = 0;
            int ret = -1;
            MemberData? foundData = null;
            // Example: a channel created at 12:00:30 with the default 10 s gives 12:00:20, so an
            // announcement stored at 12:00:25 counts as fresh and one stored at 12:00:15 does not.
            DateTime milestone = (channelCreatedTimeUtc ?? DateTime.UtcNow).Subtract(AnnouncedDialInTimeout);

            foreach ((Guid, bool, int, Guid?, bool?)? p in parsed)
            {
                FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine(
                    $"Searching for room (dbGuid:{p?.Item1}, mode:{p?.Item3}, userGuid:{p?.Item4}, isInternalUser:{p?.Item5})");

                if (p == null || p.Value.Item3 <= 0 || p.Value.Item5 != true)
                {
                    // Unparsed rows and mode 0 rows count as matches outright. Other rows with a
                    // negative mode or without an internal user are skipped.
                    if (p == null || p.Value.Item3 == 0)
                    {
                        if (ret == -1)
                            ret = n;
                        else
                        {
                            FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine($"Found multiple matches within {dataRowCollection.Count} data items",
                                                                   LogLevel.Warning);
                            return -1; // Multiple matches
                        }
                    }
                    
                    n++;
                    continue;
                }

                // Rows whose room has no stored announcements are skipped before the single-row
                // fallback below can apply.
                if (!Rooms.TryGetValue(p.Value.Item1.ToString(), out RoomData? room))
                {
                    n++;
                    continue;
                }

                // Used announcements are ignored, so one announcement routes at most one call.
                if (room.Members.TryGetValue(p.Value.Item4.ToString()!, out MemberData? data) && !data.IsUsed)
                {
                    int acceptanceScore = 0;

                    if (data.Time > milestone)
                        acceptanceScore |= 1;

                    // && binds tighter than ||, so Softphone and AnyDevice need their channel
                    // variable to be "true", while ISDN and GSM qualify unconditionally.
                    if (data.DialInType == ConferenceDialInType.Softphone
                        && context.Session.GetVariable("calberel_is_Softphone_call") == "true"
                        || data.DialInType == ConferenceDialInType.AnyDevice
                        && context.Session.GetVariable("calberel_is_AnyDevice_call") == "true"
                        || data.DialInType == ConferenceDialInType.ISDNAccess
                        || data.DialInType == ConferenceDialInType.GSMAccess)
                        acceptanceScore |= 2;

                    FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine(
                        $"Found {room}, {data}, accepted={acceptanceScore == 3}({acceptanceScore})");

                    // Both bits are required. For example, a fresh Softphone announcement on a
                    // non-softphone channel scores 1 and is rejected.
                    if (acceptanceScore == 3)
                    {
                        foundData = data;

                        if (ret == -1)
                            ret = n;
                        else
                        {
                            FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine($"Found multiple matches within {dataRowCollection.Count} data items",
                                                                   LogLevel.Warning);
                            return -1; // Multiple matches
                        }
                    }
                }

                // A lone mode 1 row whose room exists is still chosen when its member is missing,
                // already used or scores below 3.
                if (ret == -1 && p.Value.Item3 == 1 && parsed.Count == 1)
                {
                    ret = n;
                    FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine("Using the only found data item");
                }

                n++;
            }

            if (ret == -1)
                FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine($"Found no matches within {dataRowCollection.Count} data items");

            // The announcement is consumed only after a full scan with a single match; an
            // ambiguous call returns earlier and leaves it claimable.
            if (foundData != null)
                foundData.IsUsed = true;

            return ret;
        }
        catch (Exception ex)
        {
            // Any exception, for example from parsing a row or reading a session variable, is
            // logged and turns into -1.
            FsCALBEREL_Modules.Helper.CALBEREL_Log.WriteLine(ex);
        }

        return -1;
    }

    #endregion Methods

    #region Sub classes

    /// <summary>
    /// One announced member. Time is fixed in UTC at construction, and IsUsed is set by the finder
    /// and cleared only when a new announcement replaces the entry.
    /// </summary>
    class MemberData
    {
        public MemberData(string userGuid, ConferenceDialInType dialInType)
        {
            if (string.IsNullOrWhiteSpace(userGuid))
                throw new ArgumentNullException(nameof(userGuid));

            UserGuid    = userGuid;
            DialInType  = dialInType;
            Time        = DateTime.UtcNow;
        }

        public string                   UserGuid   { get; }
        public ConferenceDialInType     DialInType { get; }
        public DateTime                 Time       { get; }
        public bool                     IsUsed     { get; set; }

        public override string ToString() =>
            $"MemberData({UserGuid}):{DialInType}, timer={(int)(DateTime.UtcNow - Time).TotalMilliseconds} ms";
    }

    class RoomData
    {
        /// <summary>
        /// Keyed by member id, so each user holds at most one pending announcement per room.
        /// </summary>
        public readonly ConcurrentDictionary<string, MemberData> Members = new();

        public RoomData(string dbGuid)
        {
            if (string.IsNullOrWhiteSpace(dbGuid))
                throw new ArgumentNullException(nameof(dbGuid));

            DbGuid = dbGuid;
        }

        public string DbGuid { get; }

        public override string ToString() => $"RoomData({DbGuid}):members={Members.Count}";
    }

    #endregion
}
