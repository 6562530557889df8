/*
 * Holds the module's database constants: database file names, table names, and the
 * column-definition text that follows a table name in a CREATE TABLE command. It also holds column
 * lists, index create and drop commands, and enums that name an action, the data area it touches
 * and the target table. The definitions form two cascade chains, conference room to member to
 * from-header rows and gateway to user to forward rows, so deleting a parent row removes its
 * dependants when the engine enforces foreign keys. Column order in each definition fixes the
 * positional layout of its table, which the matching column lists repeat.
 */
using System;
using System.Linq;

namespace FsCALBEREL_Modules.DB
{
    /// <summary>
    /// Holds only constants and nested enums, so every member is used through the class name and
    /// nothing needs to be created or initialised first.
    /// </summary>
    public static class CALBEREL_DbDefaults
    {

        // Database file names
        public const String CALBEREL_DB = "calberel.db";
        /// <summary>
        /// Its table names are listed in the CORE_TABLES region, but no definition strings exist
        /// here for them, unlike the tables of calberel.db.
        /// </summary>
        public const String CORE_DB = "core.db";
        /// <summary>
        /// Its three table names follow in the CALLCENTER_TABLES region, again with no definition
        /// strings.
        /// </summary>
        public const String CALLCENTER_DB = "callcenter.db";
    #region CALLCENTER_TABLES
        public const String CallcenterTableAgents = "agents";
        public const String CallcenterTableMembers = "members";
        public const String CallcenterTableTiers = "tiers";
        #endregion

        #region CONFERENCE_TABLES
        /// <summary>
        /// Conference room table name
        /// Table columns are (defined by the order):
        /// id, timeStamp, isHidden, startTime, stopTime, cnoServiceId, moderatorPin, memberPin, subject, groupName, language, InCallPattern, OutCallPattern, flags, muteOnJoinFlags, extended
        /// </summary>
        public const String ConfRoomTable = "confRoom";

        /// <summary>
        /// Definition part of the SQL command to create a new conference room table 
        /// </summary>
        public const String ConfRoomTableDefinition = "('id' VARCHAR(40) PRIMARY KEY, "
                                            + "'timeStamp' INTEGER NOT NULL, "
                                            + "'isHidden' INTEGER NOT NULL, "
                                            + "'startTime' INTEGER NOT NULL, "
                                            + "'stopTime' INTEGER NOT NULL, "
                                            + "'cnoServiceId' VARCHAR(40) NOT NULL, "
                                            + "'moderatorPin' TEXT NOT NULL, "
                                            + "'memberPin' TEXT NOT NULL, "
                                            + "'subject' TEXT, "
                                            + "'groupName' TEXT, "
                                            + "'language' VARCHAR(6), "
                                            + "'InCallPattern' VARCHAR(40), "
                                            + "'OutCallPattern' VARCHAR(40), "
                                            + "'flags' INTEGER, "
                                            + "'muteOnJoinFlags' INTEGER, "
                                            + "'extended' TEXT)";

        /// <summary>
        /// Conference member table name
        /// </summary>
        public const String ConfMemberTable = "confMember";

        /// <summary>
        /// Definition part of the SQL command to create conference member table.
        /// 'id' is a combination of conference room id and client channel uuid
        /// </summary>
        public const String ConfMemberTableDefinition = "('id' VARCHAR(40) PRIMARY KEY, "
                                                        + "'uuid' VARCHAR(40), "
                                                        + "'timeStamp' INTEGER NOT NULL, "
                                                        + "'dialinId' VARCHAR(10), "
                                                        + "'type' VARCHAR(10) NOT NULL, "
                                                        + "'to_header' VARCHAR(100) NOT NULL, "
                                                        + "'cr_id' VARCHAR(40) NOT NULL, "
                                                        + "'xmpp' VARCHAR(60), "
                                                        + "'displayName' TEXT, "
                                                        + "'dnReference' TEXT, "
                                                        + "'isInternal' INTEGER, "
                                                        + "'exFlags' INTEGER, "
                                                        + "'extended' TEXT, "
                                                        + "FOREIGN KEY(cr_id) REFERENCES confRoom(id) ON DELETE CASCADE)";

        /// <summary>
        /// Conference member from header table name
        /// Conference member from header should be present and was used for caller identification before but is already added to the <c>ConfMemberTable</c>
        /// </summary>
        public const String ConfMemberFromTable = "confMemberFromHeader";

