/*
 * Builds and fires FreeSWITCH CUSTOM events whose subclass is calberel:: followed by a lowercase
 * name derived from the Type. Instances come only from the GetNewEvent and GetNewLogEvent
 * factories, which all lead to one private constructor that adds the Sender header, numbered
 * Argument headers and an optional body. Callers may add more headers, then must end with
 * FireAndFree, which disposes the native event.
 */
using System;
using FreeSWITCH.Native;
using FreeSWITCH;

namespace FsCALBEREL_Modules.Helper
{
    /// <summary>
    /// Wrapper around a custom "calberel::&lt;type&gt;" event whose headers are all prefixed
    /// "CALBEREL-", e.g. Sender becomes "CALBEREL-Sender".
    /// </summary>
    class CALBEREL_Event
    {
        private Event FsEvent { get; set; }

        public enum LogType
        {
            INFO,
            DEBUG,
            ERROR,
            EXCEPTION,
            ALERTING,
            OTHER,
        }

        public enum Type
        {
            LOG,
            CONFIG,
            CONFERENCE,
            FMCNUMBER,
            DEVICE,
            FMCFORWARDIND,
            CNO,
            FEATURE,
            FORWARDING,
            OTHER,
            INTERNALNUMBERMAP,
            SETCALLSTATE
        }

        public static CALBEREL_Event GetNewEvent(Type a_type, string a_sender)
        {
            string[] arguments = { };
            return GetNewEvent(a_type, a_sender, arguments);
        }

        public static CALBEREL_Event GetNewEvent(Type a_type, string a_sender, string[] a_strArgs)
        {
            // A null argument array is replaced by an empty one, so the constructor's loop has
            // nothing to index.
            return GetNewEvent(a_type, a_sender, a_strArgs ?? new string[0], "");
        }

        public static CALBEREL_Event GetNewEvent(Type a_type, string a_sender, string[] a_strArgs, string a_body)
        {
            // Non-log events pass LogType.OTHER, which the constructor ignores because it writes
            // LogType only for Type.LOG.
            return new CALBEREL_Event(a_type, LogType.OTHER, a_sender, a_strArgs, a_body);
        }

        public static CALBEREL_Event GetNewLogEvent(Type a_type, LogType a_logType, string a_sender)
        {
            return GetNewLogEvent(a_type, a_logType, a_sender, new string[0]);
        }

        public static CALBEREL_Event GetNewLogEvent(Type a_type, LogType a_logType, string a_sender, string[] a_strArgs)
        {
            return GetNewLogEvent(a_type, a_logType, a_sender, a_strArgs ?? new string[0], "");
        }

        public static CALBEREL_Event GetNewLogEvent(Type a_type, LogType a_logType, string a_sender, string[] a_strArgs,
            string a_body)
        {
            return new CALBEREL_Event(a_type, a_logType, a_sender, a_strArgs, a_body);
        }

        private CALBEREL_Event(Type a_type, LogType a_logType, string a_sender, string[] a_strArgs, string a_body)
        {
            FsEvent = new Event("CUSTOM", "calberel::" + TypeToString(a_type));

            // A log type given with any other Type is dropped; for example,
            // GetNewLogEvent(Type.CONFIG, LogType.ERROR, ...) sends no CALBEREL-LogType header.
            if (a_type == Type.LOG)
            {
                AddHeader("LogType", LogTypeToString(a_logType));
            }

            AddHeader("Sender", a_sender);

            // Arguments become zero-based headers, so {"a","b"} gives CALBEREL-Argument-0 = a and
            // CALBEREL-Argument-1 = b. A null element is refused by AddHeader, which leaves a gap
            // in the numbering.
            for (int i = 0; i < a_strArgs.Length; i++)
            {
                AddHeader("Argument-" + i.ToString(), a_strArgs[i]);
            }

            // A null or empty body is not attached.
            if (!string.IsNullOrEmpty(a_body))
            {
                FsEvent.AddBody(a_body);
            }
        }

        /// <summary>
        /// With a_freeOnly set to true, the event is released without being sent; in both cases the
        /// native event is disposed.
        /// </summary>
        public void FireAndFree(bool a_freeOnly = false)
        {
            if (FsEvent != null)
            {
                if (!a_freeOnly)
                {
                    FsEvent.Fire();
                }

                FsEvent.Dispose();
            }
        }

        /// <summary>
        /// Returns false without touching the event when the name is null or empty or the value is
        /// null; an empty value is still added. The prefix is applied here, so callers pass bare
        /// names such as Sender.
        /// </summary>
        public bool AddHeader(string a_headerName, string a_value)
        {
            if (string.IsNullOrEmpty(a_headerName) || a_value == null)
            {
                return false;
            }

            return FsEvent.AddHeader("CALBEREL-" + a_headerName, a_value);
        }

        public bool AddBody(string a_body)
        {
            return FsEvent.AddBody(a_body);
        }

        /// <summary>
        /// Maps each LogType to the lowercase string written into the CALBEREL-LogType header.
        /// </summary>
        private static string LogTypeToString(LogType a_logType)
        {
            switch (a_logType)
            {
                case LogType.INFO:
                    return "info";
                case LogType.DEBUG:
                    return "debug";
                case LogType.ERROR:
                    return "error";
                case LogType.EXCEPTION:
                    return "exception";
                case LogType.ALERTING:
                    return "alerting";
                case LogType.OTHER:
                default:
                    return "other";
            }
        }

        private static string TypeToString(Type a_type)
        {
            // FMCFORWARDIND and INTERNALNUMBERMAP have no case of their own and are sent as
            // "calberel::other".
            switch (a_type)
            {
                case Type.LOG:
                    return "log";
                case Type.CONFIG:
                    return "config";
                case Type.CONFERENCE:
                    return "conference";
                case Type.FMCNUMBER:
                    // FMCNUMBER is shortened, so its subclass is calberel::fmc.
                    return "fmc";
                case Type.DEVICE:
                    return "device";
                case Type.CNO:
                    return "cno";
                case Type.FEATURE:
                    return "feature";
                case Type.FORWARDING:
                    return "forwarding";
                case Type.SETCALLSTATE:
                    // SETCALLSTATE uses an underscore form, calberel::set_call_state.
                    return "set_call_state";
                case Type.OTHER:
                default:
                    return "other";
            }
        }
    }
}
