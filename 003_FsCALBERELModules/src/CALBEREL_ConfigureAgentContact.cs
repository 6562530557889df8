/*
 * Handles an API command that points a callcenter agent's contact at a line, or clears it. Execute
 * splits the arguments into a line number, then either "remove" or an agent name, then an optional
 * timeout. It then opens the database, looks up the user entry stored for the line, updates the
 * agent name on it, and issues a callcenter_config agent set contact command through the
 * FreeSWITCH Api. Success writes "+OK" to the context stream, while validation failures, lookup
 * failures and exceptions end at the Error label with "-ERR" plus the message held in answer.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using FreeSWITCH;
using FreeSWITCH.Native;
using FsCALBEREL_Modules.DB;
using FsCALBEREL_Modules.Helper;

using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using static FsCALBEREL_Modules.Helper.CALBEREL_Log;

namespace FsCALBEREL_Modules
{
    /// <summary>
    /// CALBEREL_ConfigureAgentContact lineNumber [remove | agentName] [leg_timeout]
    /// </summary>
    public class CALBEREL_ConfigureAgentContact : IApiPlugin
    {
        //-----------------------------------------------------
        #region public functions
        /// <summary>
        /// CALBEREL_ConfigureAgentContact lineNumber [remove | agentName] [leg_timeout]
        /// </summary>
        /// <param name="a_context"></param>
        public void Execute(ApiContext a_context)
        {
            // The error branches and the catch block all share answer, and the helpers fill it
            // through out parameters, so the final -ERR line carries their message.
            var answer = "";

            try
            {
                // Empty entries are dropped, so "1001  alice" with two spaces still yields exactly
                // two arguments.
                var args = a_context.Arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                // line number and agent name are needed
                if (args.Length < 2)
                {
                    CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, answer = "The argument list must have a size of 2 or higher!");
                    goto Error;
                }

                var lineNo = args[0];

                var removeRequest = false;
                var agentContact = "";

                // The match ignores case, so "Remove" or "REMOVE" also selects the removal path
                // instead of naming an agent.
                if (args[1].ToLower() == "remove")
                {
                    removeRequest = true;
                }
                else
                {
                    agentContact = args[1];
                }

                // The default of 30 seconds is replaced only when there are exactly three
                // arguments and the third parses as an int. For example, "200" clamps to 90, "2"
                // to 4, and "abc" keeps 30.
                var agentTimeoutInS = "30";

                if (args.Length == 3 && int.TryParse(args[2], out var requestedTimeout))
                {
                    agentTimeoutInS = Math.Clamp(requestedTimeout, 4, 90).ToString();
                }

                // Leaving the using block, whether by return, goto Error or an exception, disposes
                // the database handle.
                using (var db = CALBERELDb.AccessDatabase())
                {
                    if (db.IsOpen == false)
                        throw new ApplicationException("DB is not open!");

                    FmcGwFmcUser fmcGwFmcUser = null;

                    // This query object carries only the line number, which GetFmcUserEntry uses
                    // as its lookup key.
                    var fmcGw = new FmcGw
                    {
                        FmcUser = new FmcGwFmcUser
                        {
                            lineNumber = lineNo
                        }
                    };

                    // If the lookup fails, agentContact stays empty. A failed delete is only
                    // logged, and the path still returns "+OK" after sending the command.
                    if (removeRequest)
                    {
                        var removeExeApi = new Api(null);

                        // The agent whose contact is cleared is the one stored for the line.
                        if (CALBEREL_DbHelper.GetFmcUserEntry(db, fmcGw, out fmcGwFmcUser, out answer, CALBEREL_DbHelper.GetFMCUserEntryFrom.LineNumber, true) && fmcGwFmcUser != null)
                            agentContact = fmcGwFmcUser.agentName;

                        if (CALBEREL_DbHelper.DeleteAgentNameFromUserEntry(db, fmcGw.FmcUser, out answer) == false)
                            CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, $"Could not remove the agent name from the line '{fmcGw.FmcUser.lineNumber}'! errorMsg '{answer}'!");

                        // Setting the contact to an empty quoted string clears the agent's contact
                        // in the callcenter configuration.
                        var removeAgentCommandString = $"callcenter_config agent set contact {agentContact} ''";
                        CALBEREL_Log.WriteLine(FileInfo(), LogLevel.NOTICE, removeAgentCommandString);

                        var removeAgentCommandResult = removeExeApi.ExecuteString(removeAgentCommandString);
                        CALBEREL_Log.WriteLine(FileInfo(), LogLevel.NOTICE, removeAgentCommandResult);

                        a_context.Stream.Write("+OK");
                        return;
                    }

                    if (CALBEREL_DbHelper.GetFmcUserEntry(db, fmcGw, out fmcGwFmcUser, out answer, CALBEREL_DbHelper.GetFMCUserEntryFrom.LineNumber, true) == false)
                    {
                        CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, answer);
                        goto Error;
                    }

                    if (fmcGwFmcUser == null)
                    {
                        CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, "FmcUser not found");
                        goto Error;
                    }

                    // The extension is the default target. Only a param named AgentContactAsE164
                    // whose value is exactly "true" switches the target to the line number.
                    var contactTarget = fmcGwFmcUser.extension;

                    if (fmcGwFmcUser.param != null)
                    {
                        var agentContactAsE164 = fmcGwFmcUser.param.FirstOrDefault(x => x.name == "AgentContactAsE164");

                        if (agentContactAsE164 != null && agentContactAsE164.value == "true")
                        {
                            CALBEREL_Log.WriteLine(FileInfo(), LogLevel.NOTICE, "Set line number as contact target '" + fmcGwFmcUser.lineNumber + "'");
                            contactTarget = fmcGwFmcUser.lineNumber;
                        }
                    }

                    // Doubled braces produce literal braces, and the ${...} references are left
                    // for FreeSWITCH to expand when the leg is originated. For example, the name
                    // gw1 gives
                    // {calberel_agent_profile=gw1,calberel_redirecting_id=${calberel_redirecting_id},...}.
                    var sipRedirectHeaderHandling = $"{{calberel_agent_profile={fmcGw.name},calberel_redirecting_id=${{calberel_redirecting_id}},calberel_diversion=${{calberel_diversion}},calberel_recording=${{calberel_recording}}}}";

                    // With a timeout of 30, extension 200 and name gw1, this gives
                    // {...}[leg_timeout=30]loopback/200/gw1/XML, which dials 200 in the XML
                    // dialplan context gw1.
                    var correctAgentContact = $"{sipRedirectHeaderHandling}[leg_timeout={agentTimeoutInS}]loopback/{contactTarget}/{fmcGw.name}/XML";

                    CALBEREL_Log.WriteLine(FileInfo(), LogLevel.NOTICE, $"Contact {correctAgentContact} for agent {agentContact}");

                    var exeApi = new Api(null);

                    // The database is written only when the stored agent name is missing or
                    // differs. A failed write jumps to Error before the callcenter contact is
                    // changed.
                    if (String.IsNullOrEmpty(fmcGwFmcUser.agentName) || fmcGwFmcUser.agentName != agentContact)
                    {
                        fmcGwFmcUser.agentName = agentContact;

                        if (CALBEREL_DbHelper.SetAgentNameToUserEntry(db, fmcGwFmcUser, out answer) == false)
                        {
                            CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, $"Could not set agent name '{agentContact}' to line '{fmcGwFmcUser.lineNumber}'! errorMsg '{answer}'!");
                            goto Error;
                        }
                    }

                    var agentCommandString = $"callcenter_config agent set contact {agentContact} {correctAgentContact}";

                    var agentCommandResult = exeApi.ExecuteString(agentCommandString);

                    CALBEREL_Log.WriteLine(FileInfo(), LogLevel.NOTICE, agentCommandResult);

                    a_context.Stream.Write("+OK");
                    return;
                }
            }
            catch (Exception exc)
            {
                CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, answer = exc.Message);
            }

        // Control reaches this label from each goto and by falling out of the catch block.
        Error:
            a_context.Stream.Write("-ERR " + answer);
        }

        /// <summary>
        /// Nothing is written to the context stream here; the call is only logged.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            CALBEREL_Log.WriteLine(FileInfo(), LogLevel.ERROR, "Not implemented");
        }
        #endregion
    }
}
