/*
 * Builds dbApiCmd objects that get, delete or set a DialParameter entry keyed by gateway name. It
 * also turns a two-column table of string pairs into one delimited string and parses that string
 * back into a list. Each builder wraps a single DialParameter in Items and sets the action. When a
 * mandatory argument is null or empty, a builder returns null instead of a command. Both
 * converters use "||" inside a pair and "]||[" between pairs, so pairs that contain neither
 * separator come back in the same order.
 */
using System.Collections.Generic;
using System.Text;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.CnoDataHelper
{
	public static class CnoDataHelper
	{
		public static dbApiCmd GetCommandObjectDeleteCnoData(string a_gatewayName)
		{
			// A null or empty gateway name gives null, so callers must check the result. Only
			// gwName is filled; the other DialParameter fields keep their defaults.
			if (string.IsNullOrEmpty(a_gatewayName))
			{
				return null;
			}
			DialParameter dialParameter = new DialParameter();
			dialParameter.gwName = a_gatewayName;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.delete;
			cmdObj.Items = new object[] { dialParameter };
			return cmdObj;
		}



		/// <summary>
		/// This has the same shape as the delete builder but uses Action.get, so the lookup key is
		/// the gateway name alone.
		/// </summary>
		public static dbApiCmd GetCommandObjectGetCnoData(string a_gatewayName)
		{
			if (string.IsNullOrEmpty(a_gatewayName))
			{
				return null;
			}
			DialParameter dialParameter = new DialParameter();
			dialParameter.gwName = a_gatewayName;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.get;
			cmdObj.Items = new object[] { dialParameter };
			return cmdObj;
		}


		/// <summary>
		/// Get <code>CommandObject</code> for Set DialParameter entry
		/// </summary>
		/// <param name="a_gatewayName">Mandatory</param>
		/// <param name="a_countryCode">Mandatory</param>
		/// <param name="a_internalLength">Mandatory</param>
		public static dbApiCmd GetCommandObjectSetCnoData(
			string a_gatewayName,
			string a_areaCode,
			string a_countryCode,
			string a_homeNumber,
			uint a_internalLength,
			string a_internationalDialPrefix = null,
			string a_longDistanceDialPrefix = null,
			string a_extended_1 = null,
			string a_extended_2 = null)
		{
			// Only the gateway name and country code are checked; a_internalLength is taken as
			// given, including 0.
			if (string.IsNullOrEmpty(a_gatewayName) || string.IsNullOrEmpty(a_countryCode))
			{
				return null;
			}

			DialParameter dialParameter = new DialParameter();
			dialParameter.gwName = a_gatewayName;
			// Optional strings that are null become "", so after this block no string field of the
			// entry is null.
			dialParameter.areaCode = a_areaCode ?? "";
			dialParameter.countryCode =a_countryCode;
			dialParameter.homeNumber = a_homeNumber ?? "";
			dialParameter.internalLength = a_internalLength;
			dialParameter.internationalDialPrefix = a_internationalDialPrefix ?? "";
			dialParameter.longDistanceDialPrefix = a_longDistanceDialPrefix ?? "";
			dialParameter.extended_1 = a_extended_1 ?? "";
			dialParameter.extended_2 = a_extended_2 ?? "";

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.set;
			cmdObj.Items = new object[] { dialParameter };
			return cmdObj;
		}


		/// <summary>
		/// Joins each row as "key||value" and puts "]||[" between rows. For example,
		/// {{"a","b"},{"c","d"}} becomes "a||b]||[c||d".
		/// </summary>
		public static bool TryCnoRegExpReplacerToString(string[,] a_regexpReplacer, out string a_output)
		{
			a_output = null;
			// The table needs at least one row and exactly two columns. Otherwise the method
			// returns false and a_output stays null.
			if (a_regexpReplacer == null || a_regexpReplacer.GetLength(0) == 0 || a_regexpReplacer.GetLength(1) != 2)
			{
				return false;
			}
			StringBuilder output = new StringBuilder();
			for (int i = 0; i < a_regexpReplacer.GetLength(0); i++)
			{
				// A row is skipped without notice if either cell is null or empty, so the output
				// can hold fewer pairs than the table has rows.
				if(
					!string.IsNullOrEmpty(a_regexpReplacer[i, 0]) &&
					!string.IsNullOrEmpty(a_regexpReplacer[i, 1]))
				{
					// The separator goes only between entries, so the result never starts or ends
					// with "]||[".
					if (output.Length > 0)
					{
						output.Append("]||[");
					}
					output.AppendFormat("{0}||{1}", a_regexpReplacer[i, 0], a_regexpReplacer[i, 1]);
				}
			}
			// If every row was skipped, the method returns false and a_output stays null.
			if(output.Length > 0)
            {
				a_output = output.ToString();
				return true;
            }
			return false;
		}
		public static bool TryCnoRegExpReplacerStringToList(string a_regexpReplacerString, out List<KeyValuePair<string, string>> a_output)
		{
			a_output = null;
			if (string.IsNullOrEmpty(a_regexpReplacerString))
			{
				return false;
			}
			// Empty segments are dropped, so "a||b]||[]||[c||d" still yields two pairs.
			string[] keyValues = a_regexpReplacerString.Split(new string[] { "]||[" }, System.StringSplitOptions.RemoveEmptyEntries);
			foreach (string keyValue in keyValues)
			{
				// A segment counts only if it splits into exactly two non-empty parts. "a||b||c"
				// gives three parts and "a||" gives one, so both are ignored.
				string[] pair = keyValue.Split(new string[] { "||" }, System.StringSplitOptions.RemoveEmptyEntries);
				if (pair.Length == 2)
				{
					// The list is created only when the first valid pair is found, so a_output
					// stays null if none is found.
					if(a_output == null)
                    {
						a_output = new List<KeyValuePair<string, string>> ();
					}
					a_output.Add(new KeyValuePair<string, string>(pair[0], pair[1]));
				}
			}
			if(a_output == null || a_output.Count == 0)
            {
				return false;
			}
			return true;
		}
	}
}
