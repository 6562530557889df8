/*
 * Builds the SQLite schema for conference and FMC data, and reads and writes the FMC gateway, user
 * and forward rows through a DbAccess executor. VerifyTable joins the table names and column
 * definitions from two switch methods into CREATE TABLE statements, so a table must exist before
 * any row method touches it. Row methods share one path: check that the executor is open and the
 * input object is present, build SQL text with single quotes doubled, execute it, then record the
 * outcome in the object's result field and set changed after a write. SetFmcGwEntry and
 * SetFmcUserEntry insert when the caller passes no stored row. Otherwise they update only when a
 * field differs from the row read earlier by the matching Get method. The remaining helpers parse
 * action words and conference member XMPP names, and convert the integer encodings of boolean and
 * flag columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using FsCALBEREL_Modules.Helper;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;

namespace FsCALBEREL_Modules.DB
{
    /// <summary>
    /// All members are static, and the only fields are constants, so nothing is shared between
    /// calls. Every database method takes the DbAccess to use, which leaves connection and
    /// transaction lifetime with the caller.
    /// </summary>
    public static  class CALBEREL_DbHelper
    {
        /// <summary>
        /// Suffix that marks a conference member's XMPP name as one built from a user GUID.
        /// TryParseXPhoneUserConstXmpp matches it without regard to case.
        /// </summary>
        private const string XmppConstDomain = "@ucserver.local";
        /// <summary>
        /// Must equal the character count of XmppConstDomain, because the parser cuts this many
        /// characters off the end once the suffix has been confirmed. Changing one without the
        /// other cuts the name at the wrong place.
        /// </summary>
        private const int XmppConstDomainLength = 15;

        #region CALBEREL Database Helper

        /// <summary>
        /// Maps a table enum value to its SQLite table name. Any value without a case, Unknown
        /// included, gives an empty string, which is why VerifyTable rejects Unknown first.
        /// GetDefinitionOfTable also calls this to name the parent table of each foreign key, so
        /// renaming a table here renames every reference to it.
        /// </summary>
        public static string GetStringOfTable(CALBEREL_DbDefaults.Table a_table)
        {
            switch (a_table)
            {
                case CALBEREL_DbDefaults.Table.ConfMember:                   return "confMember";
                case CALBEREL_DbDefaults.Table.ConfMemberFromHeader:         return "confMemberFromHeader";
                case CALBEREL_DbDefaults.Table.ConfRoom:                     return "confRoom";
                case CALBEREL_DbDefaults.Table.FmcGw:                        return "fmcGwData";
                case CALBEREL_DbDefaults.Table.FmcUser:                      return "fmcUserData";
                case CALBEREL_DbDefaults.Table.CnoData:                      return "cnoData";
                case CALBEREL_DbDefaults.Table.FmcUserForward:               return "fmcForwardData";
                case CALBEREL_DbDefaults.Table.InternalNumberMap:            return "internalNumberMap";
            }
            return "";
        }

        /// <summary>
        /// Returns the parenthesised column list that VerifyTable appends after CREATE TABLE IF NOT
        /// EXISTS 'name'. The statement only creates missing tables, so editing a definition here
        /// does not change a table that already exists in a database file. Child tables declare ON
        /// DELETE CASCADE to their parent. In SQLite these cascades take effect only on connections
        /// that have foreign key enforcement switched on.
        /// </summary>
        public static string GetDefinitionOfTable(CALBEREL_DbDefaults.Table a_table)
        {
            switch (a_table)
            {
                case CALBEREL_DbDefaults.Table.ConfMember:                   
                    // Column names are written as single-quoted literals, which SQLite accepts as
                    // identifiers inside a column definition.
                    return  "('id' VARCHAR(40) PRIMARY KEY, "+           // The id of the conference member
                            "'uuid' VARCHAR(40), "+                     // The uuid of the conference member
                            "'timeStamp' INTEGER NOT NULL, "+           // The creation timestamp
                            "'dialinId' VARCHAR(10), "+                 // own participant Id used for third party dialin (CLIR)
                            "'type' VARCHAR(10) NOT NULL, "+            // (xPhoneUser, xPhoneClient, xPhoneTablet, oneNumberNotifier, dialinUser, temporaryUser, baserackIncommingCall)
                            "'to_header' VARCHAR(100) NOT NULL, "+      // The to_header of the conference member
                            "'cr_id' VARCHAR(40) NOT NULL, "+           // Reference to table 'confRoom' id
                            "'xmpp' VARCHAR(60), "+                     // The destination xmpp user name
                            "'displayName' TEXT, "+                     // additional display name
                            "'dnReference' TEXT, "+                     // reference dn to be used for X-dn header usage
                            "'isInternal' INTEGER, "+                   // indicate that this number belongs to this domain
                            "'exFlags' INTEGER, " +                     // extended flags for CALBEREL feature support
                            "'extended' TEXT, "+                        // Extended data of this object
                            "FOREIGN KEY(cr_id) REFERENCES " + GetStringOfTable(CALBEREL_DbDefaults.Table.ConfRoom) + "(id) ON DELETE CASCADE)";

                // Has no primary key of its own. Its rows hang off the member id and go with the
                // member row when cascades are enforced.
                case CALBEREL_DbDefaults.Table.ConfMemberFromHeader:
                    return  "('cm_id' VARCHAR(40) NOT NULL, " +          // The unique id of the conference member
                            "'from_header' VARCHAR(20) NOT NULL, " +     // The sip - from header of this users invitation
                            "FOREIGN KEY(cm_id) REFERENCES " + GetStringOfTable(CALBEREL_DbDefaults.Table.ConfMember) + "(id) ON DELETE CASCADE)";

                // Parent of confMember. Deleting a room cascades to its members and, through them,
                // to their from header rows.
                case CALBEREL_DbDefaults.Table.ConfRoom:
                    return  "('id' VARCHAR(40) PRIMARY KEY, " +          // The unique id of the conference room
                            "'timeStamp' INTEGER NOT NULL, " +           // The creation timestamp
                            "'isHidden' INTEGER NOT NULL, " +            // hide conference from users, 1=true, 0=false
                            "'startTime' INTEGER NOT NULL, " +           // The start time of the conference 0=persistent conference
                            "'stopTime' INTEGER NOT NULL, " +            // The end/stop time of the conference 0=persistent conference
                            "'cnoServiceId' VARCHAR(40) NOT NULL, " +    // UUID to match conference room with service number
                            "'moderatorPin' TEXT NOT NULL, "+            // The pin number of the moderator
                            "'memberPin' TEXT NOT NULL, " +              // The pin number of the member
                            "'subject' TEXT, " +                         // The subject of the conference
                            "'groupName' TEXT, " +                       // The related GroupName for calllogging, oneNumber or something else
                            "'language' VARCHAR(6), " +                  // The language used for playback prompts (e.g. DE, EN, FR...)
                            "'InCallPattern' VARCHAR(40), " +            // The incomming callerId pattern (not used, preserved for future use)
                            "'OutCallPattern' VARCHAR(40), " +           // The outgoing dialin number pattern (not used, preserved for future use)
                            "'flags' INTEGER, " +                        // flags for CALBEREL feature support
                            "'muteOnJoinFlags' INTEGER, " +              // enpower flags for CALBEREL mute-on-join support
                            "'extended' TEXT)";

                // Keyed by the gateway name alone. fmcUserData and cnoData both use a gwName
                // column, but only fmcUserData declares it as a foreign key to this table.
                case CALBEREL_DbDefaults.Table.FmcGw:
                    return  "('gwName' TEXT PRIMARY KEY, " +             // The name of the fmcGwData/gateway
                            "'prefixIn' TEXT, " +                        // The international dial prefix of this gateway from OfficeServ -> SPEAKUP
                            "'prefixOut' TEXT, " +                       // The international dial prefix of this gateway from SPEAKUP -> OfficeServ
                            "'useRedirectionId' INT, " +                 // Switch off(0)/on(1) the use of the module own FMC redirection information
                            "'redirectionPattern' TEXT, " +              // The global diversion pattern
                            "'globalExtension' TEXT, " +                 // The global redirection extension
                            "'extended' TEXT)";                          // Additional data of this object in form: param1=value1~param2=value2...

                // The composite key (lineNumber, gwName) lets the same line number exist on
                // several gateways. The agent name updates below filter by lineNumber only, so
                // they reach that line on every gateway at once.
                case CALBEREL_DbDefaults.Table.FmcUser:
                    return  "('lineNumber' TEXT NOT NULL, " +            // The One-Number identifier of the Fmc-User
                            "'gwName' TEXT NOT NULL, " +                 // The name of the fmcGwData/gateway 
                            "'active' INT NOT NULL, " +                  // Switch Fmc line of/off
                            "'redirectingId' TEXT NOT NULL, " +          // The FMC specific redirection id for this user
                            "'extension' TEXT NOT NULL, " +              // The extension to forward from - (E.164 or custom)
                            "'fmcNumber' TEXT NOT NULL, " +              // The fmc device to forward to - (org-Number)
                            "'fromNumber' TEXT NOT NULL, " +             // The incomming number or context to forward from - (E.164 or custom)
                            "'fromName' TEXT, " +                        // The incomming name to forward (transparently) from - if empty incomming name is used
                            "'agentName' TEXT, " +                       // Agent name if this user is muted incomming
                            "'followMe' INT, " +                         // Switch ringing to FollowMe device simultaneous = 0, after = 1
                            "'followMeEnabled' INT NOT NULL, " +         // FollowMe means Agent can decide for Desktop or FollowMe phone (see rr&i)
                            "'softphoneEnabled' INT NOT NULL, " +        // Device is a Soft- or WebPhone or SBC 
                            "'videoSupported' INT NOT NULL, " +          // Device supports video calls
                            "'tag' TEXT, " +                             // Identify the type of FMC compatible device Mobile, FMC or OneNumberShareLine
                            "'extended' TEXT, " +                        // Additional data of this object in form: param1=value1~param2=value2...
                            "PRIMARY KEY(lineNumber, gwName), " +
                            "FOREIGN KEY(gwName) REFERENCES " + GetStringOfTable(CALBEREL_DbDefaults.Table.FmcGw) + "(gwName) ON DELETE CASCADE)";

                // At most one forward per type for each line and gateway, because forwardType is
                // part of the key. This is what lets SetOrUpdateFmcForwarding use INSERT OR
                // REPLACE to overwrite a forward of the same type.
                case CALBEREL_DbDefaults.Table.FmcUserForward:
                    return  "('lineNumber' TEXT NOT NULL, " +            // The One-Number identifier of the Fmc-User
                            "'gwName' TEXT NOT NULL, " +                 // The name of the fmcGwData/gateway 
                            "'forwardType' INT NOT NULL, " +             // What type of forward is this
                            "'numberInt' TEXT, " +                       // The internal destination number or to set internal state (dnd, campon, reject) in forward list
                            "'numberExt' TEXT, " +                       // The external destination number or to set external state (dnd, campon, reject) in forward list
                            "'time' INT, " +                             // Time of no answer before call is forwarded => default: 0 = off - 1,...n = seconds
                            "'extended' TEXT, " +                        // Additional data of this object in form: param1=value1~param2=value2...
                            "PRIMARY KEY(lineNumber, gwName, forwardType), " +
                            "FOREIGN KEY(lineNumber, gwName) REFERENCES " + GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUser) + "(lineNumber, gwName) ON DELETE CASCADE)";

                // Dial plan data keyed by a gateway or profile name. GetCnoDataEntry looks a
                // profile up through this gwName column and requires exactly one row.
                case CALBEREL_DbDefaults.Table.CnoData:
                    return  "('gwName' TEXT PRIMARY KEY, " +             // The name of the fmcGwData/gateway 
                            "'countryCode' TEXT NOT NULL, " +            // The country calling code (e.g. 49)
                            "'areaCode' TEXT, " +                        // The area code (e.g. 30 => 49 30 12345678)
                            "'homeNumber' TEXT, " +                      // The home country number (e.g. 12345678 => 49 30 12345678)
                            "'internationalDialPrefix' TEXT, " +         // The prefix needed to to place an international call (not rendered in result)
                            "'longDistanceDialPrefix' TEXT, " +          // The prefix needed to to place a national long distance call (not rendered in result)
                            "'internalLength' INT, " +                   // The longest length of an internal number
                            "'extended_1' TEXT, " +                      // No whitespace allowed, everything after 'extended' -> vlr:,nlr:,areaPrefix: => as is
                            "'extended_2' TEXT)";                        // Additional data of this object in form: param1=value1~param2=value2...

                // UNIQUE(number) lets a number map to only one gateway. Inserting the same number
                // a second time fails with a constraint error.
                case CALBEREL_DbDefaults.Table.InternalNumberMap:
                    return "('number' TEXT NOT NULL,"+         // number
                           "'gwName' TEXT NOT NULL, "+         // gwName
                           "UNIQUE(number))";
            }
            return "";
        }

        /// <summary>
        /// Returns the extra index statements that VerifyTable runs after creating the table. Only
        /// fmcForwardData and internalNumberMap have any. Every other table gets an empty list, so
        /// the index loop does nothing for it.
        /// </summary>
        private static List<string> GetCreateIndexOfTable(CALBEREL_DbDefaults.Table a_table)
        {
            var indexList = new List<string>();
            switch (a_table)
            {
                case CALBEREL_DbDefaults.Table.FmcUserForward:
                    // Indexes the first two key columns, the ones used by the join in
                    // GetFmcUserEntry; DeleteFmcForwarding filters on lineNumber, the first of
                    // them.
                    indexList.Add("CREATE INDEX IF NOT EXISTS index_fmcForwardData on fmcForwardData(lineNumber, gwName);");
                    break;
                case CALBEREL_DbDefaults.Table.InternalNumberMap:
                    indexList.Add("CREATE INDEX IF NOT EXISTS index_commonInternalNumberMapTable on internalNumberMap(number);");
                    break;
            }
            return indexList;
        }
        private static List<string> GetDeleteIndexOfTable(CALBEREL_DbDefaults.Table a_table)
        {
            var indexList = new List<string>();
            switch (a_table)
            {
                case CALBEREL_DbDefaults.Table.FmcUserForward:
                    indexList.Add("DROP INDEX IF EXISTS index_fmcForwardData;");
                    break;
                case CALBEREL_DbDefaults.Table.InternalNumberMap:
                    indexList.Add("DROP INDEX IF EXISTS index_commonInternalNumberMapTable;");
                    break;
            }
            return indexList;
        }
        #endregion

        #region Parse Helper

        /// <summary>
        /// Convert a string to enumerated CALBEREL_DbDefaults.ActionType.XXX
        /// </summary>
        public static CALBEREL_DbDefaults.ActionType StringToActionType(string a_actionType)
        {
            // Null or empty input returns Unknown before ToLower is called, since ToLower would
            // throw on null.
            if (string.IsNullOrEmpty(a_actionType))
            {
                return CALBEREL_DbDefaults.ActionType.Unknown;
            }

            // Matching ignores case, so SET, Set and set all give Set. Any other text, surrounding
            // spaces included, falls through to Unknown.
            switch (a_actionType.ToLower())
            {
                case "set":
                    return CALBEREL_DbDefaults.ActionType.Set;
                case "get":
                    return CALBEREL_DbDefaults.ActionType.Get;
                case "delete":
                    return CALBEREL_DbDefaults.ActionType.Delete;
                case "cleanup":
                    return CALBEREL_DbDefaults.ActionType.CleanUp;
            }

            return CALBEREL_DbDefaults.ActionType.Unknown;
        }

        /// <summary>
        /// Convert a string to enumerated CALBEREL_DbDefaults.ActionPart.XXX
        /// </summary>
        public static CALBEREL_DbDefaults.ActionPart StringToActionPart(string a_actionPart)
        {
            if (string.IsNullOrEmpty(a_actionPart))
            {
                return CALBEREL_DbDefaults.ActionPart.Unknown;
            }

            // The word onenumber, in any case, maps to FmcNumber, so the request word and the enum
            // name differ. Only these two words are recognised.
            switch (a_actionPart.ToLower())
            {
                case "conference":
                    return CALBEREL_DbDefaults.ActionPart.Conference;
                case "onenumber":
                    return CALBEREL_DbDefaults.ActionPart.FmcNumber;
            }

            return CALBEREL_DbDefaults.ActionPart.Unknown;
        }
        /// <summary>
        /// Extracts a user GUID from a conference member XMPP name and reports whether it belongs
        /// to a temporary user. A name with a leading x is a regular user. After the x, a leading
        /// dotted section is dropped up to the last dot, so x.a.b.&lt;guid&gt; reduces to
        /// &lt;guid&gt;. A name without the x must be a bare GUID and counts as temporary.
        /// a_temporaryUser filters the result: true accepts only the bare form, false only the x
        /// form, and null either. Anything else, including a remainder that is not a GUID, gives
        /// null.
        /// </summary>
        public static (Guid guid, bool isTempUser)? TryParseXPhoneUserConstXmpp(this string a_xmpp, bool? a_temporaryUser = null)
        {
            if (string.IsNullOrWhiteSpace(a_xmpp) || !a_xmpp.EndsWith(XmppConstDomain, StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }

            // The suffix check above guarantees the string is at least XmppConstDomainLength long,
            // so the Substring length cannot go negative.
            a_xmpp = a_xmpp.Substring(0, a_xmpp.Length - XmppConstDomainLength);     // remove @ucserver.local

            // The x test ignores case, so an X prefix works as well. GUID text never starts with
            // x, so the two forms cannot be confused.
            if (a_xmpp.StartsWith("x", StringComparison.InvariantCultureIgnoreCase))
            {
                if (a_temporaryUser == true)
                {
                    return null;
                }
                a_xmpp = a_xmpp.Substring(1);
                // Only a remainder that starts with a dot is trimmed. For x.room.<guid> the last
                // dot sits just before the GUID, so everything up to and including it goes. A GUID
                // never contains a dot, so the last dot is always the separator.
                if (a_xmpp.StartsWith("."))
                {
                    var lastDot = a_xmpp.LastIndexOf('.');
                    if (lastDot < 0) lastDot = 0;

                    a_xmpp = a_xmpp.Remove(0, lastDot + 1);       // remove .+* -> //Get everything after the last dot only[.*+content]
                }

                // Guid.TryParse accepts the usual text formats, with or without hyphens or braces.
                // A failed parse falls through to the final null.
                if (Guid.TryParse(a_xmpp, out Guid _userGuid))
                {
                    return (_userGuid, false);
                }
            }
            else
            {
                if (a_temporaryUser == false)
                {
                    return null;
                }

                if (Guid.TryParse(a_xmpp, out Guid _userGuid))
                {
                    return (_userGuid, true);
                }
            }
            return null;
        }

        #endregion

        #region Database Access/Helper
        /// <summary>
        /// Creates the table together with its extra indexes, or drops it when a_delete is true.
        /// Returns true only if the CREATE or DROP statement itself succeeded; index statements
        /// that fail do not change the result. An existing table is left as it is because of IF NOT
        /// EXISTS. Exceptions from the executor are caught and reported through a_errorMsg.
        /// </summary>
        public static bool VerifyTable(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, CALBEREL_DbDefaults.Table a_table, out string a_errorMsg, bool a_delete = false)
        {
            a_errorMsg = null;
            bool res = false;

            if (!ValidDbExecutor(a_dbAccess, out a_errorMsg))
            {
                return res;
            }

            // Unknown has no name and no definition, so letting it through would build a statement
            // with an empty table name.
            if (a_table == CALBEREL_DbDefaults.Table.Unknown)
            {
                a_errorMsg = "\"a_table\" may not be \"Unknown\"!";
                return res;
            }

            try
            {
                if (a_delete)
                {
                    // DROP TABLE IF EXISTS also succeeds when the table is already gone. SQLite
                    // drops a table's indexes along with it, so no index statements run on this
                    // path.
                    if (!(res = a_dbAccess.ExecuteWithoutResult($"DROP TABLE IF EXISTS '{GetStringOfTable(a_table)}'")))
                    {
                        a_errorMsg = $"Error occurred while DROP TABLE IF EXISTS '{GetStringOfTable(a_table)}'...";
                    }
                }
                else
                {
                    // The definition is appended after the quoted name, for example CREATE TABLE
                    // IF NOT EXISTS 'cnoData' ('gwName' TEXT PRIMARY KEY, ...).
                    if (!(res = a_dbAccess.ExecuteWithoutResult($"CREATE TABLE IF NOT EXISTS '{GetStringOfTable(a_table)}' {GetDefinitionOfTable(a_table)}")))
                    {
                        a_errorMsg = $"Error occurred while CREATE TABLE IF NOT EXISTS '{GetStringOfTable(a_table)}'...";
                        return res;
                    }

                    // Indexes are attempted only after the table statement has succeeded, since an
                    // index on a missing table would fail.
                    var createIndex = GetCreateIndexOfTable(a_table);
                    foreach (var s in createIndex)
                    {
                        try
                        {
                            // Both the boolean result and any exception are discarded, so a
                            // missing index never makes VerifyTable fail.
                            a_dbAccess.ExecuteWithoutResult(s);
                        }
                        catch
                        {
                            //Yeah do nothing here, backward compatibility and stuff
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_errorMsg = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Reads one gateway by name into a new FmcGw and throws on failure instead of returning a
        /// flag. If no row exists, GetFmcGwEntry still succeeds but returns a null row.
        /// UpdateFmcGwObject then fails on that null row, and this method throws the second
        /// exception.
        /// </summary>
        public static FmcGw GetFmcGwByName(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, string a_fmcGwName)
        {
            var fmcGw = new FmcGw
            {
                name = a_fmcGwName,
            };

            if (!GetFmcGwEntry(a_dbAccess, fmcGw, out var _dr, out var _errorMsg))
            {
                throw new Exception($"Failed to read FmcGw '{a_fmcGwName}' from db. Error: {_errorMsg}");
            }

            if (!UpdateFmcGwObject(fmcGw, _dr, out _errorMsg))
            {
                throw new Exception($"Failed to extract GwData from DataRow for FmcGw '{a_fmcGwName}'. Error: {_errorMsg}");
            }

            return fmcGw;
        }

        /// <summary>
        /// Selects the gateway row by name. When no row matches, it succeeds with a null
        /// a_dataResult, which SetFmcGwEntry takes as the signal to insert. When exactly one row
        /// matches, it succeeds with that row. It fails when the query fails or when more than one
        /// row comes back.
        /// </summary>
        [Obsolete("This is considered a low-level function use GetFmcGw() directly")]
        public static bool GetFmcGwEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, out DataRow a_dataResult, out string a_errorMsg)
        {
            a_dataResult = null;
            a_errorMsg = null;
            bool res = false;

            if (!ValidateFmcGwData(a_dbAccess, a_fmcGwData, out a_errorMsg))
            {
                return res;
            }

            try
            {
                // The table name is not quoted here, unlike in the write statements. The gateway
                // name is the only value in the statement, and it is escaped.
                string _sql = string.Format("SELECT * FROM {0} WHERE gwName = '{1}'", GetStringOfTable(CALBEREL_DbDefaults.Table.FmcGw), EscapeSql(a_fmcGwData.name));
                if (!(res = a_dbAccess.ExecuteWithResult(_sql, out DataTable _dataTable)))
                {
                    a_fmcGwData.result = Result.error;
                    a_errorMsg = $"Error occurred while -> {_sql}";
                }
                else
                {
                    a_fmcGwData.result = Result.ok;
                }

                // The || stops before _dataTable is read when the query failed, so Rows is touched
                // only after a successful query. When more than one row comes back, result stays
                // at the Result.ok set above while the method returns false.
                if (!res || _dataTable.Rows.Count > 1)
                {
                    a_errorMsg = "Error: \"res\" is false or more then one entrys found!";
                    res = false;
                }
                else if(_dataTable.Rows.Count == 1)
                {
                    a_dataResult = _dataTable.Rows[0];
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_fmcGwData.result = Result.error;
                a_errorMsg = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Inserts or updates one gateway row. Pass the row from GetFmcGwEntry. Null means nothing
        /// is stored and leads to an insert. Otherwise each column is compared with the object, and
        /// an UPDATE runs only if one differs. A stored NULL text column compares as an empty
        /// string, so a null field on the object never equals it and always counts as a change.
        /// </summary>
        public static bool SetFmcGwEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, DataRow a_actualFmcGwData, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;

            if (!ValidateFmcGwData(a_dbAccess, a_fmcGwData, out a_errorMsg))
            {
                return res;
            }

            // The param array is serialised once, so the same text is both compared with the
            // stored extended column and written to it.
            string extendedParam = a_fmcGwData.param.FmcGwParamArrayToString();

            if (a_actualFmcGwData == null)
            {
                try
                {
                    // INSERT OR IGNORE does not fail when the gwName already exists; that row
                    // keeps its old values.
                    string _sql = string.Format("INSERT OR IGNORE INTO '{0}' ('gwName', 'prefixIn', 'prefixOut', 'useRedirectionId', 'redirectionPattern', 'globalExtension', 'extended') VALUES('{1}', '{2}', '{3}', '{4}', '{5}', '{6}', '{7}');",
                        GetStringOfTable(CALBEREL_DbDefaults.Table.FmcGw),
                        EscapeSql(a_fmcGwData.name),
                        EscapeSql(a_fmcGwData.inPrefix),
                        EscapeSql(a_fmcGwData.outPrefix),
                        a_fmcGwData.useRedirectingId ? 1 : 0,
                        EscapeSql(a_fmcGwData.diversionPattern),
                        EscapeSql(a_fmcGwData.globalExtension),
                        EscapeSql(extendedParam));

                    if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                    {
                        a_fmcGwData.result = Result.error;
                        a_errorMsg = $"Error occurred while -> {_sql}";
                    }
                    else
                    {
                        // A successful insert marks the gateway as changed, as the UPDATE below does.
                        a_fmcGwData.changed = true;
                        a_fmcGwData.result = Result.ok;
                    }
                }
                catch (Exception ex)
                {
                    res = false;
                    a_fmcGwData.result = Result.error;
                    a_errorMsg = ex.Message;
                }
            }
            else
            {
                try
                {
                    // Each stored text column goes through the same mapping of DBNull to an empty
                    // string before the comparison. The flag column uses ToBooleanWithDBNullCheck,
                    // as UpdateFmcGwObject does.
                    if ((DBNull.Value.Equals(a_actualFmcGwData["prefixIn"]) ? String.Empty : (string)a_actualFmcGwData["prefixIn"]) != a_fmcGwData.inPrefix ||
                        (DBNull.Value.Equals(a_actualFmcGwData["prefixOut"]) ? String.Empty : (string)a_actualFmcGwData["prefixOut"]) != a_fmcGwData.outPrefix ||
                         a_actualFmcGwData["useRedirectionId"].ToBooleanWithDBNullCheck() != a_fmcGwData.useRedirectingId ||
                        (DBNull.Value.Equals(a_actualFmcGwData["redirectionPattern"]) ? String.Empty : (string)a_actualFmcGwData["redirectionPattern"]) != a_fmcGwData.diversionPattern ||
                        (DBNull.Value.Equals(a_actualFmcGwData["globalExtension"]) ? String.Empty : (string)a_actualFmcGwData["globalExtension"]) != a_fmcGwData.globalExtension ||
                        (DBNull.Value.Equals(a_actualFmcGwData["extended"]) ? String.Empty : (string)a_actualFmcGwData["extended"]) != extendedParam)
                    {
                        // Every value is quoted, useRedirectionId included. Because of SQLite's
                        // INT column affinity, the text '1' is stored as the integer 1.
                        string _sql = string.Format("UPDATE '{0}' SET 'prefixIn' = '{1}', 'prefixOut' = '{2}', 'useRedirectionId' = '{3}', 'redirectionPattern' = '{4}', 'globalExtension' = '{5}', 'extended' = '{6}' WHERE gwName = '{7}'",
                            GetStringOfTable(CALBEREL_DbDefaults.Table.FmcGw),
                            EscapeSql(a_fmcGwData.inPrefix),
                            EscapeSql(a_fmcGwData.outPrefix),
                            a_fmcGwData.useRedirectingId ? 1 : 0,
                            EscapeSql(a_fmcGwData.diversionPattern),
                            EscapeSql(a_fmcGwData.globalExtension),
                            EscapeSql(extendedParam),
                            EscapeSql(a_fmcGwData.name));

                        if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                        {
                            a_fmcGwData.result = Result.error;
                            a_errorMsg = $"Error occurred while -> {_sql}";
                        }
                        else
                        {
                            a_fmcGwData.result = Result.ok;
                            a_fmcGwData.changed = true;
                        }
                    }
                    else
                    {
                        // Nothing differs, so the call counts as a success and changed stays as it
                        // was.
                        a_fmcGwData.result = Result.ok;
                        res = true;
                    }
                }
                catch (Exception ex)
                {
                    res = false;
                    a_fmcGwData.result = Result.error;
                    a_errorMsg = ex.Message;
                }
            }
            return res;
        }

        /// <summary>
        /// Deletes the gateway row by name. With foreign key cascades in force, this also removes
        /// the gateway's fmcUserData rows and their forwards. That is why the attached FmcUser, if
        /// there is one, is marked changed.
        /// </summary>
        public static bool DeleteFmcGwEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;

            if (!ValidateFmcGwData(a_dbAccess, a_fmcGwData, out a_errorMsg))
            {
                return res;
            }

            try
            {
                string _sql = string.Format("DELETE FROM '{0}' WHERE gwName = '{1}'", GetStringOfTable(CALBEREL_DbDefaults.Table.FmcGw), EscapeSql(a_fmcGwData.name));
                if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                {
                    a_errorMsg = $"Error occurred while -> {_sql}";
                    a_fmcGwData.result = Result.error;
                }
                else
                {
                    a_fmcGwData.result = Result.ok;
                    if (a_fmcGwData.FmcUser != null)
                    {
                       a_fmcGwData.FmcUser.changed = true;
                    }
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_errorMsg = ex.Message;
                a_fmcGwData.result = Result.error;
            }
            return res;
        }

        /// <summary>
        /// Copies the gateway columns from a DataRow onto the object. A NULL extended column leaves
        /// param null rather than an empty array. A null row or a missing column throws inside the
        /// try; the method then returns false and appends the message to a_errorMsg.
        /// </summary>
        public static bool UpdateFmcGwObject(FmcGw a_fmcGwData, DataRow a_actualFmcGwData, out string a_errorMsg)
        {
            a_errorMsg = "";
            bool res = false;
            try
            {
                a_fmcGwData.inPrefix = a_actualFmcGwData["prefixIn"].ToStringWithDBNullCheck();
                a_fmcGwData.outPrefix = a_actualFmcGwData["prefixOut"].ToStringWithDBNullCheck();
                a_fmcGwData.useRedirectingId = a_actualFmcGwData["useRedirectionId"].ToBooleanWithDBNullCheck();
                a_fmcGwData.diversionPattern = a_actualFmcGwData["redirectionPattern"].ToStringWithDBNullCheck();
                a_fmcGwData.globalExtension = a_actualFmcGwData["globalExtension"].ToStringWithDBNullCheck();
                a_fmcGwData.param = DBNull.Value.Equals(a_actualFmcGwData["extended"]) ? null : ((string)a_actualFmcGwData["extended"]).StringToFmcGwParamArray();
                res = true;
            }
            catch (Exception ex)
            {
                res = false;
                a_fmcGwData.result = Result.error;
                a_errorMsg += ex.Message;
            }
            return res;
        }
        /// <summary>
        /// Chooses the field GetFmcUserEntry filters on: lineNumber with an optional gateway, or
        /// extension or redirectingId, both limited to the gateway name.
        /// </summary>
        public enum GetFMCUserEntryFrom
        {
            LineNumber      = 0,
            Extension       = 1,
            RedirectingId   = 2
        }

        /// <summary>
        /// Reads one FMC user and all its forwards through a LEFT OUTER JOIN. The query returns one
        /// row per stored forward type, or a single row with NULL forward columns when the user has
        /// no forwards. User fields are assigned again from each row with the same values, while
        /// the forward fields of each row go into a new FmcForwarding. When no row matches,
        /// a_dataResult stays null while the method can still return true; SetFmcUserEntry treats
        /// that null as no stored user and inserts.
        /// </summary>
        public static bool GetFmcUserEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, out FmcGwFmcUser a_dataResult, out string a_errorMsg, 
                                           GetFMCUserEntryFrom a_from = GetFMCUserEntryFrom.LineNumber, bool a_getInactiveToo = false)
        {
            a_dataResult = null;
            a_errorMsg = null;
            bool res = false;
            string _sql = null;

            if (!ValidateFmcGwData(a_dbAccess, a_fmcGwData, out a_errorMsg))
            {
                return res;
            }

            try
            {
                // Inactive users are filtered out unless a_getInactiveToo is set. active is stored
                // as 1 or 0 and compared with the text '1', which SQLite converts for the INT
                // column.
                var activeFilter = "";
                if (!a_getInactiveToo)
                {
                    activeFilter = $"ud.active = '1' AND ";
                }

                switch (a_from)
                {
                    case GetFMCUserEntryFrom.LineNumber:
                        var gwFilter = "";
                        // An empty gateway name drops the gwName filter. The lookup then matches
                        // the lineNumber on every gateway, and the gwName case below fills in
                        // the name from whatever row is read last.
                        if (!string.IsNullOrEmpty(a_fmcGwData.name))
                        {
                            gwFilter = $"ud.gwName = '{EscapeSql(a_fmcGwData.name)}' AND ";
                        }

                        _sql = "SELECT ud.lineNumber, ud.active, ud.gwName, ud.redirectingId, ud.extension, ud.fmcNumber, ud.fromNumber, ud.fromName, ud.agentName, ud.followMe, ud.followMeEnabled, ud.softphoneEnabled, ud.videoSupported, ud.tag, ud.extended as userExtended, fd.forwardType, fd.numberInt, fd.numberExt, fd.time, fd.extended as fwdExtended " +
                               "FROM fmcUserData ud " +
                               "LEFT OUTER JOIN fmcForwardData fd " +
                               "ON ud.lineNumber = fd.lineNumber AND ud.gwName = fd.gwName " +
                               $"WHERE {activeFilter}{gwFilter}ud.lineNumber = '{EscapeSql(a_fmcGwData.FmcUser.lineNumber)}'";
                        break;

                    case GetFMCUserEntryFrom.Extension:
                        // Unlike the LineNumber query, this one leaves out gwName and agentName
                        // and always filters on the gateway name, so a user read this way never
                        // has agentName filled.
                        _sql = "SELECT ud.lineNumber, ud.active, ud.redirectingId, ud.extension, ud.fmcNumber, ud.fromNumber, ud.fromName, ud.followMe, ud.followMeEnabled, ud.softphoneEnabled, ud.videoSupported, ud.tag, ud.extended as userExtended, fd.forwardType, fd.numberInt, fd.numberExt, fd.time, fd.extended as fwdExtended " +
                               "FROM fmcUserData ud " +
                               "LEFT OUTER JOIN fmcForwardData fd " +
                               "ON ud.lineNumber = fd.lineNumber AND ud.gwName = fd.gwName " +
                               $"WHERE {activeFilter}ud.gwName = '{EscapeSql(a_fmcGwData.name)}' AND ud.extension = '{EscapeSql(a_fmcGwData.FmcUser.extension)}'";
                        break;

                    case GetFMCUserEntryFrom.RedirectingId:
                        _sql = "SELECT ud.lineNumber, ud.active, ud.redirectingId, ud.extension, ud.fmcNumber, ud.fromNumber, ud.fromName, ud.followMe, ud.followMeEnabled, ud.softphoneEnabled, ud.videoSupported, ud.tag, ud.extended as userExtended, fd.forwardType, fd.numberInt, fd.numberExt, fd.time, fd.extended as fwdExtended " +
                               "FROM fmcUserData ud " +
                               "LEFT OUTER JOIN fmcForwardData fd " +
                               "ON ud.lineNumber = fd.lineNumber AND ud.gwName = fd.gwName " +
                               $"WHERE {activeFilter}ud.gwName = '{EscapeSql(a_fmcGwData.name)}' AND ud.redirectingId = '{EscapeSql(a_fmcGwData.FmcUser.redirectingId)}'";
                        break;

                    default:
                        return false;
                }

                a_errorMsg = "1;";
                FmcGwFmcUser dataResult = null;
                string errorMsg = a_errorMsg;
                // The callback is the only place that sets res to true. If the executor never runs
                // the callback, the method returns false.
                var _readOk = a_dbAccess.ExecuteWithResult(_sql, dr =>
                {
                    // dataResult is created only when at least one row exists, so an empty result
                    // leaves a_dataResult null.
                    if (dr.HasRows)
                    {
                        dataResult = new FmcGwFmcUser();
                        List<FmcForwarding> fmcForwardings = new List<FmcForwarding>();
                        while (dr.Read())
                        {
                            FmcForwarding fmcForwarding = new FmcForwarding();
                            for (int i = 0; i < dr.FieldCount; i++)
                            {
                                errorMsg     += $"\n{dr.GetName(i)}({dr[dr.GetName(i)].GetType().ToString()})=";
                                
                                // NULL columns are skipped entirely, so their fields keep their
                                // defaults. For a user without forwards, every forward column
                                // arrives as NULL.
                                if (dr[dr.GetName(i)].GetType() != typeof(DBNull))
                                {
                                    switch (dr.GetName(i))
                                    {
                                        case "lineNumber":
                                            dataResult.lineNumber = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        // A gwName that is already set on a_fmcGwData wins. The
                                        // stored gateway name is copied back only when the lookup
                                        // ran without a gateway filter (see above), so the caller
                                        // learns which gateway the line belongs to.
                                        case "gwName":
                                            if (!string.IsNullOrEmpty(a_fmcGwData.name))
                                                break;
                                            a_fmcGwData.name = dr.GetString(i);
                                            break;
                                        case "active":
                                            // Any non-zero stored value reads as true.
                                            dataResult.isActive = Convert.ToBoolean(dr.GetInt32(i));
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "redirectingId":
                                            dataResult.redirectingId = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "extension":
                                            dataResult.extension = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "fmcNumber":
                                            dataResult.fmcNumber = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "fromNumber":
                                            dataResult.fromNumber = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "fromName":
                                            dataResult.fromName = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "agentName":
                                            dataResult.agentName = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "followMe":
                                            // The stored integer is cast straight to the enum, so
                                            // a value without a named member passes through
                                            // unchanged.
                                            dataResult.followMe = (FollowMe)dr.GetInt32(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "followMeEnabled":
                                            dataResult.isFollowMeEnabled = Convert.ToBoolean(dr.GetInt32(i));
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "softphoneEnabled":
                                            dataResult.isSoftphoneEnabled = Convert.ToBoolean(dr.GetInt32(i));
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "videoSupported":
                                            dataResult.isVideoSupported = Convert.ToBoolean(dr.GetInt32(i));
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "tag":
                                            dataResult.tag = dr.GetString(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        // userExtended and fwdExtended are aliases in the SELECT
                                        // because both tables have an extended column and the
                                        // reader matches fields by name.
                                        case "userExtended":
                                            dataResult.param = dr.GetString(i).StringToFmcGwFmcUserParamArray();
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "forwardType":
                                            // forwardType comes before the number columns in the
                                            // select list, so the type is already known when the
                                            // row ends, and the special filter below relies on it.
                                            fmcForwarding.type = (ForwardingType)dr.GetInt32(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "numberInt":
                                            // The literal "dnd" in numberInt or numberExt is read
                                            // back as a state flag rather than as a number. It is
                                            // the same marker that SetOrUpdateFmcForwarding writes
                                            // for dnd forwards.
                                            if (dr.GetString(i) == "dnd")
                                            {
                                                fmcForwarding.state |= ForwardState.internOn;
                                            }
                                            else
                                            {
                                                fmcForwarding.numberInt = dr.GetString(i);
                                            }
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "numberExt":
                                            if (dr.GetString(i) == "dnd")
                                            {
                                                fmcForwarding.state |= ForwardState.externOn;
                                            }
                                            else
                                            {
                                                fmcForwarding.numberExt = dr.GetString(i);
                                            }
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "time":
                                            fmcForwarding.time = dr.GetInt32(i);
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                        case "fwdExtended":
                                            fmcForwarding.param = dr.GetString(i).StringToFmcForwardParamArray();
                                            errorMsg += dr[dr.GetName(i)]?.ToString();
                                            break;
                                    }
                                }
                            }
                            // Rows of type special are left out of fmcForwardings. If every row
                            // is left out, or the join matched no forward rows, fmcForwardings
                            // stays unset (see below) rather than becoming an empty array.
                            if (fmcForwarding.type != ForwardingType.special)
                            {
                                fmcForwardings.Add(fmcForwarding);
                            }
                        }

                        if (fmcForwardings.Count != 0)
                        {
                            dataResult.fmcForwardings = fmcForwardings.ToArray();
                        }
                    }

                    a_fmcGwData.result = Result.ok;
                    // Set inside the callback on every completed read, whether rows were found or
                    // not.
                    res = true;
                    return;
                });
                // Assigned after the call returns, because a lambda cannot capture an out
                // parameter; the local dataResult carries the value across.
                a_dataResult = dataResult;

                // A failed read marks the gateway result as error and appends the SQL text to the
                // message.
                if (!_readOk)
                {
                    a_fmcGwData.result = Result.error;
                    a_errorMsg += $"Error occurred while -> {_sql}";
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_fmcGwData.result = Result.error;
                a_errorMsg += ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Inserts a user when a_actualFmcUserData is null. Otherwise it compares that stored user,
        /// as read by GetFmcUserEntry, field by field with a_fmcGwData.FmcUser and updates only
        /// when something differs. If the update changes isActive or isFollowMeEnabled for a user
        /// who had an agent name stored, a DEVICE event holding the old and new values is returned
        /// in a_fmcDeviceChanged; otherwise that stays null. agentName is never written here,
        /// because SetAgentNameToUserEntry and DeleteAgentNameFromUserEntry handle that column.
        /// </summary>
        internal static bool SetFmcUserEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, FmcGwFmcUser a_actualFmcUserData, out string a_errorMsg, out CALBEREL_Event a_fmcDeviceChanged)
        {
            a_errorMsg = null;
            a_fmcDeviceChanged = null;
            bool res = false;

            if (!ValidateFmcGwData(a_dbAccess, a_fmcGwData, out a_errorMsg))
            {
                return res;
            }

            // The stored user param is compared in serialised form below, so two param arrays
            // count as equal exactly when they serialise to the same string.
            string extendedParam = a_fmcGwData.FmcUser.param.FmcGwFmcUserParamArrayToString();
            // fromName must not be null here. This Replace runs before the try, so a null would
            // throw to the caller. The unescaped value is still the one used in the comparison
            // below.
            string fromName = a_fmcGwData.FmcUser.fromName.Replace("'", "''");

            if (a_actualFmcUserData == null)
            {
                try
                {
                    // A plain INSERT fails when the (lineNumber, gwName) pair already exists,
                    // because of the primary key. The caller must therefore read first and pass in
                    // the stored user.
                    string _sql = $"INSERT INTO '{GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUser)}' ('lineNumber', 'active', 'extension', 'gwName', 'redirectingId', 'fmcNumber', 'fromNumber', 'fromName', 'followMe', 'followMeEnabled', 'softphoneEnabled', 'videoSupported', 'tag', 'extended') " +
                                       $"VALUES('{EscapeSql(a_fmcGwData.FmcUser.lineNumber)}', '{(a_fmcGwData.FmcUser.isActive ? 1 : 0)}', '{EscapeSql(a_fmcGwData.FmcUser.extension)}', '{EscapeSql(a_fmcGwData.name)}', '{EscapeSql(a_fmcGwData.FmcUser.redirectingId)}', '{EscapeSql(a_fmcGwData.FmcUser.fmcNumber)}', " +
                                       $"'{EscapeSql(a_fmcGwData.FmcUser.fromNumber)}', '{fromName}', '{(int)a_fmcGwData.FmcUser.followMe}', '{(a_fmcGwData.FmcUser.isFollowMeEnabled ? 1 : 0)}', '{(a_fmcGwData.FmcUser.isSoftphoneEnabled ? 1 : 0)}', " +
                                       $"'{(a_fmcGwData.FmcUser.isVideoSupported ? 1 : 0)}', '{EscapeSql(a_fmcGwData.FmcUser.tag)}', '{EscapeSql(extendedParam)}');";

                    if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                    {
                        a_fmcGwData.result = Result.error;
                        a_errorMsg = $"Error occurred while -> {_sql}";
                    }
                    else
                    {
                        a_fmcGwData.result = Result.ok;
                        a_fmcGwData.FmcUser.changed = true;
                    }
                }
                catch (Exception ex)
                {
                    res = false;
                    a_fmcGwData.result = Result.error;
                    a_errorMsg = ex.Message;
                }
            }
            else
            {
                // Starting at true means an unchanged user reports success without running any
                // statement, and result and changed are left untouched.
                res = true;
                try
                {
                    // agentName and fmcForwardings are not part of this comparison; forwards are
                    // written separately through SetOrUpdateFmcForwarding.
                    if (a_actualFmcUserData.extension != a_fmcGwData.FmcUser.extension ||
                        a_actualFmcUserData.redirectingId != a_fmcGwData.FmcUser.redirectingId ||
                        a_actualFmcUserData.fmcNumber != a_fmcGwData.FmcUser.fmcNumber ||
                        a_actualFmcUserData.fromNumber != a_fmcGwData.FmcUser.fromNumber ||
                        a_actualFmcUserData.fromName != a_fmcGwData.FmcUser.fromName ||
                        a_actualFmcUserData.followMe != a_fmcGwData.FmcUser.followMe ||
                        a_actualFmcUserData.tag != a_fmcGwData.FmcUser.tag ||
                        a_actualFmcUserData.isActive != a_fmcGwData.FmcUser.isActive ||
                        a_actualFmcUserData.isFollowMeEnabled != a_fmcGwData.FmcUser.isFollowMeEnabled ||
                        a_actualFmcUserData.isSoftphoneEnabled != a_fmcGwData.FmcUser.isSoftphoneEnabled ||
                        a_actualFmcUserData.isVideoSupported != a_fmcGwData.FmcUser.isVideoSupported ||
                        a_actualFmcUserData.param.FmcGwFmcUserParamArrayToString() != extendedParam)
                    {
                        string _sql = $"UPDATE '{GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUser)}' SET 'active' = '{(a_fmcGwData.FmcUser.isActive ? 1 : 0)}', 'extension' = '{EscapeSql(a_fmcGwData.FmcUser.extension)}', 'redirectingId' = '{EscapeSql(a_fmcGwData.FmcUser.redirectingId)}', 'fmcNumber' = '{EscapeSql(a_fmcGwData.FmcUser.fmcNumber)}', " +
                                                                                          $"'fromNumber' = '{EscapeSql(a_fmcGwData.FmcUser.fromNumber)}', 'fromName' = '{fromName}', 'followMe' = '{(int)a_fmcGwData.FmcUser.followMe}', 'followMeEnabled' = '{(a_fmcGwData.FmcUser.isFollowMeEnabled ? 1 : 0)}', " +
                                                                                          $"'softphoneEnabled' = '{(a_fmcGwData.FmcUser.isSoftphoneEnabled ? 1 : 0)}', 'videoSupported' = '{(a_fmcGwData.FmcUser.isVideoSupported ? 1 : 0)}', 'tag' = '{EscapeSql(a_fmcGwData.FmcUser.tag)}', 'extended' = '{EscapeSql(extendedParam)}' " +
                                                                                          $"WHERE gwName = '{EscapeSql(a_fmcGwData.name)}' AND lineNumber = '{EscapeSql(a_fmcGwData.FmcUser.lineNumber)}'";

                        if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                        {
                            a_fmcGwData.result = Result.error;
                            a_errorMsg = $"Error occurred while -> {_sql}";
                        }
                        else
                        {
                            // agentName comes from the stored user, so the event can fire only
                            // when the earlier read filled it, which only the LineNumber lookup
                            // does.
                            if (!string.IsNullOrEmpty(a_actualFmcUserData.agentName))
                            {
                                if (a_actualFmcUserData.isActive != a_fmcGwData.FmcUser.isActive ||
                                    a_actualFmcUserData.isFollowMeEnabled != a_fmcGwData.FmcUser.isFollowMeEnabled)
                                {
                                    // Old values come from the stored user and new values from the
                                    // object. Going from active True to False, for example, gives
                                    // Old-AnyDevice-Enabled True and New-AnyDevice-Enabled False.
                                    a_fmcDeviceChanged = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.DEVICE, nameof(CALBEREL_DbHelper));
                                    a_fmcDeviceChanged.AddHeader("Agent-Name", a_actualFmcUserData.agentName);
                                    a_fmcDeviceChanged.AddHeader("Action", "CHANGED");
                                    a_fmcDeviceChanged.AddHeader("Old-AnyDevice-Enabled", a_actualFmcUserData.isActive.ToString());
                                    a_fmcDeviceChanged.AddHeader("Old-FollowMe-Enabled", a_actualFmcUserData.isFollowMeEnabled.ToString());
                                    a_fmcDeviceChanged.AddHeader("New-AnyDevice-Enabled", a_fmcGwData.FmcUser.isActive.ToString());
                                    a_fmcDeviceChanged.AddHeader("New-FollowMe-Enabled", a_fmcGwData.FmcUser.isFollowMeEnabled.ToString());
                                }
                            }
                            
                            // changed is set on every successful update, whether an event was
                            // built or not.
                            a_fmcGwData.FmcUser.changed = true;
                            a_fmcGwData.result = Result.ok;
                        }
                    }
                }
                catch (Exception ex)
                {
                    res = false;
                    a_fmcGwData.result = Result.error;
                    a_errorMsg = ex.Message;
                }
            }
            return res;
        }

        /// <summary>
        /// Clears the agent name for the line on every gateway at once, because the filter uses
        /// lineNumber only. A null a_actualFmcUserData throws inside the try, and the method
        /// returns false with the exception message.
        /// </summary>
        public static bool DeleteAgentNameFromUserEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGwFmcUser a_actualFmcUserData, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;
            string _sql = "";

            try
            {
                // The agent name is cleared to an empty string, not NULL, and this happens for the
                // lineNumber on every gateway. That still reads as "no agent" in SetFmcUserEntry,
                // because an empty string counts there as no agent name.
                _sql = $"UPDATE '{GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUser)}' SET 'agentName' = '' " +
                       $"WHERE lineNumber = '{EscapeSql(a_actualFmcUserData.lineNumber)}'";

                if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                {
                    a_errorMsg = $"Error occurred while -> {_sql}";
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_errorMsg = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Writes the agent name to every gateway row with this line number. A null agentName is
        /// escaped to null, and interpolation writes it as an empty string, the same value
        /// DeleteAgentNameFromUserEntry writes.
        /// </summary>
        public static bool SetAgentNameToUserEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGwFmcUser a_actualFmcUserData, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;
            string _sql = "";

            try
            {
                _sql = $"UPDATE '{GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUser)}' SET 'agentName' = '{EscapeSql(a_actualFmcUserData.agentName)}' " +
                       $"WHERE lineNumber = '{EscapeSql(a_actualFmcUserData.lineNumber)}'";

                if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                {
                    a_errorMsg = $"Error occurred while -> {_sql}";
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_errorMsg = ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Deletes one user row by gateway and line number. With foreign key enforcement on, the
        /// user's fmcForwardData rows go with it through the cascade. ValidateFmcGwData does not
        /// check FmcUser, so a null FmcUser throws inside the try and is reported as an error.
        /// </summary>
        public static bool DeleteFmcUserEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;

            if (!ValidateFmcGwData(a_dbAccess, a_fmcGwData, out a_errorMsg))
            {
                return false;
            }

            try
            {
                string _sql = $"DELETE FROM '{GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUser)}' WHERE gwName = '{EscapeSql(a_fmcGwData.name)}' AND lineNumber = '{EscapeSql(a_fmcGwData.FmcUser.lineNumber)}'";
                if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                {
                    a_errorMsg = $"Error occurred while -> {_sql}";
                    a_fmcGwData.result = Result.error;
                }
                else
                {
                    a_fmcGwData.result = Result.ok;
                    a_fmcGwData.FmcUser.changed = true;
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_errorMsg = ex.Message;
                a_fmcGwData.result = Result.error;
            }
            return res;
        }

        /// <summary>
        /// Copies a user read from the database onto a_fmcGwData.FmcUser. A null source is not an
        /// error: the target is left as it is and true is returned. agentName is not copied.
        /// </summary>
        public static bool UpdateFmcUserObject(FmcGw a_fmcGwData, FmcGwFmcUser a_actualFmcUserData, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;
            try
            {
                if (a_actualFmcUserData != null)
                {
                    a_fmcGwData.FmcUser.lineNumber = a_actualFmcUserData.lineNumber;
                    a_fmcGwData.FmcUser.isActive = a_actualFmcUserData.isActive;
                    a_fmcGwData.FmcUser.extension = a_actualFmcUserData.extension;
                    a_fmcGwData.FmcUser.redirectingId = a_actualFmcUserData.redirectingId;
                    a_fmcGwData.FmcUser.fmcNumber = a_actualFmcUserData.fmcNumber;
                    a_fmcGwData.FmcUser.fromName = a_actualFmcUserData.fromName;
                    a_fmcGwData.FmcUser.fromNumber = a_actualFmcUserData.fromNumber;
                    a_fmcGwData.FmcUser.followMe = a_actualFmcUserData.followMe;
                    a_fmcGwData.FmcUser.isFollowMeEnabled = a_actualFmcUserData.isFollowMeEnabled;
                    // An inactive line never reports the softphone as enabled: active false with
                    // softphone true is copied as false.
                    a_fmcGwData.FmcUser.isSoftphoneEnabled = a_actualFmcUserData.isActive ? a_actualFmcUserData.isSoftphoneEnabled : false;
                    a_fmcGwData.FmcUser.isVideoSupported = a_actualFmcUserData.isVideoSupported;
                    a_fmcGwData.FmcUser.tag = a_actualFmcUserData.tag;
                    a_fmcGwData.FmcUser.param = a_actualFmcUserData.param;
                    a_fmcGwData.FmcUser.fmcForwardings = a_actualFmcUserData.fmcForwardings;
                }
                res = true;
            }
            catch (Exception ex)
            {
                res = false;
                a_fmcGwData.result = Result.error;
                a_errorMsg += ex.Message;
            }
            return res;
        }

        /// <summary>
        /// Writes each FmcForwarding in the array with INSERT OR REPLACE, so it replaces any stored
        /// forward with the same line, gateway and type. If no transaction is open, one is opened
        /// here and committed in finally, even when some rows failed; inside a caller's transaction
        /// nothing is committed here. Elements that are not FmcForwarding are skipped with a
        /// message. The return value is the outcome of the last statement executed, and false for
        /// an empty array; each object's result holds its own outcome.
        /// </summary>
        public static bool SetOrUpdateFmcForwarding(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, object[] a_fmcForwarding, out string a_errorMsg)
        {
            a_errorMsg = "";
            bool res = false;

            if (!ValidateFmcForwardData(a_dbAccess, a_fmcForwarding, out a_errorMsg))
            {
                return res;
            }

            // Records whether this call owns the transaction, so that it commits only a
            // transaction it opened itself.
            bool doCommit = false;
            
            try
            {
                if (!a_dbAccess.IsTransactionOpen)
                {
                    a_dbAccess.OpenTransaction();
                    doCommit = true;
                }
                
                foreach (var fwd in a_fmcForwarding)
                {
                    string _sql = "";
                    FmcForwarding fmcForwarding;
                    // The as cast gives null both for null elements and for other types, and the
                    // continue keeps both out of the statement building.
                    if ((fmcForwarding = fwd as FmcForwarding) == null)
                    {
                        a_errorMsg += "{0} is not a FmcForwarding object\r\n";
                        continue;
                    }

                    try
                    {
                        // Serialised before the number mapping. A failure here lands in the
                        // per-forward catch and marks only this forward as failed.
                        string extendedParam = fmcForwarding.param.FmcForwardParamArrayToString();
                        string internalNr = "";
                        // This chooses what goes into numberInt: "dnd" for a dnd forward with
                        // internOn set; otherwise "campon" or "reject" when internOn is combined
                        // with that flag; otherwise the number itself, but only when internOn is
                        // set. Without internOn the column is stored as an empty string, whatever
                        // numberInt holds.
                        if (fmcForwarding.type == ForwardingType.dnd && fmcForwarding.state.HasFlag(ForwardState.internOn))
                        {
                            internalNr = "dnd";
                        }
                        else if (fmcForwarding.state.HasFlag(ForwardState.internOn) && fmcForwarding.state.HasFlag(ForwardState.internCampOn))
                        {
                            // Example: a forward that is not dnd, with state
                            // internOn|internCampOn, stores campon even when numberInt is set, so
                            // the number itself is not stored for that row.
                            internalNr = "campon";
                        }
                        else if (fmcForwarding.state.HasFlag(ForwardState.internOn) && fmcForwarding.state.HasFlag(ForwardState.internReject))
                        {
                            internalNr = "reject";
                        }
                        else if (fmcForwarding.state.HasFlag(ForwardState.internOn) && !string.IsNullOrEmpty(fmcForwarding.numberInt))
                        {
                            internalNr = fmcForwarding.numberInt;
                        }

                        // The same mapping applies to numberExt, using the externOn, externCampOn
                        // and externReject flags. Without externOn the column is stored empty.
                        string externalNr = "";
                        if (fmcForwarding.type == ForwardingType.dnd && fmcForwarding.state.HasFlag(ForwardState.externOn))
                        {
                            externalNr = "dnd";
                        }
                        else if (fmcForwarding.state.HasFlag(ForwardState.externOn) && fmcForwarding.state.HasFlag(ForwardState.externCampOn))
                        {
                            externalNr = "campon";
                        }
                        else if (fmcForwarding.state.HasFlag(ForwardState.externOn) && fmcForwarding.state.HasFlag(ForwardState.externReject))
                        {
                            externalNr = "reject";
                        }
                        else if (fmcForwarding.state.HasFlag(ForwardState.externOn) && !string.IsNullOrEmpty(fmcForwarding.numberExt))
                        {
                            externalNr = fmcForwarding.numberExt;
                        }

                        // The key columns come from the forward's own lineName and gwName, so each
                        // forward must carry both. time is written as its integer text.
                        _sql = string.Format("INSERT OR REPLACE INTO '{0}' ({1}) VALUES('{2}', '{3}', '{4}', '{5}', '{6}', '{7}', '{8}');",
                            GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUserForward),
                            "'lineNumber', 'gwName', 'forwardType', 'numberInt', 'numberExt', 'time', 'extended'",
                            EscapeSql(fmcForwarding.lineName),
                            EscapeSql(fmcForwarding.gwName),
                            (int)fmcForwarding.type,
                            EscapeSql(internalNr),
                            EscapeSql(externalNr),
                            fmcForwarding.time,
                            EscapeSql(extendedParam));

                        if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                        {
                            fmcForwarding.result = Result.error;
                            // A failed statement replaces any earlier message, while the catch
                            // below appends to it.
                            a_errorMsg = $"Error occurred while -> {_sql}";
                        }
                        else
                        {
                            fmcForwarding.changed = true;
                            fmcForwarding.result = Result.ok;
                        }
                    }
                    catch (Exception ex)
                    {
                        res = false;
                        // fmcForwarding is not null here, because the continue above skipped nulls
                        // and other types.
                        fmcForwarding.result = Result.error;
                        a_errorMsg = $"{a_errorMsg}\r\n{ex.Message}";
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-forward handling, such as OpenTransaction
                // throwing. In that case doCommit is still false, and nothing is committed.
                a_errorMsg = $"{a_errorMsg}\r\n{ex.Message}";
                //Do nothing we have done our best
            }
            finally
            {
                if (doCommit)
                {
                    try
                    {
                        // Commits even when some forwards failed, so the rows that did succeed
                        // stay written.
                        a_dbAccess.Commit();
                    }
                    catch (Exception ex)
                    {
                        a_errorMsg = $"{a_errorMsg}\r\n{ex.Message}";
                        //Do nothing we have done our best
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Removes every forward of the given line number, of every type and on every gateway, not
        /// just the forward this object describes; only lineName is taken from it. Wrapping it in
        /// an array means the validator checks only the executor here.
        /// </summary>
        public static bool DeleteFmcForwarding(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcForwarding a_fmcForwarding, out string a_errorMsg)
        {
            a_errorMsg = null;
            bool res = false;

            if (!ValidateFmcForwardData(a_dbAccess, new object[] { a_fmcForwarding }, out a_errorMsg))
            {
                return res;
            }

            try
            {
                string _sql = string.Format("DELETE FROM '{0}' WHERE lineNumber = '{1}'", GetStringOfTable(CALBEREL_DbDefaults.Table.FmcUserForward), EscapeSql(a_fmcForwarding.lineName));
                if (!(res = a_dbAccess.ExecuteWithoutResult(_sql)))
                {
                    a_errorMsg = $"Error occurred while -> {_sql}";
                    a_fmcForwarding.result = Result.error;
                }
                else
                {
                    a_fmcForwarding.result = Result.ok;
                    a_fmcForwarding.changed = true;
                }
            }
            catch (Exception ex)
            {
                res = false;
                a_errorMsg = ex.Message;
                a_fmcForwarding.result = Result.error;
            }
            return res;
        }

        /// <summary>
        /// Reads the dial plan row for a profile name. Returns true only when exactly one row
        /// matches; zero rows, several rows and a failed query all return false, with different
        /// messages. An exception leaves res false and reports its message.
        /// </summary>
        public static bool GetCnoDataEntry(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, string a_profileName, out DataRow a_dataResult, out string a_errorMsg)
        {
            a_dataResult = null;
            a_errorMsg = null;
            bool res = false;

            if (string.IsNullOrEmpty(a_profileName))
            {
                a_errorMsg = "a_profileName may not be null or empty";
                return res;
            }

            if (!ValidDbExecutor(a_dbAccess, out a_errorMsg))
            {
                return res;
            }

            try
            {
                string _sql = string.Format("SELECT * FROM {0} WHERE gwName = '{1}'", GetStringOfTable(CALBEREL_DbDefaults.Table.CnoData), EscapeSql(a_profileName));
                if (!(res = a_dbAccess.ExecuteWithResult(_sql, out DataTable _dataTable)))
                {
                    a_errorMsg = $"Error occurred while -> {_sql}";
                    return res;
                }

                if (_dataTable.Rows.Count != 1)
                { 
                    res = false;
                    a_errorMsg = $"The number of Rows must be 1";
                    return res;
                }
                else
                {
                    a_dataResult = _dataTable.Rows[0];
                    res = true;
                    return res;
                }
                
            }
            catch (Exception ex)
            {
                a_errorMsg = ex.Message;
            }
            return res;
        }

        #endregion

        #region Conference helpers
        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal: a'b becomes a''b.
        /// Null stays null, and string.Format or interpolation then renders it as an empty string,
        /// so a null field is stored as '' rather than NULL.
        /// </summary>
        private static string EscapeSql(string a_value)
        {
            return a_value?.Replace("'", "''");
        }

        /// <summary>
        /// First check in every database method: the executor must exist and report IsOpen. On
        /// success a_errorMsg is reset to null.
        /// </summary>
        private static bool ValidDbExecutor(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, out string a_errorMsg)
        {
            if (a_dbAccess == null || !a_dbAccess.IsOpen)
            {
                a_errorMsg = "\"a_dbExecutor\" may not be null and must be open!!";
                return false;
            }
            a_errorMsg = null;
            return true;
        }

        /// <summary>
        /// Checks only the executor and that the gateway object exists. Fields such as name or
        /// FmcUser are not checked, so methods that read FmcUser can still fail inside their try.
        /// </summary>
        private static bool ValidateFmcGwData(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_fmcGwData, out string a_errorMsg)
        {
            if (!ValidDbExecutor(a_dbAccess, out a_errorMsg))
            {
                return false;
            }

            if (a_fmcGwData == null)
            {
                a_errorMsg = "\"a_fmcGsData\" may not be null!";
                return false;
            }
            a_errorMsg = null;
            return true;
        }

        /// <summary>
        /// Checks the executor and that the array exists. An empty array passes, and each element
        /// is checked one by one in the caller's loop.
        /// </summary>
        private static bool ValidateFmcForwardData(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, object[] a_fmcForwardData, out string a_errorMsg)
        {
            if (!ValidDbExecutor(a_dbAccess, out a_errorMsg))
            {
                return false;
            }

            if (a_fmcForwardData == null)
            {
                a_errorMsg = "\"a_fmcForwardData\" may not be null!";
                return false;
            }
            a_errorMsg = null;
            return true;
        }
        /// <summary>
        /// Reads a boolean from an SQLite integer column, which can arrive as long or int. Only
        /// exactly 1 is true; 2, DBNull, the string "1" and null all give false.
        /// </summary>
        public static bool ReadBool(object a_value)
        {
            if (a_value is long val)
            {
                return val == 1;
            }
            if (a_value is int ival)
            {
                return ival == 1;
            }
            return false;
        }
        /// <summary>
        /// Counterpart of ReadBool: true is written as 1 and false as 0.
        /// </summary>
        public static int WriteBool(bool a_value)
        {
            return a_value ? 1 : 0;
        }
        /// <summary>
        /// An INTEGER column arrives as a long, while text is parsed. Anything else, such as
        /// DBNull, falls back to FORBID_MULTIJOIN rather than to no flags.
        /// </summary>
        public static ConfMemberExtendedFlags ReadExFlags(object a_value)
        {
            if (a_value is long val)
            {
                // The unchecked cast keeps only the low 32 bits of the long. A stored 0 is a valid
                // integer and reads back as no flags; the FORBID_MULTIJOIN fallback applies only
                // to values that are neither long nor integer text.
                return (ConfMemberExtendedFlags)(int)val;
            }
            if (a_value is string strVal)
            {
                return ReadExFlags(strVal);
            }

            return ConfMemberExtendedFlags.FORBID_MULTIJOIN;
        }
        /// <summary>
        /// Text that is not an integer, including null or empty text, also gives FORBID_MULTIJOIN.
        /// </summary>
        public static ConfMemberExtendedFlags ReadExFlags(string a_value)
        {
            if (int.TryParse(a_value, out var val))
            {
                return (ConfMemberExtendedFlags)val;
            }

            return ConfMemberExtendedFlags.FORBID_MULTIJOIN;
        }
        /// <summary>
        /// Only the SOLO_CONFMEMBER and LAST_CONFMEMBER bits are persisted; every other flag is
        /// dropped on write. The result for SOLO_CONFMEMBER, for example, is just that flag's value.
        /// </summary>
        public static int WriteExFlags(ConfMemberExtendedFlags a_flags)
        {
            return (int)a_flags & (int)(ConfMemberExtendedFlags.SOLO_CONFMEMBER | ConfMemberExtendedFlags.LAST_CONFMEMBER);
        }
        #endregion
    }
}
