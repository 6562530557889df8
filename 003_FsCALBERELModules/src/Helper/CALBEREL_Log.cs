/*
 * Formats module log lines and forwards them to FreeSWITCH's Log.WriteLine, tagging each with
 * "[CALBEREL]" and a location prefix. FileInfo builds the location from caller attributes, while
 * the overloads that don't take one get it from the stack through CallerInfo. Every message passes
 * through one of the two WriteLine forms that take the location first.
 */
using FreeSWITCH;
using System;
using System.Runtime.CompilerServices;

using CALBEREL_Helper = FsCALBEREL_Modules.Helper.CALBEREL_Helper;

namespace FsCALBEREL_Modules.Helper
{
    static class CALBEREL_Log
    {
        public static string FileInfo([CallerMemberName] string a_function = "", [CallerFilePath] string a_fileName = "", [CallerLineNumber] int a_lineNumber = 0)
        {
            int lastIndex = -1;

            // get the filename without the entire path.
            string file;
            if ((lastIndex = a_fileName.LastIndexOf('\\')) < 0)
            {
                file = a_fileName;
            }
            else
            {
                file = a_fileName.Substring(lastIndex + 1);
            }

            return string.Format("{0}({1}):{2}(...)", file, a_lineNumber, a_function);
        }

        /// <summary>
        /// string.Format runs only when params are given, so a message with literal braces and no
        /// params is logged as it is. The result is then passed as a param, so its braces aren't
        /// formatted a second time.
        /// </summary>
        public static void WriteLine(string a_fileInfo, LogLevel a_logLvl, string a_msg, params object[] a_params)
        {
            string msg;
            if (a_params != null && a_params.Length > 0)
            {
                msg = string.Format(a_msg, a_params);
            }
            else
            {
                msg = a_msg;
            }

            Log.WriteLine(a_logLvl, "[CALBEREL] {0} => {1}", new object[] { a_fileInfo, msg});
        }

        public static void WriteLine(string a_fileInfo, Exception a_exception)
        {
            string msg = string.Format("[CALBEREL] {0} => Exception occurred:{1}", a_fileInfo, a_exception.Message);
            // The message is already formatted and is passed as a param, so braces in the
            // exception text never reach the format step of Log.WriteLine.
            Log.WriteLine(LogLevel.Err, "{0}", new object[] { msg });
        }

        /// <summary>
        /// The forms without a file info name the calling method instead; all end in the form
        /// above.
        /// </summary>
        private static string CallerInfo()
        {
            // Frame 0 is CallerInfo and frame 1 is the public overload, so frame 2 is the code
            // that called WriteLine. If no method is found, the null checks leave the names empty.
            var method = new System.Diagnostics.StackFrame(2).GetMethod();
            return string.Format("{0}:{1}(...)", method?.DeclaringType?.Name, method?.Name);
        }

        public static void WriteLine(LogLevel a_logLvl, string a_msg, params object[] a_params)
        {
            WriteLine(CallerInfo(), a_logLvl, a_msg, a_params);
        }

        /// <summary>
        /// The delegate is called on every use, before the log level is considered.
        /// </summary>
        public static void WriteLine(Func<string> a_msg, LogLevel a_logLvl, params object[] a_params)
        {
            WriteLine(CallerInfo(), a_logLvl, a_msg(), a_params);
        }

        public static void WriteLine(string a_msg, LogLevel a_logLvl)
        {
            WriteLine(CallerInfo(), a_logLvl, a_msg);
        }

        public static void WriteLine(string a_msg)
        {
            WriteLine(CallerInfo(), LogLevel.INFO, a_msg);
        }

        public static void WriteLine(Exception a_exception)
        {
            WriteLine(CallerInfo(), a_exception);
        }
    }
}