        /// <summary>
        /// Definition part of the SQL command to create conference member from header table
        /// 'cm_id' is a combination of conference room id and client channel uuid
        /// </summary>
        public const String ConfMemberFromTableDefinition = "('cm_id' VARCHAR(40) NOT NULL, "
                                                        + "'from_header' VARCHAR(20) NOT NULL, "
                                                        + "FOREIGN KEY(cm_id) REFERENCES confMember(id) ON DELETE CASCADE)";
        #endregion

        #region PDA_TABLES
        /// <summary>
        /// Gateway table keyed by gwName alone, so it holds one row per gateway; it is the parent
        /// that fmcUserData references.
        /// </summary>
        public const String FmcGwTable = "fmcGwData";
        /// <summary>
        /// Only gwName is constrained, so every other column may be NULL, and a second row with the
        /// same gwName breaks the primary key.
        /// </summary>
        public const String FmcGwTableDefinition = "('gwName' TEXT PRIMARY KEY, "
                                                        + "'prefixIn' TEXT, "
                                                        + "'prefixOut' TEXT, "
                                                        + "'useRedirectionId' INT, "
                                                        + "'redirectionPattern' TEXT, "
                                                        + "'globalExtension' TEXT, "
                                                        + "'extended' TEXT)";

        /// <summary>
        /// A line number may appear once per gateway; the composite key (lineNumber, gwName) is the
        /// target of the foreign key in fmcForwardData.
        /// </summary>
        public const String FmcUserTable = "fmcUserData";
        /// <summary>
        /// The foreign key on gwName with ON DELETE CASCADE means deleting a gateway row also
        /// deletes its users, and through them their forward rows.
        /// </summary>
        public const String FmcUserTableDefinition = "('lineNumber' TEXT NOT NULL, "
                                                        + "'gwName' TEXT NOT NULL, "
                                                        + "'active' INT NOT NULL, "
                                                        + "'redirectingId' TEXT NOT NULL, "
                                                        + "'extension' TEXT NOT NULL, "
                                                        + "'fmcNumber' TEXT NOT NULL, "
                                                        + "'fromNumber' TEXT NOT NULL, "
                                                        + "'fromName' TEXT, "
                                                        + "'agentName' TEXT, "
                                                        + "'followMe' INT, "
                                                        + "'followMeEnabled' INT NOT NULL, "
                                                        + "'softphoneEnabled' INT NOT NULL, "
                                                        + "'videoSupported' INT NOT NULL, "
                                                        + "'tag' TEXT, "
                                                        + "'extended' TEXT, "
                                                        + "PRIMARY KEY(lineNumber, gwName), "
                                                        + "FOREIGN KEY(gwName) REFERENCES fmcGwData(gwName) ON DELETE CASCADE)";

        /// <summary>
        /// Holds one row per forward type for each line on a gateway; for example line '100' on
        /// 'gw1' may have one row with forwardType 0 and one with 1, but a second row with
        /// forwardType 0 breaks the primary key.
        /// </summary>
        public const String FmcForwardTable = "fmcForwardData";
        /// <summary>
        /// Lists the quoted column names in the same order as FmcForwardTableDefinition, for use as
        /// the column list of a statement; both strings must change together when a column is added
        /// or moved.
        /// </summary>
        public const String FmcForwardTableColumns = "'lineNumber', "
                                                    + "'gwName', "
                                                    + "'forwardType', "
                                                    + "'numberInt', "
                                                    + "'numberExt', "
                                                    + "'time', "
                                                    + "'extended'";
        /// <summary>
        /// The two-column foreign key must match fmcUserData's composite primary key exactly, in
        /// order, or the reference cannot be resolved.
        /// </summary>
        public const String FmcForwardTableDefinition = "('lineNumber' TEXT NOT NULL, "
                                                        + "'gwName' TEXT NOT NULL, "
                                                        + "'forwardType' INT NOT NULL, "
                                                        + "'numberInt' TEXT, "
                                                        + "'numberExt' TEXT, "
                                                        + "'time' INT, "
                                                        + "'extended' TEXT, "
                                                        + "PRIMARY KEY(lineNumber, gwName, forwardType), "
                                                        + "FOREIGN KEY(lineNumber, gwName) REFERENCES fmcUserData(lineNumber, gwName) ON DELETE CASCADE)";
        /// <summary>
        /// Indexes the two leading primary-key columns, which the cascade from fmcUserData looks
        /// up; IF NOT EXISTS makes a repeated run harmless.
        /// </summary>
        public const String CreateFmcForwardTableIndex = "CREATE INDEX IF NOT EXISTS index_fmcForwardData on fmcForwardData(lineNumber, gwName);";
        /// <summary>
        /// IF EXISTS lets this run even if the index was never created, so a drop-and-create
        /// sequence cannot fail on the drop.
        /// </summary>
        public const String DropFmcForwardTableIndex = "DROP INDEX IF EXISTS index_fmcForwardData;";
        #endregion

