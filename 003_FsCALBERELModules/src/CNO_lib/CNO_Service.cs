/*
 * Converts a phone number passed as named arguments into the format a SIP profile's conversion
 * rules require, such as E164 or extension, optionally adding an "intern" or "extern" location
 * suffix. GetConvertedNumber checks the arguments first. It may then rewrite the number through
 * the profile gateway's Match&Replace string and stop there. Otherwise it loads the profile's
 * CnoRules row from the database through FillCnoRulesFromRow and runs the number through prefix
 * stripping, regex rewriting, type detection and gateway inPrefix removal before the final
 * conversion. Most failures are logged and hand back the untouched input number, so callers always
 * get a usable string.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper;
using FsCALBEREL_Modules.DB;
using FsCALBEREL_Modules.Helper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;

namespace FsCALBEREL_Modules.CNO_lib
{
    /// <summary>
    /// Stateless holder of static conversion helpers; the only shared state is the compiled
    /// call-center pattern, which is read-only after type initialisation.
    /// </summary>
    internal class CNO_Service
    {
        // Pattern: <UUID>@<UUID>
        private static Regex m_callCenterIdDestPattern = new Regex(@"^[a-f0-9-]+@[a-f0-9-]+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns the converted number, the number followed by "|intern" or "|extern" when
        /// location output was requested, or a fallback. Empty string is returned when the argument
        /// list is too short or has no profile name, and also for the "rules" command. Every later
        /// failure, and any exception, returns the input number unchanged. The literal input words
        /// "rules" and "main" act as commands: the first logs the loaded rules, the second returns
        /// the profile's main number.
        /// </summary>
        internal static string GetConvertedNumber(Dictionary<string, string> a_arguments, DbAccess a_dbAccess)
        {
            // Declared outside the try block so the catch fallback at the end can return it; an
            // exception thrown before it is read from the arguments yields an empty string.
            string inputNumber = string.Empty;
            try
            {
                string errorMsg;
                string returnedString = String.Empty;
                string resultNumber = null;
                CnoRules rules = null;
                EnumLocationType requiredLocType = EnumLocationType.UNKNOWN;

                // Checks only the count, so two unrelated arguments pass here and the specific
                // lookups below decide whether the needed values are present.
                if (a_arguments.Count() < 2)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "The argument list must have a size of minimum 2!");
                    return returnedString;
                }

                string profileName = CnoHelper.GetProfileNameFromArgs(a_arguments);
                if (string.IsNullOrEmpty(profileName))
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "The profile name may not be null or empty!");
                    return returnedString;
                }

                // Empty input, "anonymous" in any letter case, and call-center IDs matching the
                // UUID@UUID pattern are passed back as they are, without loading any rules.
                inputNumber = CnoHelper.GetInputNumberFromArgs(a_arguments);
                if (string.IsNullOrEmpty(inputNumber))
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "The input number is not set!");
                    return inputNumber;
                }
                else if (inputNumber.ToLower() == "anonymous")
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "The input number is [anonymous]!");
                    return inputNumber;
                }
                else
                if (m_callCenterIdDestPattern.IsMatch(inputNumber))
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "The destination is a callcenter ID!");
                    return inputNumber;
                }

                // Dialable output only makes sense for local formats, so a request combining it
                // with E164 or CANONICAL is rejected and the input is echoed.
                bool isDialable = CnoHelper.GetIsDialableFromArgs(a_arguments);
                EnumNumberType requiredNumberType = CnoHelper.GetNumberTypeFromArgs(a_arguments);
                if (isDialable)
                {
                    // Dialable check
                    if (requiredNumberType == EnumNumberType.E164 || requiredNumberType == EnumNumberType.CANONICAL)
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "DIALABLE true and NUMBER_TYPE as e164 or canonical is not valid. Try \"help\" for more Information!");
                        return inputNumber;
                    }
                }

                bool isLocation = CnoHelper.GetIsLocationFromArgs(a_arguments);
                // The location suffix cannot be combined with CANONICAL output; E164 and the other
                // types are allowed.
                if (isLocation && requiredNumberType == EnumNumberType.CANONICAL)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "LocationRequired true and NUMBER_TYPE as canonical is not valid. Try \"help\" for more Information!");
                    return inputNumber;
                }

                EnumDirection numberDirection = CnoHelper.GetDirectionFromArgs(a_arguments);
                EnumNumberRole numberRole = CnoHelper.GetNumberRoleFromArgs(a_arguments);

                // The Match&Replace step runs before the external-prefix stripping and regex
                // rewriting below. Its success jumps straight to OutputResult, so those later
                // steps never see the number.
                bool usePatternReplacer = CnoHelper.GetIsMatchReplaceFromArgs(a_arguments);

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO,
                    $"Sip Profile Name:[{profileName}]; Input Number:[{inputNumber}]; Required Number Type:[{requiredNumberType}]; Dialable:[{isDialable}] NUMBER_LOCATION:[{isLocation}] USE_MATCH_REPLACE:[{usePatternReplacer}];");

                // 2015-11-24: Added pattern replacement function.
                // This should be done before any sanity checks and modifications are done as was previously the cases
                if (usePatternReplacer)
                {
                    // A gateway object keyed only by the profile name; the database row fills in
                    // the rest, including the param array that holds MatchReplaceFromHeaderString.
                    FmcGw gateway = new FmcGw();
                    gateway.name = profileName;

                    // Get FMC gateway's data (this contains [MatchReplaceFromHeaderString] for this profile gateway)
                    DataRow row;
                    string errorMessage;
                    // A failed lookup or a failed row conversion is only logged, and the method
                    // carries on with the normal rules-based conversion instead of returning.
                    if (!CALBEREL_DbHelper.GetFmcGwEntry(a_dbAccess, gateway, out row, out errorMessage))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(),
                                          FreeSWITCH.LogLevel.ERROR,
                                          errorMessage);
                    }
                    else
                    if (!CALBEREL_DbHelper.UpdateFmcGwObject(gateway, row, out errorMessage)) // Convert to FMC gateway object
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(),
                                          FreeSWITCH.LogLevel.ERROR,
                                          errorMessage);
                    }
                    else
                    {
                        // Do replacement test
                        if (gateway.param != null)
                        {
                            // Only the MatchReplaceFromHeaderString parameter matters here; an
                            // absent key, an empty value or a pattern that does not match all fall
                            // through to the database rules below.
                            Dictionary<string, string> dictParameters = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper.FsXmlLibOneNumber.FmcGwParamArrayToDictionary(gateway.param);
                            if (dictParameters.Count > 0 && dictParameters.ContainsKey("MatchReplaceFromHeaderString"))
                            {
                                // Match&Replace should be applied to this number
                                string matchReplaceFromHeaderString = null;
                                if (!string.IsNullOrEmpty(matchReplaceFromHeaderString = dictParameters["MatchReplaceFromHeaderString"]))
                                {
                                    // Now retrieve the ANI conversions
                                    string convertedNumber;
                                    if (CALBEREL_Helper.TryToMatchPatternReplacer(inputNumber, matchReplaceFromHeaderString, out convertedNumber))
                                    {
                                        // We found a suitable replacement
                                        resultNumber = convertedNumber;
                                        // A Match&Replace result is always marked internal, so
                                        // with location output requested it ends in "|intern"
                                        // without calling GetLocationType.
                                        requiredLocType = EnumLocationType.INTERNAL;
                                        goto OutputResult;
                                    }
                                }
                            }
                        }
                    }
                }

                // The rules are loaded before the command switch because even the "rules" and
                // "main" commands read them. A closed database, a missing profile row or an
                // unreadable row all return the input number.
                if (a_dbAccess.IsOpen)
                {
                    // Get the conversion profile for the caller and set the rules for it
                    DataRow sipConvProfRow;
                    if (!CALBEREL_DbHelper.GetCnoDataEntry(a_dbAccess, profileName, out sipConvProfRow, out errorMsg))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, errorMsg);
                        return inputNumber;
                    }

                    if (!FillCnoRulesFromRow(sipConvProfRow, out rules, out errorMsg))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, errorMsg);
                        return inputNumber;
                    }

                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, rules.ToString());
                }
                else
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not open the Database!");
                    return inputNumber;
                }

                // Dispatches on the raw input: the two command words are exact, case-sensitive
                // matches, and any other string is treated as a number to convert.
                switch (inputNumber)
                {
                    // Writes the effective settings to the log; nothing is converted and the
                    // caller receives an empty string.
                    case @"rules":

                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat("\tDialable:\t\t\t{0}\n", isDialable);
                        sb.AppendFormat("\tWanted Format:\t\t\t{0}\n", requiredNumberType);
                        sb.AppendFormat("\tArea Code:\t\t\t{0}\n", rules.AreaCode);
                        sb.AppendFormat("\tCountry Code:\t\t\t{0}\n", rules.CountryCode);
                        sb.AppendFormat("\tHome Number:\t\t\t{0}\n", rules.HomeNumber);
                        sb.AppendFormat("\tExternal Dial Prefix:\t\t{0}\n", rules.ExternalDialPrefix);
                        sb.AppendFormat("\tInternational Dial Prefix:\t{0}\n", rules.InternationalDialPrefix);
                        sb.AppendFormat("\tLong Distance Dial Prefix:\t{0}\n", rules.LongDistanceDialPrefix);
                        sb.AppendFormat("\tRegExp Phone To Display:\t{0}\n", rules.RegExpPhoneToDisplay);
                        sb.AppendFormat("\tRegExp Display To Display:\t{0}\n", rules.RegExpDisplayToDisplay);
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, "Converter Rules:\n{0}", sb.ToString());

                        // Returns before OutputResult, so the location suffix is never added for
                        // this command.
                        return returnedString;

                    // The main number is built by CnoRules in the requested type and dialable
                    // form. requiredLocType stays UNKNOWN here, so location output yields
                    // "|extern".
                    case @"main":
                        // Return with the main number based on the Cno Rules
                        if (!rules.TryGetMainNumber(out resultNumber, requiredNumberType, isDialable))
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not get the 'main' number!");
                            return inputNumber;
                        }
                        break;

                    default:
                        // Working copy of the number; inputNumber is kept intact for log lines and
                        // as the fallback return value.
                        string resultingNumberTemp = inputNumber;

                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, $"numberRole={numberRole}; direction={numberDirection};");
                        // Because && binds tighter than ||, the prefix is stripped when the role
                        // matches and the flag for the current direction is set. The caller and
                        // callee branches use the same rule and differ only in their log text.
                        // Example: ExternalDialPrefix "0" and number "0301234" give "301234".
                        if (numberRole == EnumNumberRole.CALLER && numberDirection == EnumDirection.INBOUND && rules.StripExtDialPrefixInbound ||
                           numberRole == EnumNumberRole.CALLER && numberDirection == EnumDirection.OUTBOUND && rules.StripExtDialPrefixOutbound)
                        {
                            // We have a caller and want to strip a leading [0] from it.
                            // We need to double check, if it had one, because otherwise nothing is stripped :)
                            if (!String.IsNullOrEmpty(rules.ExternalDialPrefix) && resultingNumberTemp.StartsWith(rules.ExternalDialPrefix)) // 01, 030, 089, 09
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, "Strip ExtDialPrefix for the partner No. [" + resultingNumberTemp + "]");

                                // Takes everything after the prefix; the StartsWith check above
                                // guarantees the length is non-negative.
                                resultingNumberTemp = resultingNumberTemp.Substring(rules.ExternalDialPrefix.Length,
                                                                      resultingNumberTemp.Length - rules.ExternalDialPrefix.Length);
                            }
                        }
                        else if (numberRole == EnumNumberRole.CALLEE && numberDirection == EnumDirection.INBOUND && rules.StripExtDialPrefixInbound ||
                                numberRole == EnumNumberRole.CALLEE && numberDirection == EnumDirection.OUTBOUND && rules.StripExtDialPrefixOutbound)
                        {
                            // We have a callee and want to strip a leading [0] from it.
                            // We need to double check, if it had one, because otherwise nothing is stripped :)
                            if (!String.IsNullOrEmpty(rules.ExternalDialPrefix) && resultingNumberTemp.StartsWith(rules.ExternalDialPrefix)) // 01, 030, 089, 09
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, "Strip ExtDialPrefix for the destination No. [" + resultingNumberTemp + "]");

                                resultingNumberTemp = resultingNumberTemp.Substring(rules.ExternalDialPrefix.Length,
                                                                      resultingNumberTemp.Length - rules.ExternalDialPrefix.Length);
                            }
                        }
                        
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, "Number without the external dial prefix [{0}]", resultingNumberTemp);

                        // This first type check is only logged, because the regex rewrite below
                        // can change the number and the type is worked out again afterwards.
                        EnumNumberType incommingNumberType = rules.GetNumberType(resultingNumberTemp);
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, "The input number has the format [{0}]", incommingNumberType);

                        // Replace first
                        List<KeyValuePair<string, string>> regExpPhoneToDisplayList;
                        // RegExpPhoneToDisplay is parsed into ordered pattern/replacement pairs.
                        // When it is empty or cannot be parsed, the rewrite is skipped entirely,
                        // including the + to 00 change.
                        if (!String.IsNullOrEmpty(rules.RegExpPhoneToDisplay) && CnoDataHelper.TryCnoRegExpReplacerStringToList(rules.RegExpPhoneToDisplay, out regExpPhoneToDisplayList))
                        {
                            // Enriching [+] to [00]
                            if (resultingNumberTemp.StartsWith("+")) // For E164 this is mandatory. 
                            {
                                // Replace changes every "+" in the string, not just a leading one,
                                // so patterns only ever see the 00 form.
                                resultingNumberTemp = resultingNumberTemp.Replace("+", "00");
                            }
                            // Pairs are tried in stored order, and only the first pattern that
                            // matches is applied.
                            foreach (KeyValuePair<string, string> pair in regExpPhoneToDisplayList)
                            {
                                try
                                {
                                    Regex convRegEx = new Regex(pair.Key, RegexOptions.Compiled);
                                    if (convRegEx.IsMatch(resultingNumberTemp))
                                    {
                                        // Turns backslash back-references into .NET $ references,
                                        // for example replacement "0\1" becomes "0$1". With key
                                        // "^0049(\d+)", "0049301234" becomes "0301234".
                                        string replaceString = (pair.Value).Replace("\\", "$");
                                        resultingNumberTemp = convRegEx.Replace(resultingNumberTemp, replaceString);
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // An invalid pattern only skips that pair; the loop continues
                                    // with the next one.
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.WARNING, "Exception: {0}", ex.Message);
                                }
                            }

                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.DEBUG, "RegExpPhoneToDisplay old[{0}] new[{1}]", inputNumber, resultingNumberTemp);
                        }

                        // We determine the number type over again. First regexpPhoneToDisplay could have changed it. (+49 -> 00154634)
                        incommingNumberType = rules.GetNumberType(resultingNumberTemp);
                        // The location is judged on the rewritten number, before the gateway
                        // inPrefix is removed. After this, TryRemoveGatewayInPrefixFromNumber may
                        // shorten the number further for E164 and EXTENSION types.
                        if (isLocation)
                        {
                            requiredLocType = rules.GetLocationType(resultingNumberTemp);
                        }

                        // 2019/11/05: Added GW inPrefix during conversion to map CALLEE numbers during outgoing calls to outbound GWs
                        resultingNumberTemp /*[in/out]*/ = TryRemoveGatewayInPrefixFromNumber(a_dbAccess, rules, resultingNumberTemp, incommingNumberType, profileName);
                        // End 2019/11/05

                        switch (requiredNumberType)
                        {
                            // Only E164 and EXTENSION targets are handled. Any other required type
                            // leaves resultNumber null, which the check after the switch turns
                            // into a logged error and an echoed input.
                            case EnumNumberType.E164:
                                switch (incommingNumberType)
                                {
                                    case EnumNumberType.E164:
                                        resultNumber = resultingNumberTemp; //nothing to do here
                                        break;
                                    // An extension becomes E164 by putting the profile's E164 main
                                    // number in front of it. Example: main "+4930123" and
                                    // extension "45" give "+493012345".
                                    case EnumNumberType.EXTENSION:
                                        string mainNumberStringE164;
                                        if (rules.TryGetMainNumber(out mainNumberStringE164, EnumNumberType.E164, false))
                                        {
                                            resultNumber = mainNumberStringE164 + resultingNumberTemp;
                                        }
                                        else
                                        {
                                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not convert from extension to e164 format!");
                                            return inputNumber;
                                        }
                                        break;
                                    // Replaces a leading 00 with "+", for example "0049301234"
                                    // becomes "+49301234". A string that does not match the
                                    // pattern is returned unchanged.
                                    case EnumNumberType.INTERNATIONAL:
                                        resultNumber = System.Text.RegularExpressions.Regex.Replace(resultingNumberTemp, @"^00(\d+)", @"+$1", RegexOptions.Compiled);
                                        break;
                                    case EnumNumberType.NATIONAL:
                                        // For country code "39" the national number is prefixed as
                                        // it stands, keeping its leading zero. Any other code
                                        // replaces a single leading 0, so "0301234" with code "49"
                                        // becomes "+49301234".
                                        if (rules.CountryCode == @"39")
                                            resultNumber = @"+" + rules.CountryCode + resultingNumberTemp;
                                        else
                                            resultNumber = System.Text.RegularExpressions.Regex.Replace(resultingNumberTemp, @"^0(\d+)", string.Format(@"+{0}$1", rules.CountryCode), RegexOptions.Compiled);
                                        break;
                                    // A regional number has no prefix of its own, so both country
                                    // and area code are put in front: code "49", area "30" and
                                    // "1234" give "+49301234".
                                    case EnumNumberType.REGINONAL:
                                        resultNumber = @"+" + rules.CountryCode + rules.AreaCode + resultingNumberTemp;
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            // Every non-extension source is reduced by removing the main number
                            // written in that same type. If the number does not start with it, the
                            // input is returned, because it is not one of this profile's
                            // extensions.
                            case EnumNumberType.EXTENSION:
                                switch (incommingNumberType)
                                {
                                    case EnumNumberType.EXTENSION:
                                        resultNumber = resultingNumberTemp;//nothing to do here
                                        break;
                                    // Example: E164 main "+4930123" and number "+4930123456" give
                                    // extension "456".
                                    case EnumNumberType.E164:
                                        string mainNumberString = null;
                                        if (rules.TryGetMainNumber(out mainNumberString, EnumNumberType.E164, false) && resultingNumberTemp.StartsWith(mainNumberString))
                                        {
                                            resultNumber = resultingNumberTemp.Substring(mainNumberString.Length, resultingNumberTemp.Length - mainNumberString.Length);
                                        }
                                        else
                                        {
                                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not convert from e164 to extension format!");
                                            return inputNumber;
                                        }
                                        break;
                                    case EnumNumberType.INTERNATIONAL:
                                        string mainNumberInter;
                                        if (rules.TryGetMainNumber(out mainNumberInter, EnumNumberType.INTERNATIONAL, false) && resultingNumberTemp.StartsWith(mainNumberInter))
                                        {
                                            resultNumber = resultingNumberTemp.Substring(mainNumberInter.Length, resultingNumberTemp.Length - mainNumberInter.Length);
                                        }
                                        else
                                        {
                                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not convert from e164 to extension format!");
                                            return inputNumber;
                                        }
                                        break;
                                    case EnumNumberType.NATIONAL:
                                        string mainNumberNatio;
                                        if (rules.TryGetMainNumber(out mainNumberNatio, EnumNumberType.NATIONAL, false) && resultingNumberTemp.StartsWith(mainNumberNatio))
                                        {
                                            resultNumber = resultingNumberTemp.Substring(mainNumberNatio.Length, resultingNumberTemp.Length - mainNumberNatio.Length);
                                        }
                                        else
                                        {
                                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not convert from e164 to extension format!");
                                            return inputNumber;
                                        }
                                        break;
                                    case EnumNumberType.REGINONAL:
                                        string mainNumberRegio;
                                        if (rules.TryGetMainNumber(out mainNumberRegio, EnumNumberType.REGINONAL, false) && resultingNumberTemp.StartsWith(mainNumberRegio))
                                        {
                                            resultNumber = resultingNumberTemp.Substring(mainNumberRegio.Length, resultingNumberTemp.Length - mainNumberRegio.Length);
                                        }
                                        else
                                        {
                                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not convert from e164 to extension format!");
                                            return inputNumber;
                                        }
                                        break;
                                    default:
                                        break;
                                }
                                break;
                            default:
                                break;
                        }

                        // Catches both the unsupported target types and incoming types that no
                        // case handles, since those leave resultNumber null.
                        if (string.IsNullOrEmpty(resultNumber))
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not convert {0} to the format {1}!", resultingNumberTemp, requiredNumberType);
                            return inputNumber;
                        }
                        break;
                }

            // Reached by normal fall-through from the switch and by the Match&Replace goto; in
            // both cases resultNumber is already set.
            OutputResult:
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, "Input[{0}] Output[{1}]", inputNumber, resultNumber);

                if (isLocation)
                {
                    // Only INTERNAL yields "intern"; UNKNOWN and every other location type give
                    // "extern".
                    string locationReturnString = (requiredLocType == EnumLocationType.INTERNAL) ? "intern" : "extern";
                    return string.Format("{0}{1}{2}", resultNumber, '|', locationReturnString);
                }
                else
                {
                    return resultNumber;
                }
            }
            catch (Exception e)
            {
                // Any unexpected exception is logged, and control falls to the return below, which
                // echoes the input number.
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), e);
            }
            return inputNumber;
        }

        // 2019/11/05: Added GW inPrefix during conversion to map CALLEE numbers during outgoing calls to outbound GWs

        /// <summary>
        /// Verify gateway inPrefix and remove from <paramref name="number"/> if we found it there
        /// </summary>
        /// <returns>Return number without the inPrefix, if any</returns>
        static string TryRemoveGatewayInPrefixFromNumber(DbAccess dbAccess, CnoRules rules, string number, EnumNumberType numberType, string profileName)
        {
            // Dispatches on the type detected after the regex rewrite. Any other type is logged
            // and the number comes back unchanged, so the conversion continues without prefix
            // removal.
            if (numberType == EnumNumberType.E164)
            {
                return TryRemoveGatewayInPrefixFromE164Number(dbAccess, rules,
                                                              number, profileName);
            }
            else
            if (numberType == EnumNumberType.EXTENSION)
            {
                return TryRemoveGatewayInPrefixFromExtensionNumber(dbAccess,
                                                                   number, profileName);
            }
            else
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, $"TryRemoveGatewayInPrefix is only supported for Extension and E164 numbers!");
                // Return number, without a change.
                return number;
            }
        }

        /// <summary>
        /// Removes the gateway inPrefix from the very start of an extension. Example: inPrefix "9"
        /// and number "9123" give "123". A gateway lookup failure, an empty inPrefix or a number
        /// without that prefix all return the number unchanged.
        /// </summary>
        static string TryRemoveGatewayInPrefixFromExtensionNumber(DbAccess dbAccess, string number, string profileName)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, $"TryRemoveGatewayInPrefixFromExtensionNumber: number='{number}'; profileName='{profileName}'");
            FmcGw gateway;
            // The gateway is looked up by the SIP profile name, the same key used for the
            // Match&Replace lookup.
            if (!TryGetFmcGwByName(dbAccess, profileName, out gateway))
            {
                return number;
            }

            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, $"TryRemoveGatewayInPrefixFromExtensionNumber: number='{number}'; gateway.inPrefix='{gateway.inPrefix}'");

            string inPrefix = gateway.inPrefix;
            if (string.IsNullOrEmpty(inPrefix))
            {
                // No inPrefix to remove
                return number;
            }

            if (!number.StartsWith(inPrefix))
            {
                // number does not start with gw inPrefix, nothing to do here
                return number;
            }

            // Length arithmetic is safe because StartsWith above guarantees the number is at least
            // as long as the prefix.
            string numberWithoutInPrefix = number.Substring(inPrefix.Length, number.Length - inPrefix.Length);
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, $"Removed GatewayInPrefix '{inPrefix}': {number} -> {numberWithoutInPrefix}");
            return numberWithoutInPrefix;
        }

        /// <summary>
        /// In an E164 number the inPrefix sits right after the main number, so the main number is
        /// removed first, the prefix is stripped, and the main number is put back. Example: main
        /// "+4930123", inPrefix "9" and number "+49301239456" give "+4930123456".
        /// </summary>
        static string TryRemoveGatewayInPrefixFromE164Number(DbAccess dbAccess, CnoRules rules, string number, string profileName)
        {
            FmcGw gateway;
            if (!TryGetFmcGwByName(dbAccess, profileName, out gateway))
            {
                return number;
            }

            string inPrefix = gateway.inPrefix;
            if (string.IsNullOrEmpty(inPrefix))
            {
                // No inPrefix to remove
                return number;
            }

            string mainNumber;
            // Asks for the main number in E164 form without dialable formatting, so it can be
            // compared directly with the E164 input.
            if (!rules.TryGetMainNumber(out mainNumber, EnumNumberType.E164, false))
            {
                // Should newer happen?!
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, "Could not retrieve main number from CnoRules");
                return number;
            }

            // A number outside this profile's main number cannot carry the gateway inPrefix in the
            // expected place, so it is logged and kept unchanged.
            if (!number.StartsWith(mainNumber))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, $"The number '{number}' is E164 but does not start with the main number '{mainNumber}'");
                return number;
            }

            // The remainder after the main number is the only part checked for the inPrefix.
            string numberWithMainNumberRemoved = number.Substring(mainNumber.Length, number.Length - mainNumber.Length);
            if (!numberWithMainNumberRemoved.StartsWith(inPrefix))
            {
                // number does not start with gw inPrefix, nothing to do here
                return number;
            }

            // Remove gw inPrefix
            string numberWithoutInPrefix = mainNumber + numberWithMainNumberRemoved.Substring(inPrefix.Length,
                                                                                              numberWithMainNumberRemoved.Length - inPrefix.Length);
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.INFO, $"Removed GatewayInPrefix '{inPrefix}': {number} -> {numberWithoutInPrefix}");
            return numberWithoutInPrefix;


        }

        /// <summary>
        /// Wraps the throwing database lookup in the Try pattern so that callers can fall back to
        /// the unchanged number.
        /// </summary>
        static bool TryGetFmcGwByName(DbAccess dbAccess, string profileName, out FmcGw gateway)
        {
            // Set before the try block so the out parameter is assigned even when the lookup
            // throws.
            gateway = null;

            try
            {
                // Success is reported whenever no exception occurs; the returned gateway itself is
                // not checked here.
                gateway = CALBEREL_DbHelper.GetFmcGwByName(dbAccess, profileName);
                return true;
            }
            catch (Exception e)
            {
                // Only the message is logged, and false makes the callers return the number
                // unchanged.
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.ERROR, e.Message);
                return false;
            }
        }

        // End 2019/11/05

        static bool FillCnoRulesFromRow(DataRow a_row, out CnoRules a_rules, out string a_errorMsg)
        {
            // Copies one conversion-profile row into a new CnoRules. It returns false with the
            // exception message when a column is missing or holds a value of the wrong type.
            a_errorMsg = null;
            // Created before the try block, so on failure the caller receives a partly filled
            // object; GetConvertedNumber discards it when false is returned.
            a_rules = new CnoRules();
            bool result = false;

            try
            {
                // A database NULL becomes an empty string, so later code that calls string methods
                // on these rule fields does not receive null.
                a_rules.CountryCode = (DBNull.Value.Equals(a_row["countryCode"])) ? "" : (string)a_row["countryCode"];
                a_rules.AreaCode = (DBNull.Value.Equals(a_row["areaCode"])) ? "" : (string)a_row["areaCode"];
                a_rules.HomeNumber = (DBNull.Value.Equals(a_row["homeNumber"])) ? "" : (string)a_row["homeNumber"];

                // NULL handling for this integer column is left to the helper, whose result is not
                // range-checked here.
                a_rules.InternalLength = CALBEREL_Convert.ToInt32WithDBNullCheck(a_row["internalLength"]);

                a_rules.InternationalDialPrefix = (DBNull.Value.Equals(a_row["internationalDialPrefix"])) ? "" : (string)a_row["internationalDialPrefix"];
                a_rules.LongDistanceDialPrefix = (DBNull.Value.Equals(a_row["longDistanceDialPrefix"])) ? "" : (string)a_row["longDistanceDialPrefix"];

                // The extended columns are parsed only when they hold text. The result of the
                // parse helper is ignored, so the row still counts as loaded whatever it returns.
                string extended1Text = (DBNull.Value.Equals(a_row["extended_1"])) ? "" : (string)a_row["extended_1"];
                if (!string.IsNullOrEmpty(extended1Text))
                {
                    CALBEREL_Helper.TryGetDictionaryFromString(extended1Text, out a_rules.Extended_1);
                }

                string extended2Text = (DBNull.Value.Equals(a_row["extended_2"])) ? "" : (string)a_row["extended_2"];
                if (!string.IsNullOrEmpty(extended2Text))
                {
                    CALBEREL_Helper.TryGetDictionaryFromString(extended2Text, out a_rules.Extended_2);
                }

                // Reached only when every column read and cast succeeded.
                result = true;
            }
            catch (Exception e)
            {
                // Only the message is passed on; GetConvertedNumber logs it and returns the input
                // number.
                a_errorMsg = e.Message;
            }

            return result;
        }
    }
}
