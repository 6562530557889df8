/*
 * Exposes number conversion as an API command. Execute logs the call, answers help requests and
 * parses the argument string into a dictionary. It then hands that dictionary, together with an
 * opened CALBEREL database, to CNO_Service.GetConvertedNumber. A non-blank result is written to
 * the response; a parse error, an exception or a blank result all end in an error log entry and an
 * empty response.
 */
using System;
using System.Collections.Generic;
using FreeSWITCH;
using FsCALBEREL_Modules.CNO_lib;
using FsCALBEREL_Modules.DB;


namespace FsCALBEREL_Modules
{
    /// <summary>
    /// API command that converts a number with the CNO rules of a gateway or profile, reading those
    /// rules from the CALBEREL database.
    /// </summary>
    public class CALBEREL_CnoService : IApiPlugin
    {

        /// <summary>
        /// Lists the accepted keys and their documented defaults; it is written as is, without a
        /// +OK prefix.
        /// </summary>
        private string HelpText =
            $"\nUsage:\n" +
            $"\t{Helper.CALBEREL_Helper.GetXccCALBERELModule()} CALBEREL_CnoService profile:|GW_OR_PROFILE_NAME]|[number:|ANY_NUMBER]|[outtype:|NUMBER_TYPE]|[dialable:|true]|[location:|true]|[matchreplace:|false]|[numberrole:|caller]|[direction:|inbound\n" +
            $"\n" +
            $"Description:\n" +
            $"\tParameter seperator \t']|['\n" +
            $"\tKey- value- separator \t':|'\n\n" +
            $"\tprofile:|\tThe name of the sofia profile or the gateway to the sofia profile.\n\n" +
            $"\tnumber:|\tThe number to convert, or 'main', or 'rules'\n" +
            $"\t\tmain\tReturn the main number generated of the CNO service for the SIP Gateway.\n" +
            $"\t\trules\tReturn the CNO service rules for the SIP Gateway.\n\n" +
            $"\touttype:|\tThe number format as return value.\n" +
            $"\t\t\tValid is e164 (default), canonical, international, national, regional, extension.\n\n" +
            $"\tdialable:|\tGet the return valus as dialable number, default is false\n" +
            $"\t\t\tValid is true or false. For the NUMBER_TYPE e164 and canonical this value will be ignored.\n\n" +
            $"\tlocation:|\tGet the number and the location seperated by a pipe \"12345|intern\" possible result is \"intern\" or \"extern\".\n" +
            $"\t\t\tValid is true or false, default is false.\n\n" +
            $"\tmatchreplace:|\tUse the MatchReplaceString of the SipGateway table for a possible number conversion.\n" +
            $"\t\t\tValid is true or false, default is false.\n" +
            $"\tnumberrole:|\tIs the number a 'caller', or 'callee' number.\n" +
            $"\t\t\tValid values are 'caller', or 'callee'. The default value is callee.\n" +
            $"\tdirection:|\tIs the direction of the call leg.\n" +
            $"\t\t\tValid values are 'inbound', or 'outbound'. The default value is inbound.\n" +
            $"\n";
        public void Execute(ApiContext a_context)
        {
            Dictionary<string, string> argList = null;

            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Info, "Arguments:{0} EventType:{1}", a_context.Arguments, (a_context.Event == null ? @"<none>" : a_context.Event.GetEventType()));

            // The help check is case-insensitive, unlike CALBEREL_CleanUpFolder.
            if (a_context.Arguments.ToLower() == "help" || a_context.Arguments.ToLower() == "--help" || a_context.Arguments.ToLower() == "-h")
            {
                a_context.Stream.Write(HelpText);
                return;
            }

            try
            {
                // A null dictionary means the argument string could not be parsed; the helper's
                // error is logged and the empty reply below follows.
                if ((argList = Helper.CALBEREL_Helper.ArgumentlistToDictionary(a_context.Arguments, out string sError)) == null)
                {
                    Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Error, sError);
                }
                else
                {
                    string result = string.Empty;

                    // The database handle is disposed right after the conversion, before the
                    // result is written.
                    using (var oDB = CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase())
                    {
                        result = CNO_Service.GetConvertedNumber(argList, oDB);
                    }

                    // A whitespace-only result counts as a failure and falls through to the empty
                    // reply.
                    if(!String.IsNullOrWhiteSpace(result))
                    {
                        a_context.Stream.Write(result);
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), ex);
            }

            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Error, "Return empty result!");
            // Every failure returns an empty string rather than -ERR, so callers must test for an
            // empty reply.
            a_context.Stream.Write(string.Empty);
        }

        /// <summary>
        /// Background calls only log an error and return without output, while the other commands
        /// in this namespace throw NotSupportedException.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            Helper.CALBEREL_Log.WriteLine(Helper.CALBEREL_Log.FileInfo(), LogLevel.Error, "Not implemented");
        }
    }
}
