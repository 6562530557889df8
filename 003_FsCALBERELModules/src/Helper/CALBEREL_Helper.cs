/*
 * Static helpers shared by the modules: they find FreeSWITCH directories, convert conference roles
 * and language codes to strings and paths, generate PINs, delete folder trees with name-based
 * exclusions, parse key/value and argument strings into dictionaries, and rewrite a string through
 * regex pattern/replacer pairs. Apart from the compiled E164Validator and the constants, the
 * methods share no state and each can be called on its own. Only the regex rewriter writes through
 * CALBEREL_Log.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using FreeSWITCH;
using FreeSWITCH.Native;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace FsCALBEREL_Modules.Helper
{
    internal static class CALBEREL_Helper
    {
        public enum ConfMemberType
        {
            Unknown,
            Master,
            Member
        }

        /// <summary>
        /// Accepts a '+' followed by 2 to 20 digits and nothing else. For example, "+4930123"
        /// passes, while "004930" and "+49 30" fail.
        /// </summary>
        public static Regex E164Validator { get; } = new(@"^\+\d{2,20}$", RegexOptions.Compiled);
        public const string Config = "conf";
        public const string AutoloadConfig = "autoload_config";
        public const string Conference_conf_xml = "conference.conf.xml";

        /// <summary>
        /// On Linux this returns an empty string without reading any variable. On other systems it
        /// reads the "base_dir" global variable and throws ApplicationException if the value is
        /// empty or the directory doesn't exist.
        /// </summary>
        public static string GetFsBaseDir()
        {
            string baseDir = "";
            if (CALBEREL_Helper.IsLinux() == true)
            {
                baseDir = "";
            }
            else
            {
                baseDir = freeswitch.getGlobalVariable("base_dir");                
                if (string.IsNullOrEmpty(baseDir) == true)
                {
                    throw new ApplicationException("Global Variable \"base_dir\" does not exist!");
                }

                if (Directory.Exists(baseDir) == false)
                {
                    throw new ApplicationException(string.Format("The directory [{0}] does not exist!", baseDir));
                }
            }
            return baseDir;
        }

        /// <summary>
        /// Throws ApplicationException when the configured db_dir is empty or isn't present on
        /// disk, so any path returned existed at the moment of the check.
        /// </summary>
        public static string GetFsDbDir()
        {
            string dbDir = freeswitch.SWITCH_GLOBAL_dirs.db_dir;
            if (string.IsNullOrEmpty(dbDir) == true)
            {
                throw new ApplicationException("The directory path 'db_dir' ist null or empty");
            }
            if (Directory.Exists(dbDir) == false)
            {
                throw new ApplicationException("The directory 'db_dir' at '" + dbDir + "' doesn't exist.");
            }

            return dbDir;
        }

        public static string GetXccCALBERELModule()
        {
            return "managedcore";
        }

        public static bool IsLinux()
        {
            return OperatingSystem.IsLinux();
        }

        /// <summary>
        /// Ignores case. Both "moderator" and "master" map to Master and any other text maps to
        /// Unknown. A null argument throws NullReferenceException from ToLower.
        /// </summary>
        public static ConfMemberType StringToConfMemberType(string a_type)
        {
            switch (a_type.ToLower())
            {
                case "moderator":
                case "master":
                    return ConfMemberType.Master;

                case "member":
                    return ConfMemberType.Member;

                default:
                    return ConfMemberType.Unknown;
            }
        }

        /// <summary>
        /// Master always gives "moderator", so "master" doesn't survive a round trip through
        /// StringToConfMemberType. Unknown gives an empty string.
        /// </summary>
        public static string ConfMemberTypeToString(ConfMemberType a_type)
        {
            switch (a_type)
            {
                case ConfMemberType.Master:
                    return "moderator";

                case ConfMemberType.Member:
                    return "member";

                default:
                    return "";
            }
        }
        
        /// <summary>
        /// The upper bound of GetInt32 is exclusive, so PinGen(1000, 10000) gives a value from 1000
        /// to 9999. When a_min isn't below a_max the method returns a_min and skips the generator,
        /// which would reject that range. No leading zeros are added.
        /// </summary>
        public static string PinGen(int a_min, int a_max)
        {
            int pin = a_min < a_max ? RandomNumberGenerator.GetInt32(a_min, a_max) : a_min;

            return Convert.ToString(pin);
        }

        /// <summary>
        /// UNKNOWN and any value not listed fall through to "en/us", while EN maps to "en/gb".
        /// </summary>
        public static string LanguageToPath(Language a_language)
        {
            switch (a_language)
            {
                default:
                case Language.UNKNOWN:
                    return "en/us";

                case Language.EN:
                    return "en/gb";

                case Language.DE:
                    return "de/de";

                case Language.FR:
                    return "fr/fr";

                case Language.IT:
                    return "it/it";
            }
        }

        /// <summary>
        /// Only the two-letter codes listed are recognised, ignoring case. Null or any other text,
        /// such as "en-us", takes the UNKNOWN path and gives "en/us".
        /// </summary>
        public static string LanguageStringToPath(string a_language)
        {
            if (a_language != null)
            {
                switch (a_language.ToLower())
                {
                    case "en":
                        return LanguageToPath(Language.EN);

                    case "de":
                        return LanguageToPath(Language.DE);

                    case "fr":
                        return LanguageToPath(Language.FR);

                    case "it":
                        return LanguageToPath(Language.IT);
                };
            }

            return LanguageToPath(Language.UNKNOWN);
        }

        /// <summary>
        /// Deletes the tree depth first, handling children before the folder itself. A directory
        /// whose name contains any exclude entry, ignoring case, is left untouched with all its
        /// contents; for example, the entry "log" also spares "Backlog". Attributes are reset and
        /// files made writable first so that read-only items can be removed.
        /// </summary>
        public static void DeleteFolderRecursive(DirectoryInfo a_baseDir, List<string> a_exclude)
        {
            foreach (string exludeDir in a_exclude)
            {
                if (a_baseDir.Name.ToUpper().Contains(exludeDir.ToUpper()) == true)
                {
                    return;
                }
            }

            a_baseDir.Attributes = FileAttributes.Normal;
            foreach (var folder in a_baseDir.GetDirectories())
            {
                DeleteFolderRecursive(folder, a_exclude);
            }
            foreach (var file in a_baseDir.GetFiles())
            {
                file.IsReadOnly = false;
                file.Delete();
            }
            // A folder that still holds an excluded subfolder stays.
            if (a_baseDir.GetDirectories().Length == 0)
                a_baseDir.Delete();
        }

        /// <summary>
        /// Keeps a_baseDir itself but empties it: each subfolder goes through DeleteFolderRecursive
        /// and the files directly inside are deleted. Nothing is removed if the base folder's own
        /// name matches an exclude entry.
        /// </summary>
        public static void DeleteFolderContentsRecursive(DirectoryInfo a_baseDir, List<string> a_exclude)
        {
            foreach (string exludeDir in a_exclude)
            {
                if (a_baseDir.Name.ToUpper().Contains(exludeDir.ToUpper()) == true)
                {
                    return;
                }
            }

            foreach (var folder in a_baseDir.GetDirectories())
            {
                DeleteFolderRecursive(folder, a_exclude);
            }

            foreach (var file in a_baseDir.GetFiles())
            {
                file.IsReadOnly = false;
                file.Delete();
            }
        }

        /// <summary>
        /// Splits on ';' unless separators are given, then splits each entry on '='. Empty parts
        /// are dropped first, so "a==1" still counts as a pair. Only entries that give exactly two
        /// parts are used, and for a duplicate key the first value is kept. Example:
        /// "a=1;b;a=2;c=x=y" gives {a:1} and true. The result is true once any entry formed a pair;
        /// otherwise the dictionary stays null.
        /// </summary>
        public static bool TryGetDictionaryFromString(this string a_keyValueString, out Dictionary<string, string>? a_dictionary, string[] a_seperator = null)
        {
            bool convert = false;
            a_dictionary = null;
            try
            {
                if (string.IsNullOrEmpty(a_keyValueString) == false)
                {
                    string[]? keyValueList = null;
                    if (a_seperator == null || a_seperator.Count() == 0)
                    {
                        keyValueList = a_keyValueString.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                    else
                    {
                        keyValueList = a_keyValueString.Split(a_seperator, StringSplitOptions.RemoveEmptyEntries);
                    }

                    if (keyValueList.Count() > 0)
                    {
                        foreach (string keyValue in keyValueList)
                        {
                            string[] keyPair = keyValue.Split(new [] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                            if (keyPair.Count() == 2)
                            {
                                if (a_dictionary == null)
                                {
                                    a_dictionary = new Dictionary<string, string>();
                                }

                                if (a_dictionary.ContainsKey(keyPair[0]) == false)
                                {
                                    a_dictionary.Add(keyPair[0], keyPair[1]);
                                }

                                convert = true;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception gives false, even if pairs were already added to the out
                // dictionary.
                return false;
            }

            return convert;
        }

        /// <summary>
        /// Returns true only for "true" after trimming, ignoring case. "1", "yes", null and empty
        /// text all give false.
        /// </summary>
        public static bool StringToBool(string a_bool)
        {
            if (string.IsNullOrEmpty(a_bool) == true)
            {
                return false;
            }

            if (a_bool.Trim().ToLower() == "true")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Entries are separated by "]|[" and each must split on ":|" into exactly one key and one
        /// value, which may be empty. Example: "a:|1]|[b:|2" gives {a:1, b:2}. A malformed entry or
        /// a duplicate key returns null and sets a_errorMessage, so no partial dictionary escapes.
        /// Input made only of separators gives null with no message.
        /// </summary>
        public static Dictionary<string, string>? ArgumentlistToDictionary(string a_argList, out string? a_errorMessage)
        {
            Dictionary<string, string> dict = null;
            a_errorMessage = null;
            if (string.IsNullOrEmpty(a_argList) == true)
            {
                a_errorMessage = "a_argList is null or empty!";
                return null;
            }

            string[] args = a_argList.Split(new string[] { "]|[" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string arg in args)
            {
                string[] kvPair = arg.Split(new string[] { ":|" }, StringSplitOptions.None);
                if (kvPair.Length != 2)
                {
                    a_errorMessage = "One key is requiered and only one value is supported!";
                    return null;
                }

                if (dict == null)
                {
                    dict = new Dictionary<string, string>();
                }        

                try
                {
                    // Dictionary.Add throws on a duplicate key, and its message becomes the error
                    // text.
                    dict.Add(kvPair[0], kvPair[1]);
                }
                catch (Exception e)
                {
                    a_errorMessage = e.Message;
                    return null;
                }
            }

            return dict;
        }

        /// <summary>
        /// a_patternReplacer holds a regex and its replacement in turn, all separated by "||", and
        /// the pairs are tried in order. The first pattern that matches rewrites the input with
        /// Regex.Replace and ends the search. Example: "^0(\d+)$||+49$1" turns "030123" into
        /// "+4930123". A trailing pattern with no replacement is ignored. An invalid pattern or a
        /// null a_patternReplacer is logged at error level and gives false.
        /// </summary>
        public static bool TryToMatchPatternReplacer(string a_string, string a_patternReplacer, out string? a_result)
        {
            a_result = null;
            bool match = false;
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.Debug, 
                "Start TryToMatchPatternReplacer a_string: {0}\n\ta_patternReplacer ", new object[] { });
            string pattern = "";
            string replacer = "";
            try
            {
                string[] patternsAndReplacers = a_patternReplacer.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i + 1 < patternsAndReplacers.Length; i = i + 2)
                {
                    pattern = patternsAndReplacers[i];
                    replacer = patternsAndReplacers[i + 1];
                    Regex compiledRegex = new Regex(pattern, System.Text.RegularExpressions.RegexOptions.Compiled);
                    if (compiledRegex.IsMatch(a_string))
                    {
                        a_result = compiledRegex.Replace(a_string, replacer);
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.Info,
                            "Match - Regex: {0} Replacer: {1} Result: {2}", new object[] { pattern, replacer, a_result });
                        match = true;
                        return match;
                    }
                }

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.Debug, "No Match!", new object[] { });
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), FreeSWITCH.LogLevel.Err,
                    "Pattern: {0} Replacer: {1}\n{2}", new object[] { pattern, replacer, ex.Message });
            }

            return match;
        }
    }
}
