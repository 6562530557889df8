#region using

using FreeSWITCH;
using FsCALBEREL_Modules.Helper;
using System.Collections.Generic;

#endregion

namespace FsCALBEREL_Modules.CNO_lib
{
	/// <summary>
	/// Reads CNO options from a string dictionary; a missing dictionary, key or value always gives
	/// the documented default, never an exception.
	/// </summary>
	internal class CnoHelper
    {
        /// <summary>
        /// Determines the numberrole from the passed dictionary
        /// defaults to <see cref="EnumNumberRole.CALLEE"/> if no or unknown value
        /// </summary>
        /// <param name="a_args"></param>
        /// <returns></returns>
        internal static EnumNumberRole GetNumberRoleFromArgs(Dictionary<string, string>? a_args)
        {
            string? value = null;

            if (a_args != null && a_args.TryGetValue("numberrole", out value))
            {
                // The match is exact and case sensitive, so "Caller" falls back to CALLEE.
                switch (value)
                {
                    case "callee": return EnumNumberRole.CALLEE;
                    case "caller": return EnumNumberRole.CALLER;
                    default: return EnumNumberRole.CALLEE;
                }
            }

            return (EnumNumberRole.CALLEE);
        }

        /// <summary>
        /// Determines the numbertype from the passed dictionary
        /// defaults to <see cref="EnumNumberType.E164"/> if no or unknown value
        /// </summary>
        /// <param name="a_args"></param>
        internal static EnumNumberType GetNumberTypeFromArgs(Dictionary<string, string>? a_args)
        {
            string? value = null;

            // An empty value is treated like a missing key.
            if (a_args != null && a_args.TryGetValue("outtype", out value)
                               && !string.IsNullOrEmpty(value))
            {
                switch (value)
                {
                    case "e164": return EnumNumberType.E164;
                    case "canonical": return EnumNumberType.CANONICAL;
                    case "international": return EnumNumberType.INTERNATIONAL;
                    case "national": return EnumNumberType.NATIONAL;
                    case "regional": return EnumNumberType.REGINONAL;
                    case "extension": return EnumNumberType.EXTENSION;
                    // Unknown spellings give E164 silently, so a typo in outtype is not reported.
                    default: return EnumNumberType.E164;
                }
            }

            return (EnumNumberType.E164);
        }

        /// <summary>
        /// Determines the direction from the passed dictionary
        /// defaults to <see cref="EnumDirection.INBOUND"/> if no or unknown value
        /// </summary>
        /// <param name="a_args"></param>
        internal static EnumDirection GetDirectionFromArgs(Dictionary<string, string>? a_args)
        {
            string? value = null;

            if (a_args != null && a_args.TryGetValue("direction", out value)
                               && !string.IsNullOrEmpty(value))
            {
                // Only the lowercase words are recognized; anything else gives INBOUND.
                if (value == "inbound")
                {
                    return EnumDirection.INBOUND;
                }

                if (value == "outbound")
                {
                    return EnumDirection.OUTBOUND;
                }
            }

            return (EnumDirection.INBOUND);
        }

        /// <summary>
        /// Determines the dialablity from the passed dictionary
        /// </summary>
        /// <param name="a_args"></param>
        internal static bool GetIsDialableFromArgs(Dictionary<string, string>? a_args)
        {
            string? value = null;

            if (a_args != null && a_args.TryGetValue("dialable", out value))
            {
                // A key that is present with a null value is passed on unchanged; its result
                // depends on StringToBool.
                return CALBEREL_Helper.StringToBool(value!);
            }

            return false;
        }

        /// <summary>
        /// Determines the location flag from the passed dictionary
        /// </summary>
        /// <param name="a_args"></param>
        internal static bool GetIsLocationFromArgs(Dictionary<string, string>? a_args)
        {
            string? value = null;

            if (a_args != null && a_args.TryGetValue("location", out value))
            {
                return CALBEREL_Helper.StringToBool(value!);
            }

            return false;
        }

        /// <summary>
        /// Determines the match-replace flag from the passed dictionary
        /// </summary>
        /// <param name="a_args"></param>
        internal static bool GetIsMatchReplaceFromArgs(Dictionary<string, string>? a_args)
        {
            string? value = null;

            if (a_args != null && a_args.TryGetValue("matchreplace", out value))
            {
                return CALBEREL_Helper.StringToBool(value!);
            }

            return false;
        }

        /// <summary>
        /// Determines the requested profile from the dict
        /// </summary>
        /// <param name="a_args"></param>
        /// <returns></returns>
        internal static string? GetProfileNameFromArgs(Dictionary<string, string>? a_args)
        {
            string? profileName = null;

            if (a_args == null || !a_args.TryGetValue("profile", out profileName) || string.IsNullOrEmpty(profileName))
            {
                return null;
            }

            // #1567 remove gw_prefix to prevent CNO errors
            if (profileName.StartsWith("GW_"))
            {
                // "GW_Main" becomes "Main"; only the first prefix is removed and the match is case
                // sensitive.
                profileName = profileName.Remove(0, 3);
            }

            return profileName;
        }

        internal static string? GetInputNumberFromArgs(Dictionary<string, string>? a_args)
        {
            string? inputNumber = null;

            // A present but empty number is returned as an empty string, not as null.
            if (a_args == null || !a_args.TryGetValue("number", out inputNumber))
            {
                return null;
            }

            return inputNumber;
        }
    }
}
