/*
 * Builds dbApiCmd objects around one FmcGw: to delete a gateway, or to delete, get or set one line
 * number under a gateway. It also converts FmcGwFmcUserParam and FmcGwParam arrays to and from a
 * "name=value;" string and into dictionaries. Each builder returns null when a mandatory string is
 * null or empty. The two parameter types go through identical conversion code, so a string built
 * from one array parses back into entries with the same names and values, as long as the values
 * contain no '=' or ';'.
 */
using System.Collections.Generic;
using System;

namespace CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper
{
	public static class FsXmlLibOneNumber
	{
        /// <summary>
		/// Get <code>CommandObject</code> for deleting external OneNumber FmcGateway.
		/// </summary>
		/// <param name="a_gateway">gateway to delete. Param is mandatory.</param>
		public static dbApiCmd GetCommandObjectDeleteFmcGateway(string a_gateway)
        {
			if (string.IsNullOrEmpty(a_gateway))
            {
				return null;
            }
			FmcGw gateway = new FmcGw();
			gateway.name = a_gateway;
			// FmcUser is set to null, so the command names only the gateway. This is how it
			// differs from the number-delete command, which fills FmcUser.
			gateway.FmcUser = null;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.delete;
			cmdObj.Items = new object[] { gateway };
			return cmdObj;
        }

		/// <summary>
		/// Get <code>CommandObject</code> for deleting external OneNumber User.
		/// </summary>
		/// <param name="a_lineNumber">external OneNumber number. Param is mandatory.</param>
		/// <param name="a_gateway">gateway to delete. Param is mandatory.</param>
		public static dbApiCmd GetCommandObjectDeleteFmcNumber(string a_lineNumber, string a_gateway)
		{
			if (string.IsNullOrEmpty(a_lineNumber) || string.IsNullOrEmpty(a_gateway))
			{
				return null;
			}
			FmcGw gateway = new FmcGw();
			gateway.name = a_gateway;
			gateway.FmcUser = new FmcGwFmcUser();
			gateway.FmcUser.lineNumber = a_lineNumber;
			// Of the builders in this file, only this one sets followMe; the get and set builders
			// leave it unassigned.
			gateway.FmcUser.followMe = FollowMe.disabled;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.delete;
			cmdObj.Items = new object[] { gateway };
			return cmdObj;
		}

		/// <summary>
		/// Get <code>CommandObject</code> for get accounted external OneNumber Numbers.
		/// </summary>
		/// <param name="a_lineNumber">external OneNumber number that should get accounted. Param is mandatory.</param>
		/// <param name="a_gateway">gateway for get accounted numbers. Param is mandatory.</param>
		public static dbApiCmd GetCommandObjectGetFmcNumber(string a_lineNumber, string a_gateway)
		{
			// Both arguments are mandatory; if either is null or empty, the method returns null.
			if (string.IsNullOrEmpty(a_lineNumber) || string.IsNullOrEmpty(a_gateway))
			{
				return null;
			}
			FmcGw gateway = new FmcGw();
			gateway.name = a_gateway;
			gateway.FmcUser = new FmcGwFmcUser();
			gateway.FmcUser.lineNumber = a_lineNumber;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.get;
			cmdObj.Items = new object[] { gateway };
			return cmdObj;
		}

		/// <summary>
		/// Get <code>CommandObject</code> for set accounted external OneNumber Numbers.
		/// </summary>
		/// <param name="a_gateway">Name of gatway from gateway where the numbers should be insert.</param>
		/// <param name="a_lineNumber">external OneNumber number that should get accounted. Param is mandatory.</param>
		public static dbApiCmd GetCommandObjectSetFmcNumber(string a_gateway, string a_lineNumber)
		{
			// Unlike the delete and get builders, this method takes the gateway first and the line
			// number second.
			if (string.IsNullOrEmpty(a_lineNumber) || string.IsNullOrEmpty(a_gateway))
			{
				return null;
			}
			FmcGw gateway = new FmcGw();
			gateway.name = a_gateway;
			gateway.FmcUser = new FmcGwFmcUser();
			gateway.FmcUser.lineNumber = a_lineNumber;

			dbApiCmd cmdObj = new dbApiCmd();
			cmdObj.action = Action.set;
			cmdObj.Items = new object[] { gateway };
			return cmdObj;
		}

