/*
 * Holds one number plan: country code, area code, home number, the length of internal extensions
 * and the international and long-distance dial prefixes, plus two optional string dictionaries
 * whose Extended_1 entries are read through the properties below. TryGetMainNumber builds the
 * plan's main number in a requested format. GetNumberType sorts a number by its length and prefix.
 * GetLocationType joins the two: a number is internal when it starts with the main number written
 * in the same format and the digits left over fit into InternalLength. ToString builds a text dump
 * once and caches it.
 */
using System.Collections.Generic;
using System.Text;

namespace FsCALBEREL_Modules.CNO_lib
{
    internal class CnoRules
    {
        /// <summary>
        /// Ländervorwahl
        /// </summary>
        public string CountryCode;

        /// <summary>
        /// Ortsvorwahl (National)
        /// </summary>
        public string AreaCode;

        /// <summary>
        /// Stammnummer
        /// </summary>
        public string HomeNumber;

        /// <summary>
        /// Anzahl der maximalen Erstellbaren Interner Rufnummern
        /// (Länge der internen Rufnummer)
        /// </summary>
        public int InternalLength;

        /// <summary>
        /// Internationale Weähl Nummer (Mit der per Waei ins Ausland gesendet wird)
        /// </summary>
        public string InternationalDialPrefix;

        /// <summary>
        /// Nationale Weahl Nummer (Mit der per Waei anrufe ins Ortsnetz gesendet werden)
        /// </summary>
        public string LongDistanceDialPrefix;

        /// <summary>
        /// Zusätzliche Parameter 1
        /// Externe Wählnummern
        /// </summary>
        public Dictionary<string, string>? Extended_1;

        /// <summary>
        /// Zusätzliche Parameter 2
        /// Maskierungsvorschriften
        /// </summary>
        public Dictionary<string, string>? Extended_2;

        /// <summary>
        /// String representation of the rules
        /// </summary>
        private string? m_toString;

        /// <summary>
        /// Every string field starts as empty rather than null, so the prefix checks and appends
        /// below never see null; Extended_1 and Extended_2 stay null until set, and every property
        /// guards against that.
        /// </summary>
        public CnoRules()
        {
            CountryCode = "";
            AreaCode = "";
            HomeNumber = "";
            InternalLength = 0;
            InternationalDialPrefix = "";
            LongDistanceDialPrefix = "";
        }

        /// <summary>
        /// Empty when Extended_1 is null or has no such key; TryGetMainNumber puts it in front of
        /// the other prefixes only for dialable numbers.
        /// </summary>
        public string ExternalDialPrefix
        {
            get
            {
                if (Extended_1 != null && Extended_1.ContainsKey("externalDialPrefix"))
                {
                    return Extended_1["externalDialPrefix"];
                }

                return "";
            }
        }

        public bool StripExtDialPrefixInbound
        {
            get
            {
                // Only the exact lowercase text "true" counts, so "True" or "1" reads as false.
                return Extended_1 != null
                                    && Extended_1.ContainsKey("stripExtDialPrefixInbound")
                                    && Extended_1["stripExtDialPrefixInbound"] == "true";
            }
        }

        public bool StripExtDialPrefixOutbound
        {
            get
            {
                return Extended_1 != null
                    && Extended_1.ContainsKey("stripExtDialPrefixOutbound")
                    && Extended_1["stripExtDialPrefixOutbound"] == "true";
            }
        }

        /// <summary>
        /// Returns the raw pattern text, or empty when it is not configured; nothing here checks
        /// that it is a valid pattern.
        /// </summary>
        public string RegExpPhoneToDisplay
        {
            get
            {
                if (Extended_1 != null && Extended_1.ContainsKey("regExpPhoneToDisplay"))
                {
                    return Extended_1["regExpPhoneToDisplay"];
                }

                return "";
            }
        }

        public string RegExpDisplayToDisplay
        {
            get
            {
                if (Extended_1 != null && Extended_1.ContainsKey("regExpDisplayToDisplay"))
                {
                    return Extended_1["regExpDisplayToDisplay"];
                }

                return "";
            }
        }

