/*
 * API command that answers whether a line number should also ring its softphone. It takes exactly
 * one whitespace-separated argument and queries active fmcUserData rows with that lineNumber. It
 * writes "true" only when exactly one row matches and both followMeEnabled and softphoneEnabled
 * convert to true. Zero or several rows, empty or extra arguments, a failed query or an exception
 * all answer "false", and the error cases are also logged at error level.
 */
using System;
using System.Data;
using FreeSWITCH;

using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_CallSoftphoneDestination : IApiPlugin
    {

        #region IApiPlugIn Members

        public void Execute(ApiContext a_context)
        {
            string l_errMsg = "";
            CALBEREL_Log.WriteLine( LogLevel.INFO, "Arguments:{0}!", a_context.Arguments );

            bool l_callSoftphone = false;
            try
            {
                if ( string.IsNullOrEmpty( a_context.Arguments ) )
                {
                    l_errMsg = "\"Arguments\" may not be null or empty!";
                    goto Error;
                }

                // RemoveEmptyEntries lets repeated spaces pass, so "  123 " counts as a single
                // argument.
                String[] l_args = a_context.Arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (l_args.Length != 1)
                {
                    l_errMsg = "\"Arguments\" must have a length of one!";
                    goto Error;
                }


                string l_lineNumber = l_args[0].Trim();

                // If the database is not open, no query runs and control falls through to Done,
                // answering false.
                using (DbAccess l_db = CALBERELDb.AccessDatabase())
                if ( l_db.IsOpen )
                {
                    DataTable l_table;

                    // Single quotes in the line number are doubled so the value stays inside the
                    // SQL string literal.
                    string l_sql = $"SELECT followMeEnabled, softphoneEnabled FROM fmcUserData WHERE active='1' AND lineNumber='{l_lineNumber.Replace( "'", "''" )}'";
                    if ( l_db.ExecuteWithResult( l_sql, out l_table ) )
                    {
                        if (l_table.Rows.Count == 0)
                        {
                            CALBEREL_Log.WriteLine(LogLevel.DEBUG, "return false because table.Rows.Count == 0");
                            l_callSoftphone = false;
                        }
                        else if (l_table.Rows.Count > 1)
                        {
                            CALBEREL_Log.WriteLine(LogLevel.DEBUG, "return false because table.Rows.Count > 1");
                            l_callSoftphone = false;
                        }
                        else
                        {

                            Boolean l_softphoneEnabled = CALBEREL_Convert.ToBooleanWithDBNullCheck(l_table.Rows[0]["softphoneEnabled"]);
                            Boolean l_followMeEnabled = CALBEREL_Convert.ToBooleanWithDBNullCheck(l_table.Rows[0]["followMeEnabled"]);
                            // Both flags must be true; any false or converted-null column gives
                            // false.
                            l_callSoftphone = l_followMeEnabled & l_softphoneEnabled;
                        }

                    }
                    else
                    {
                        l_errMsg = $"Error while execute \"{l_sql}\"!";
                        goto Error;
                    }
                }
            }
            catch (Exception l_ex)
            {
                l_errMsg = l_ex.Message;
                goto Error;
            }


            // Skips the Error block on the normal path, including when no query ran.
            goto Done;

            Error:
            CALBEREL_Log.WriteLine(LogLevel.ERR, "{0}", l_errMsg);
            a_context.Stream.Write("false");
            return;

            Done:
            CALBEREL_Log.WriteLine(LogLevel.INFO, "{0}", l_callSoftphone ? "YES" : "NO");
            a_context.Stream.Write(l_callSoftphone ? "true" : "false");
            return;
        }



        /// <summary>
        /// Background invocation does nothing and writes no answer.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext context)
        {
        }

        #endregion
    }
}