		/// <summary>
		/// Appends "name=value;" for each entry with a non-empty name. A null or empty value gives
		/// "name=;", so {a=1},{b=null} becomes "a=1;b=;". A null or empty array gives "".
		/// </summary>
		public static string FmcGwFmcUserParamArrayToString(this FmcGwFmcUserParam[] a_arg)
		{
			string output = "";
			if (a_arg != null && a_arg.Length != 0)
			{
				foreach (FmcGwFmcUserParam param in a_arg)
				{
					if (!string.IsNullOrEmpty(param.name))
					{
						output = string.Format("{0}{1}={2};", output, param.name, string.IsNullOrEmpty(param.value) ? "" : param.value);
					}
				}
			}
			return output;
		}
		public static FmcGwFmcUserParam[] StringToFmcGwFmcUserParamArray(this string a_arg)
		{
			List<FmcGwFmcUserParam> list = new List<FmcGwFmcUserParam>();
			if (!string.IsNullOrEmpty(a_arg))
			{
				// Splits on ';' and drops empty segments, then splits each segment on '=' and
				// keeps empty parts. For example, "a=1;b=;c" gives a="1", b="" and c="". A segment
				// that starts with '=' is skipped. For "x=1=2" only "1" is kept as the value.
				string[] pairs = a_arg.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
				foreach (string entry in pairs)
				{
					string[] pair = entry.Split(new char[] { '=' }, System.StringSplitOptions.None);
					if (pair.Length != 0 && !string.IsNullOrEmpty(pair[0]))
					{
						FmcGwFmcUserParam param = new FmcGwFmcUserParam();
						param.name = pair[0];
						param.value = pair.Length < 2 || pair[1] == null ? "" : pair[1];

						list.Add(param);
					}
				}
			}
			return list.ToArray();
		}
		/// <summary>
		/// A null or empty array gives an empty dictionary, not null. A null value is stored as "".
		/// </summary>
		public static Dictionary<string, string> FmcGwFmcUserParamArrayToDictionary(FmcGwFmcUserParam[] a_arg)
		{
			Dictionary<string, string> output = new Dictionary<string, string>();
			if (a_arg == null || a_arg.Length == 0)
			{
				return output;
			}
			foreach (FmcGwFmcUserParam param in a_arg)
			{
				if (!string.IsNullOrEmpty(param.name))
				{
					try
					{
						// Add throws on a repeated name and the empty catch ignores it, so the
						// first occurrence wins. For example, a=1 then a=2 keeps "1".
						output.Add(param.name, param.value == null ? "" : param.value);
					} catch { }
				}
			}
			return output;
		}


		/// <summary>
		/// Uses the same format as FmcGwFmcUserParamArrayToString, applied to gateway parameters.
		/// </summary>
		public static string FmcGwParamArrayToString(this FmcGwParam[] a_arg)
		{
			string output = "";
			if (a_arg != null && a_arg.Length != 0)
			{
				foreach (FmcGwParam param in a_arg)
				{
					if (!string.IsNullOrEmpty(param.name))
					{
						output = string.Format("{0}{1}={2};", output, param.name, string.IsNullOrEmpty(param.value) ? "" : param.value);
					}
				}
			}
			return output;
		}
		/// <summary>
		/// Uses the same parsing rules as StringToFmcGwFmcUserParamArray, producing FmcGwParam
		/// entries.
		/// </summary>
		public static FmcGwParam[] StringToFmcGwParamArray(this string a_arg)
		{
			List<FmcGwParam> list = new List<FmcGwParam>();
			if (!string.IsNullOrEmpty(a_arg))
			{
				string[] pairs = a_arg.Split(new char[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries);
				foreach (string entry in pairs)
				{
					string[] pair = entry.Split(new char[] { '=' }, System.StringSplitOptions.None);
					if (pair.Length != 0 && !string.IsNullOrEmpty(pair[0]))
					{
						FmcGwParam param = new FmcGwParam();
						param.name = pair[0];
						param.value = pair.Length < 2 || pair[1] == null ? "" : pair[1];

						list.Add(param);
					}
				}
			}
			return list.ToArray();
		}
		public static Dictionary<string, string> FmcGwParamArrayToDictionary(FmcGwParam[] a_arg)
		{
			Dictionary<string, string> output = new Dictionary<string, string>();
			if (a_arg == null || a_arg.Length == 0)
			{
				return output;
			}
			foreach (FmcGwParam param in a_arg)
			{
				if (!string.IsNullOrEmpty(param.name))
				{
					try
					{
						// As with user parameters, a repeated name keeps its first value because
						// the failing Add is ignored.
						output.Add(param.name, param.value == null ? "" : param.value);
					} catch { }
				}
			}
			return output;
		}
	}
}