        /// <summary>
        /// Fails with a null number only when CountryCode is empty. With CountryCode "49", AreaCode
        /// "89", HomeNumber "1234", InternationalDialPrefix "00" and LongDistanceDialPrefix "0":
        /// E164 gives "+49891234", INTERNATIONAL "0049891234", NATIONAL "0891234" and REGINONAL
        /// "1234". Any other type matches no case and returns true with an empty string.
        /// </summary>
        public bool TryGetMainNumber(out string? a_number, EnumNumberType a_type, bool a_dialable = false)
        {
            a_number = null;

            if (string.IsNullOrEmpty(CountryCode))
            {
                return false;
            }

            StringBuilder builder = new StringBuilder();

            switch (a_type)
            {
                case EnumNumberType.E164:
                case EnumNumberType.INTERNATIONAL:
                    //Vorne ein + an den string hängen
                    if (a_type == EnumNumberType.E164)
                    {
                        builder.Append("+");
                    }
                    //Vorne das 00 an den string hängen
                    else
                    {
                        // For a dialable number with ExternalDialPrefix "0", the INTERNATIONAL
                        // form above becomes "00049891234".
                        builder.Append(a_dialable
                            ? ExternalDialPrefix + InternationalDialPrefix
                            : InternationalDialPrefix);
                    }
                    builder.Append(CountryCode);
                    builder.Append(AreaCode);
                    builder.Append(HomeNumber);
                    break;

                case EnumNumberType.NATIONAL:
                    builder.Append(a_dialable
                        ? ExternalDialPrefix + LongDistanceDialPrefix
                        : LongDistanceDialPrefix);
                    builder.Append(AreaCode);
                    builder.Append(HomeNumber);
                    break;

                case EnumNumberType.REGINONAL:
                    // The regional form has no area or country code, only the optional external
                    // prefix before the home number.
                    builder.Append(a_dialable ? ExternalDialPrefix : "");
                    builder.Append(HomeNumber);
                    break;
            }
            a_number = builder.ToString();

            return true;
        }
        /// <summary>
        /// The order of the tests decides the result. With InternalLength 3 and prefixes "00" and
        /// "0", "123" is EXTENSION, "+4989…" is E164, and "0049…" is INTERNATIONAL because the "00"
        /// test runs before the "0" test, which any such number would also pass. An empty prefix
        /// makes StartsWith true for every number, so the first empty prefix reached claims all
        /// remaining numbers.
        /// </summary>
        public EnumNumberType GetNumberType(string a_number)
        {
            EnumNumberType l_type = EnumNumberType.UNKNOWN;

            // The length test comes first, so a short number is an extension even when it starts
            // with "+" or a prefix.
            if (InternalLength >= a_number.Length)
            {
                l_type = EnumNumberType.EXTENSION;
            }
            else if (a_number.StartsWith("+"))
            {
                l_type = EnumNumberType.E164;
            }
            else if (a_number.StartsWith(InternationalDialPrefix))
            {
                l_type = EnumNumberType.INTERNATIONAL;
            }
            else if (a_number.StartsWith(LongDistanceDialPrefix))
            {
                l_type = EnumNumberType.NATIONAL;
            }
            else if (a_number.Length > InternalLength)
            {
                l_type = EnumNumberType.REGINONAL;
            }

            return l_type;
        }

        /// <summary>
        /// With the example plan and InternalLength 3, "+49891234567" starts with "+49891234" and
        /// leaves "567", three digits, so it is INTERNAL; "+4989123456789" leaves five digits and
        /// is EXTERNAL. The main number is always built non-dialable here, so a number carrying the
        /// external dial prefix does not match it. UNKNOWN comes back when CountryCode is empty or
        /// the type has no case below.
        /// </summary>
        public EnumLocationType GetLocationType(string a_number)
        {
            string? l_number = "";

            switch (GetNumberType(a_number))
            {
                case EnumNumberType.EXTENSION:
                    return EnumLocationType.INTERNAL;

                case EnumNumberType.E164:
                    if (TryGetMainNumber(out l_number, EnumNumberType.E164))
                    {
                        if (a_number.StartsWith(l_number!) == true
                            && a_number.Substring(l_number!.Length).Length <= InternalLength)
                        {
                            return EnumLocationType.INTERNAL;
                        }
                        else
                        {
                            return EnumLocationType.EXTERNAL;
                        }
                    }

                    break;

                case EnumNumberType.INTERNATIONAL:
                    if (TryGetMainNumber(out l_number, EnumNumberType.INTERNATIONAL))
                    {
                        if (a_number.StartsWith(l_number!) == true
                           && a_number.Substring(l_number!.Length).Length <= InternalLength)
                        {
                            return EnumLocationType.INTERNAL;
                        }
                        else
                        {
                            return EnumLocationType.EXTERNAL;
                        }
                    }
                    break;

                case EnumNumberType.NATIONAL:
                    if (TryGetMainNumber(out l_number, EnumNumberType.NATIONAL))
                    {
                        if (a_number.StartsWith(l_number!) == true
                            && a_number.Substring(l_number!.Length).Length <= InternalLength)
                        {
                            return EnumLocationType.INTERNAL;
                        }
                        else
                        {
                            return EnumLocationType.EXTERNAL;
                        }
                    }
                    break;

                case EnumNumberType.REGINONAL:
                    if (TryGetMainNumber(out l_number, EnumNumberType.REGINONAL))
                    {
                        if (a_number.StartsWith(l_number!) == true
                            && a_number.Substring(l_number!.Length).Length <= InternalLength)
                        {
                            return EnumLocationType.INTERNAL;
                        }
                        else
                        {
                            return EnumLocationType.EXTERNAL;
                        }
                    }
                    break;
            }

            return EnumLocationType.UNKNOWN;
        }

        /// <summary>
        /// The text is built on the first call and cached; later changes to the fields or
        /// dictionaries do not show in it.
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrEmpty(m_toString))
            {
                StringBuilder builder = new StringBuilder();

                builder.AppendFormat("CNO parameter:\n\t\tCountryCode={0}", CountryCode);
                builder.AppendFormat("\n\t\tAreaCode={0}", AreaCode);
                builder.AppendFormat("\n\t\tHomeNumber={0}", HomeNumber);
                builder.AppendFormat("\n\t\tInternalLength={0}", InternalLength);
                builder.AppendFormat("\n\t\tInternationalDialPrefix={0}", InternationalDialPrefix);
                builder.AppendFormat("\n\t\tLongDistanceDialPrefix={0}", LongDistanceDialPrefix);
                builder.Append("\n\t\tExtended_1");
                if (Extended_1 != null)
                {
                    foreach (KeyValuePair<string, string> keyValuePair in Extended_1)
                    {
                        builder.AppendFormat("\n\t\t\t{0}={1}", keyValuePair.Key, keyValuePair.Value);
                    }
                }

                builder.Append("\n\t\tExtended_2");
                if (Extended_2 != null)
                {
                    foreach (KeyValuePair<string, string> keyValuePair in Extended_2)
                    {
                        builder.AppendFormat("\n\t\t\t{0}={1}", keyValuePair.Key, keyValuePair.Value);
                    }
                }

                m_toString = builder.ToString();
            }

            return m_toString;
        }
    }
}
