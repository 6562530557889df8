using System;
using System.Collections.Generic;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper {
    /// <summary>
    /// Helper Methods and strings for One-Number related APIs
    /// </summary>
    public static class FsXmlLibForwarding {
        /// <summary>
        /// String for campon Forwards
        /// </summary>
        public const string ForwardCampOn = "campon";
        /// <summary>
        /// String for reject forwards
        /// </summary>
        public const string ForwardReject = "reject";
        /// <summary>
        /// String for DND Forward
        /// </summary>
        public const string DNDEnabled = "dnd";
        /// <summary>
        /// Forwarding Param property name for the ForwadingType
        /// </summary>
        public const string ForwardingType = "ForwardingType";
        /// <summary>
        /// Forwarding Param property name for the ForwadingDestination
        /// </summary>
        public const string ForwardingDestination = "Destination";
        /// <summary>
        /// Forwarding Param property name for the ForwardingUuid (used via REST to delete forwardings)
        /// </summary>
        public const string ForwardingUuid = "Uuid";

        #region methods
        /// <summary>
        /// Get dbApiCmd instance for deleting forwardings
        /// </summary>
        /// <param name="a_forwardings">Collection of forwardings to delete</param> 
        /// <returns>dbApiCmd instance or null</returns>
        public static dbApiCmd GetCommandObjectDeleteForwarding(FmcForwarding[] a_forwardings) {
            // Null and empty arrays both give null instead of a command, so callers must check the
            // result before sending it.
            if (a_forwardings == null || a_forwardings.Length == 0) {
                return null;
            }

            dbApiCmd localCmd = new dbApiCmd();
            localCmd.action = Action.delete;
            // The caller's array is stored as is, not copied, so later changes to it show up in
            // the command.
            localCmd.Items = a_forwardings;
            return localCmd;

        }

        /// <summary>
        /// Get dbApiCmd object for getting forwardings
        /// </summary>
        /// <param name="a_forwardings">Collection of forwardings of which the data should be retrieved</param>
        /// <returns>dbApiCmd instance or null</returns>
        public static dbApiCmd GetCommandObjectGetForwarding(FmcForwarding[] a_forwardings) {
            // Null and empty arrays both give null instead of a command.
            if (a_forwardings == null || a_forwardings.Length == 0) {
                return null;
            }

            dbApiCmd localCmd = new dbApiCmd();
            localCmd.action = Action.get;
            localCmd.Items = a_forwardings;
            return localCmd;
        }

        /// <summary>
        /// Get dbApiCmd object for setting forwardings
        /// </summary>
        /// <param name="a_forwardings">Collection of forwardings to set</param>
        /// <returns>Command object or null</returns>
        public static dbApiCmd GetCommandObjectSetForwarding(FmcForwarding[] a_forwardings) {
            // Null and empty arrays both give null instead of a command.
            if (a_forwardings == null || a_forwardings.Length == 0) {
                return null;
            }

            dbApiCmd localCmd = new dbApiCmd();
            localCmd.action = Action.set;
            localCmd.Items = a_forwardings;
            return localCmd;
        }

        /// <summary>
        /// Converts an array of FmcForwardingParam objects to a parsable string representation
        /// </summary>
        /// <remarks>
        /// The string will have the following format: ParamName=ParamValue;ParamName=ParamValue;...
        /// </remarks>
        /// <param name="a_arg">Array to convert to string</param>
        /// <returns>string, empty if parameter null or empty</returns>
        public static string FmcForwardParamArrayToString(this FmcForwardingParam[] a_arg) {
            // Stays empty for null or empty input. Otherwise every entry ends with ';', e.g.
            // {a="1", b=null} gives "a=1;b=;".
            string returnString = "";

            if (a_arg != null && a_arg.Length > 0) {
                foreach (FmcForwardingParam param in a_arg) {
                    // Entries without a name are skipped, so the output can hold fewer pairs than
                    // the input. Names or values that contain ';' or '=' will not split back into
                    // the same pairs.
                    if (!string.IsNullOrEmpty(param.name)) {
                        returnString = string.Format("{0}{1}={2};", returnString, param.name, string.IsNullOrEmpty(param.value) ? "" : param.value);
                    }
                }

            }

            return returnString;
        }

        /// <summary>
        /// Converts a string in the parsable format of a forwarding param to an array
        /// </summary>
        /// <remarks>
        /// The string will have the following format: ParamName=ParamValue;ParamName=ParamValue;...
        /// </remarks>
        /// <param name="a_arg">String to convert</param>
        /// <returns>FmcForwardParam collection or an empty array</returns>
        public static FmcForwardingParam[] StringToFmcForwardParamArray(this string a_arg) {
            List<FmcForwardingParam> localList = new List<FmcForwardingParam>();

            if (!String.IsNullOrEmpty(a_arg)) {

                // RemoveEmptyEntries lets the trailing ';' written by
                // FmcForwardParamArrayToString, and any doubled ';', parse without producing empty
                // pairs.
                string[] nameValuePairs = a_arg.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string nameValue in nameValuePairs) {
                    string[] splitArr = nameValue.Split(new char[] { '=' }, StringSplitOptions.None);

                    // Segments with an empty name, such as "=x", are dropped.
                    if (splitArr.Length >= 1 && !string.IsNullOrEmpty(splitArr[0])) {
                        FmcForwardingParam forwardParam = new FmcForwardingParam();
                        forwardParam.name = splitArr[0];
                        // A pair with no '=' gets an empty value. Only the text between the first
                        // and second '=' is kept, so "a=b=c" yields the value "b".
                        forwardParam.value = splitArr.Length < 2 || splitArr[1] == null ? "" : splitArr[1];
                        localList.Add(forwardParam);
                    }
                }

            }

            return localList.ToArray();
        }

        /// <summary>
        /// Convert FmcForwardParam array to Dictionary
        /// </summary>
        /// <param name="a_arg">Collection to convert</param>
        /// <returns>Dictionary collection. If the converted collection was empty null or if the entries were somehow not processable these entries will be left out in the return object!</returns>
        public static Dictionary<string, string> FmcForwardParamArrayToDictionary(FmcForwardingParam[] a_arg) {
            // Always returns a dictionary, never null, even for null or empty input.
            Dictionary<string, string> returnDict = new Dictionary<string, string>();

            if (a_arg == null || a_arg.Length == 0) {
                return returnDict;
            }

            foreach (FmcForwardingParam param in a_arg) {
                if (!String.IsNullOrEmpty(param.name)) {
                    // Dictionary.Add throws on a duplicate name. The catch swallows that, so the
                    // first entry for a name wins and later ones are dropped. A null value is
                    // stored as "".
                    try {
                        returnDict.Add(param.name, param.value == null ? "" : param.value);
                    }
                    catch {
                    }
                }
            }

            return returnDict;
        }

        /// <summary>
        /// Parse a ForwardingType to a string
        /// </summary>
        /// <param name="a_type">value to parse</param>
        /// <returns>string or unknown</returns>
        public static string ForwardingTypeToString(ForwardingType a_type) {
            // Each string here must match the corresponding case in StringToForwardType so that
            // values round-trip. Any value not listed, including unknown, gives "unknown".
            switch (a_type) {
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.busy:
                    return "busy";
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.busy_2:
                    return "busy_2";
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.busy_3:
                    return "busy_3";
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.dnd:
                    return DNDEnabled;
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.immediate:
                    // The string "immadiate" is what StringToForwardType accepts for immediate.
                    // Changing only one side breaks the round trip.
                    return "immadiate";
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.time:
                    return "time";
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.unavailable:
                    return "unavailable";
                case CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.unavailable_2:
                    return "unavailable_2";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Parse a string value to a ForwardingType
        /// </summary>
        /// <param name="a_type">String to parse</param>
        /// <returns>ForwardingType value or unknown</returns>
        public static ForwardingType StringToForwardType(string a_type) {
            // Null is mapped to "" so the switch falls to the default case. Matching is exact and
            // case-sensitive, so "Busy" gives unknown.
            if (String.IsNullOrEmpty(a_type)) {
                a_type = "";
            }

            switch (a_type) {
                case "busy":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.busy;
                case "busy_2":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.busy_2;
                case "busy_3":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.busy_3;
                // The case labels use the same constant that ForwardingTypeToString returns for
                // dnd, so both directions stay in step.
                case DNDEnabled:
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.dnd;
                case "immadiate":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.immediate;
                case "time":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.time;
                case "unavailable":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.unavailable;
                case "unavailable_2":
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.unavailable_2;
                default:
                    return CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType.unknown;
            }
        }
        #endregion method
    }
}
