/*
 * Looks up a line number's extended user data in the fmcUserData table, parses it into a
 * dictionary and copies the Clip, ClipIntern and ClipMode entries onto the call as channel
 * variables. Run reads the line number from the application arguments, calls
 * TryGetExtendedUserDataFromDb, and then sets only the variables whose values are non-empty. The
 * lookup opens its own database access for each call and needs exactly one matching row.
 */
using FreeSWITCH;
using System;
using System.Data;
using System.Collections.Generic;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using AppContext = FreeSWITCH.AppContext;
namespace FsCALBEREL_Modules
{
    /// <summary>
    /// Plug-in that copies a line's stored caller-ID settings onto the current call as the channel
    /// variables calberel_clip, calberel_clip_intern and calberel_clip_mode.
    /// </summary>
    public class CALBEREL_SetClipInfoOnChannel : IAppPlugin
    {
        public void Run(AppContext context)
        {
            string lineAddr = context.Arguments;

            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.INFO, "Set CLIP info for the lineNo " + lineAddr);

            // An empty argument ends the call before any database access, although the INFO line
            // above has already logged it.
            if (string.IsNullOrEmpty(lineAddr))
            {
                Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The argument 'lineNumber' is missing!");
                return;
            }
            // These stay empty when the lookup fails or a key is absent, so the final log shows
            // blanks and no variable is set.
            string calberel_clip = "", calberel_clip_intern = "", calberel_clip_mode = "";
            if (TryGetExtendedUserDataFromDb(lineAddr, out Dictionary<string, string> extended))
            {                
                foreach (KeyValuePair<string, string> ext in extended)
                {
                    // Keys match case-sensitively, and any other key in the extended data is
                    // ignored.
                    switch(ext.Key)
                    {
                        case "Clip": 
                            calberel_clip = ext.Value;
                            break;
                        case "ClipIntern":
                            calberel_clip_intern = ext.Value;
                            break;
                        case "ClipMode":
                            calberel_clip_mode = ext.Value;
                            break;
                    }
                }


                // Empty values are skipped rather than written, so a variable already on the
                // channel keeps its value.
                if (!string.IsNullOrEmpty(calberel_clip))
                {
                    context.Session.SetVariable("calberel_clip", calberel_clip);
                }
                if (!string.IsNullOrEmpty(calberel_clip_intern))
                {
                    context.Session.SetVariable("calberel_clip_intern", calberel_clip_intern);
                }
                if (!string.IsNullOrEmpty(calberel_clip_mode))
                {
                    context.Session.SetVariable("calberel_clip_mode", calberel_clip_mode);
                }

            }
            // This runs whether or not the lookup succeeded.
            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.INFO, $"Set for user {lineAddr} calberel_clip:{calberel_clip}; calberel_clip_intern:{calberel_clip_intern}; calberel_clip_mode:{calberel_clip_mode};");
        }

        /// <summary>
        /// Returns true only when one distinct extended value is found and parses into a
        /// dictionary; on false, the caller ignores extended.
        /// </summary>
        private bool TryGetExtendedUserDataFromDb(string lineAddr, out Dictionary<string, string> extended)
        {
            extended = null;
            DataRow result = null;
            try
            {

                // Single quotes are doubled, so a line number like 12'3 becomes '12''3' and stays
                // one SQL literal. DISTINCT makes several rows with the same extended text count
                // as one.
                string sql = $"SELECT DISTINCT extended FROM fmcUserData WHERE lineNumber='{lineAddr.Replace("'", "''")}'";
                Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.NOTICE, sql);
                using (DbAccess db = CALBERELDb.AccessDatabase())
                {
                    if (db.IsOpen && db.ExecuteWithResult(sql, out DataTable dataTable))
                    {
                        // Two or more different extended values for one line number are treated as
                        // ambiguous and rejected.
                        if (dataTable.Rows.Count > 1)
                        {
                            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.ERROR, "The DB query get more like one user for the lineNumber " + lineAddr + "!");
                            return false;
                        }
                        if (dataTable.Rows.Count == 0)
                        {
                            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.NOTICE, "The DB query returns no user for the lineNumber " + lineAddr + "!");
                            return false;
                        }
                        result = dataTable.Rows[0];
                    }
                }

                // The cast expects a string column, so a database null throws and is handled by
                // the catch below.
                if (!Helper.CALBEREL_Helper.TryGetDictionaryFromString((string)result["extended"], out extended))
                {
                    Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.NOTICE, "Extended user data for lineNumber " + lineAddr + " are empty!");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from database access, the cast or parsing are logged here and turn
                // into a false result.
                Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), ex);
            }

            return false;

        }
    }
}