        #region CNO_TABLES
        /// <summary>
        /// Numbering-plan data per gateway, keyed by gwName; only countryCode is required besides
        /// the key.
        /// </summary>
        public const String CnoDataTable = "cnoData";
        /// <summary>
        /// No foreign key ties gwName to fmcGwData, so gateway rows here and there are kept
        /// independently.
        /// </summary>
        public const String CnoDataTableDefinition = "('gwName' TEXT PRIMARY KEY, "
                                                        + "'countryCode' TEXT NOT NULL, "
                                                        + "'areaCode' TEXT, "
                                                        + "'homeNumber' TEXT, "
                                                        + "'internationalDialPrefix' TEXT, "
                                                        + "'longDistanceDialPrefix' TEXT, "
                                                        + "'internalLength' INT, "
                                                        + "'extended_1' TEXT, "
                                                        + "'extended_2' TEXT)";

        /// <summary>
        /// Maps a number to the gateway it belongs to.
        /// </summary>
        public const String InternalNumberMapTable = "internalNumberMap";
        /// <summary>
        /// Same order as the two columns of InternalNumberMapTableDefinition; keep them in step.
        /// </summary>
        public const String InternalNumberMapTableColumns = "'number', "
                                                            + "'gwName'";

        /// <summary>
        /// UNIQUE(number) lets a number belong to only one gateway; inserting '200' for a second
        /// gateway fails the constraint. There is no foreign key, so deleting a cnoData row leaves
        /// these rows in place.
        /// </summary>
        public const String InternalNumberMapTableDefinition = "('number' TEXT NOT NULL,"
                                                        + "'gwName' TEXT NOT NULL, "
                                                        + "UNIQUE(number))";

        /// <summary>
        /// Creates a named index on number; IF NOT EXISTS keeps repeated creation harmless.
        /// </summary>
        public const String CreateInternalNumberMapIndex = "CREATE INDEX IF NOT EXISTS index_commonInternalNumberMapTable on internalNumberMap(number);";
        public const String DropInternalNumberMapIndex = "DROP INDEX IF EXISTS index_commonInternalNumberMapTable;";
        #endregion

        #region CORE_TABLES
            /// <summary>
            /// Table names in core.db; only the names are held here.
            /// </summary>
            public const String CoreChannels = "channels";
            public const String CoreCalls = "calls";
            public const String CoreRegistrations = "registrations";
        #endregion

        #region ACTION_TABLES
        /// <summary>
        /// Unknown is 0, so a field of this type that was never assigned reads as Unknown rather
        /// than as a real action.
        /// </summary>
        public enum ActionType
        {
            Unknown = 0,
            Help,
            Set,
            Get,
            Delete,
            CleanUp
        }

        /// <summary>
        /// Unknown is 0, the default; the other values name data areas, most of which match a table
        /// region above.
        /// </summary>
        public enum ActionPart
        {
            Unknown = 0,
            Conference,
            FmcNumber,
            FmcForwarding,
            CreateCommon,
            CnoData,
            InternalNumberMap
        }

        /// <summary>
        /// Has one entry for each table that has a definition string above; core and callcenter
        /// tables have none. FmcUserForward stands for the fmcForwardData table even though the
        /// names differ.
        /// </summary>
        public enum Table
        {
            Unknown = 0,
            ConfMember,
            ConfMemberFromHeader,
            ConfRoom,
            FmcUser,
            FmcGw,
            FmcUserForward,
            CnoData,
            InternalNumberMap
        }
        #endregion

    }
}
