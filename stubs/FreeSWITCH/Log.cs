// Stand-in for FreeSWITCH's managed API: the log levels and Log.Write/WriteLine, which go to
// FreeSWITCH's console (here: the output of the stand-in, StandIn.Out).
using System.Collections.Generic;
using FreeSWITCH.Native.NativeImplementation;

namespace FreeSWITCH
{
    /// <summary>FreeSWITCH's log levels; the callers use both spellings, which share the values.</summary>
    public enum LogLevel
    {
        ALERT = 1, Alert = ALERT,
        CRIT = 2, Crit = CRIT,
        ERR = 3, ERROR = ERR, Err = ERR, Error = ERR,
        WARNING = 4, Warning = WARNING,
        NOTICE = 5, Notice = NOTICE,
        INFO = 6, Info = INFO,
        DEBUG = 7, Debug = DEBUG,
    }

    public static class Log
    {
        private static readonly Dictionary<LogLevel, string> s_names = new Dictionary<LogLevel, string>
        {
            { LogLevel.ALERT, "ALERT" }, { LogLevel.CRIT, "CRIT" }, { LogLevel.ERR, "ERR" }, { LogLevel.WARNING, "WARNING" },
            { LogLevel.NOTICE, "NOTICE" }, { LogLevel.INFO, "INFO" }, { LogLevel.DEBUG, "DEBUG" },
        };

        public static void Write(LogLevel level, string format, params object[] args)
        {
            StandIn.Print(Line(level, format, args), false);
        }

        public static void WriteLine(LogLevel level, string format, params object[] args)
        {
            StandIn.Print(Line(level, format, args), true);
        }

        // The message always goes through string.Format, also with no arguments.
        private static string Line(LogLevel level, string format, object[] args)
        {
            string name = s_names.TryGetValue(level, out string n) ? n : ((int)level).ToString();
            return "[" + name + "] " + string.Format(format, args ?? new object[0]);
        }
    }
}
