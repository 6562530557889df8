/*
 * Resets the call-center state in a fixed order. It empties the tiers, members and agents tables
 * in one transaction, deletes the queue and dialplan config files, clears the queue-data sound
 * directory, and blanks every FreeSWITCH global variable whose name ends in IsAvailable. The DB,
 * sound and global-variable steps each catch their own errors, so a failure there is logged or
 * reported and the next step still runs. A shared pair of stopwatches times each step and the
 * whole run. The command answers +OK at the end, or -ERR with the exception if one escapes the
 * per-step handlers.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;

using FreeSWITCH;
using FreeSWITCH.Native;

using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;

using FsCALBEREL_Modules.Helper;
using FsCALBEREL_Modules.DB;


namespace FsCALBEREL_Modules
{
    /// <summary>
    /// Runs as a FreeSWITCH API command through IApiPlugin; the argument string is never read.
    /// </summary>
    public class CALBEREL_CleanUpCallcenter : IApiPlugin
    {
        /// <summary>
        /// Each config file gets up to three delete attempts with 250 ms pauses between them, so a
        /// file that stays locked costs about 500 ms of sleep before it counts as a failure.
        /// </summary>
        private const int DeleteAttempts = 3;
        private const int DeleteRetryDelayMs = 250;

        public void Execute(ApiContext a_context)
        {
            try
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Removing config START");
                // totalWatch covers the whole run; stepTime is restarted by LogStepDone, so each
                // step's figure covers only the time since the previous step ended.
                Stopwatch totalWatch = Stopwatch.StartNew();
                Stopwatch stepTime = Stopwatch.StartNew();

                // Local function that captures stepTime: it logs the elapsed milliseconds for the
                // named step, then restarts the watch; e.g. a DB step of 40 ms logs "Clean DB done
                // in 40 ms" and the next step counts from 0.
                void LogStepDone(string a_step)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: " + a_step + " done in " + stepTime.ElapsedMilliseconds + " ms");
                    stepTime.Restart();
                }

                // The base directory is joined to each config path below by plain string
                // concatenation, with no separator added.
                string sBaseDir = CALBEREL_Helper.GetFsBaseDir();

                #region Clean DB

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Clean DB");

                try
                {
                    using (var db = CALBEREL_SQLite_Executor.CallcenterDb.AccessDatabase())
                    {
                        if (db.IsOpen)
                        {
                            // All three deletes share one transaction; a failed DELETE is only
                            // logged and Commit still runs, so the tables that were cleared stay
                            // cleared.
                            db.OpenTransaction();

                            foreach (var table in new[] { "tiers", "members", "agents" })
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, $"CALLCENTER: Clean DB table - {table}");
                                // Table names come only from the fixed array above and are quoted
                                // into the SQL text.
                                if (!db.ExecuteWithoutResult($"DELETE FROM '{table}'"))
                                {
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"CALLCENTER: Failed to clean DB table - {table}");
                                }
                            }

                            db.Commit();
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"CALLCENTER: Unable to clean DB - not open");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any DB exception, including one thrown while opening, is logged as a warning
                    // and the file steps still run.
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"CALLCENTER: Failed to clean DB, continuing with config files - {ex.Message}");
                }

                LogStepDone("Clean DB");

                #endregion Clean DB

                // Counts files left after all retries, summed over the queue and dialplan folders;
                // it only triggers a warning and never turns the reply into -ERR.
                int deleteFailures = 0;

                #region Queues

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Removing queues");

                // Only files directly in the folder are deleted and subfolders are left. An
                // exception from listing the folder is not caught here and goes to the outer
                // catch, which skips sounds and global variables.
                string sFilePath = sBaseDir + CALBEREL_SetConfigXML.GetConfPath(CALBEREL_SetConfigXML.ConfigType.CALLCENTER_SETQUEUE);
                if (Directory.Exists(sFilePath))
                {
                    deleteFailures += DeleteAllFiles(sFilePath);
                }

                #endregion Queues

                #region dialplans

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Removing dialplans");

                sFilePath = sBaseDir + CALBEREL_SetConfigXML.GetConfPath(CALBEREL_SetConfigXML.ConfigType.CALLCENTER_SETDIALPLAN);
                if (Directory.Exists(sFilePath))
                {
                    deleteFailures += DeleteAllFiles(sFilePath);
                }

                if (deleteFailures > 0)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"CALLCENTER: {deleteFailures} config file(s) could not be deleted, continuing with sounds");
                }

                LogStepDone("Removing queues and dialplans");

                #endregion dialplans

                #region sounds

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Removing sounds");
                try
                {
                    // Unlike the config folders, subfolders here are deleted recursively first,
                    // then the top-level files; the sound directory itself stays. The first
                    // exception ends this step and leaves later entries in place.
                    string sound_dir = sBaseDir + CALBEREL_SetConfigXML.GetConfPath(CALBEREL_SetConfigXML.ConfigType.CALLCENTER_CLEANQUEUEDATA);
                    if (Directory.Exists(sound_dir))
                    {
                        foreach (var _dir in Directory.GetDirectories(sound_dir))
                        {
                            Directory.Delete(_dir, true);
                        }

                        foreach (var _file in Directory.GetFiles(sound_dir))
                        {
                            File.Delete(_file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception text goes to the response, but the remaining steps still run
                    // and the response later also receives +OK.
                    a_context.Stream.Write($"-ERR {ex}");
                }

                LogStepDone("Removing sounds");

                #endregion sounds

                #region global vars

                // remove global vars
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Removing global callcenter variables");

                try
                {
                    var lApi = new Api(null);
                    // The output of global_getvar is split into lines of the form name=value, one
                    // per global variable.
                    string[] response = lApi.ExecuteString("global_getvar").Split('\n');
                    foreach (string line in response)
                    {
                        // Matches lines whose name ends in IsAvailable and whose value is
                        // non-empty; e.g. "q1IsAvailable=true" yields group 1 "q1IsAvailable" and
                        // sends "global_setvar q1IsAvailable=". A variable blanked this way no
                        // longer matches on a later run.
                        Match m = m_globalVarExp.Match(line);
                        if (m.Success)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, $"CALLCENTER: Remove global var " + m.Groups[1]);
                            // The variable is set to an empty value rather than removed, and the
                            // reply of global_setvar is discarded.
                            _ = lApi.ExecuteString("global_setvar " + m.Groups[1] + "=");
                        }
                    }
                }
                catch (Exception ex)
                {
                    a_context.Stream.Write($"-ERR {ex}");
                }

                LogStepDone("Removing global callcenter variables");

                #endregion global vars

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "CALLCENTER: Removing config END after " + totalWatch.ElapsedMilliseconds + " ms");
                a_context.Stream.Write("+OK");
            }
            catch (Exception ex)
            {
                // Reached for exceptions outside the per-step handlers, such as listing a config
                // folder; the full exception text, stack trace included, follows -ERR.
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, $"CALLCENTER: Removing config ERROR");
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
                a_context.Stream.Write($"-ERR {ex}");
            }
        }

        /// <summary>
        /// Tries to delete each top-level file in a_path up to DeleteAttempts times and returns how
        /// many could not be deleted. Per-file errors never leave this method; only
        /// Directory.GetFiles can throw.
        /// </summary>
        private static int DeleteAllFiles(string a_path)
        {
            int failures = 0;

            foreach (var item in Directory.GetFiles(a_path))
            {
                // The break leaves the retry loop after the first successful delete; after the
                // last failed attempt the file is counted and the loop ends without sleeping.
                for (int attempt = 1; attempt <= DeleteAttempts; attempt++)
                {
                    try
                    {
                        File.Delete(item);
                        break;
                    }
                    catch (Exception ex)
                    {
                        if (attempt < DeleteAttempts)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, $"CALLCENTER: Delete of '{item}' failed (attempt {attempt}/{DeleteAttempts}), retrying - {ex.Message}");
                            Thread.Sleep(DeleteRetryDelayMs);
                        }
                        else
                        {
                            failures++;
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"CALLCENTER: Failed to delete '{item}' after {DeleteAttempts} attempts - {ex.Message}");
                        }
                    }
                }
            }

            return failures;
        }

        /// <summary>
        /// Background execution is rejected; only the synchronous API form works.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The regex is compiled once per instance and used only by the global-variable step in
        /// Execute.
        /// </summary>
        private Regex m_globalVarExp = new Regex(@"^(.+IsAvailable)=.+$", RegexOptions.Compiled);
    }

}
