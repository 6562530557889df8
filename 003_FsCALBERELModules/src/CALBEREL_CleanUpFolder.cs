/*
 * Deletes files whose last write is older than a given age from a FreeSWITCH folder named in the
 * arguments. Execute answers a help request, turns the argument string into a key/value dictionary
 * and checks the four required keys. It then converts criteriaValue and criteriaUnit into a
 * TimeSpan, resolves the folder through a global variable and deletes each matching top-level
 * file. Per-file delete errors are only logged, while argument and lookup errors end the command
 * with -ERR and the message.
 */
using System;
using System.IO;
using System.Collections.Generic;
using FreeSWITCH;
using FreeSWITCH.Native;
using FsCALBEREL_Modules.Helper;


namespace FsCALBEREL_Modules
{
	public class CALBEREL_CleanUpFolder : IApiPlugin
	{

		private string HelpText =
			$"\n" +
            $"Usage:\n" +
            $"\t{CALBEREL_Helper.GetXccCALBERELModule()} CALBEREL_CleanUpFolder " +
            $"folder:|recordings]|[deleteCriteria:|lastChangeTime]|[criteriaValue:|12]|[criteriaUnit:|hours\n" +
            $"\n" +
            $"Description: Delete all files in the 'recordings' folder that are older than 12 hours\n" +
            $"\tParameter seperator \t']|['\n" +
            $"\tKey- value- separator \t':|'\n\n" +
			$"\tfolder:|\t\tFreeSwitch folder accepted only.\n\n" +
			$"\tdeleteCriteria:|\tfolder property which is checked for deletion\n" +
			$"\t\t\t\tpossible value 'lastChangeTime'\n" +
			$"\tcriteriaValue:|\t\tvalue with which the property is checked.\n" +
			$"\t\t\t\tValid is a positive number integer only.\n\n" +
            $"\tcriteriaUnit:|\tUnit of measurement with which the number is evaluated\n" +
            $"\t\t\t\tValid is 'hours', 'minutes' and 'seconds'\n" +
            $"\n" ;
        public void Execute(ApiContext a_context)
		{
			
			// Matching is exact, so "HELP" or "help " is handled as an argument list, not as a
			// help request.
			if(a_context.Arguments == "help" || a_context.Arguments == "--help" || a_context.Arguments == "-h")
			{
				a_context.Stream.Write($"+OK {this.HelpText}");
                return;
            }

            try
			{
				string sError = string.Empty;
				Dictionary<string, string> pArgList = CALBEREL_Helper.ArgumentlistToDictionary(a_context.Arguments.Trim(), out sError);

				// A null dictionary means the helper rejected the string, and its error text is
				// passed on in the -ERR reply.
				if (pArgList == null)
                {
                    throw new System.ApplicationException(@"Argument list error: " + sError);
                }

                // Exactly four keys are required, so an extra key fails here even when all four
                // needed ones are present.
                if (pArgList.Count != 4)
				{
				    throw new System.ApplicationException(@"The argument list must have a size between 2 and 5!!");
				}

				#region parse argument values

				if (!pArgList.TryGetValue("folder", out string sFolder))
                {
                    throw new System.ApplicationException(@"The key word 'folder' is missing!!");
                }

				if (!pArgList.TryGetValue("deleteCriteria", out string sDeleteCriteria))
                {
                    throw new System.ApplicationException(@"The key word 'deleteCriteria' is missing!!");
                }

				// criteriaValue must parse as a positive Int32; "0", "-3" and "12h" all fail here.
				if (!pArgList.TryGetValue("criteriaValue", out string sCriteriaValue) || !Int32.TryParse(sCriteriaValue, out int iCriteriaValue) || iCriteriaValue <= 0)
                {
                    throw new System.ApplicationException(@"The key word 'criteriaValue' is missing, or the value isn't a number, or the number is equal or smaller like '0'!!");
                }

				if (!pArgList.TryGetValue("criteriaUnit", out string sCriteriaUnit))
                {
                    throw new System.ApplicationException(@"The key word 'criteriaUnit' is missing!!");
                }

				TimeSpan criteriaTimeValue;

				// Unit names are matched case-sensitively; e.g. 12 with "hours" gives a 12-hour
				// span. A very large value such as 2147483647 hours overflows TimeSpan, throws,
				// and ends in -ERR.
				switch (sCriteriaUnit)
				{
					
					case "hours":
						criteriaTimeValue = TimeSpan.FromHours(iCriteriaValue);
						break;

                    case "minutes":
                        criteriaTimeValue = TimeSpan.FromMinutes(iCriteriaValue);
                        break;

                    case "seconds":
                        criteriaTimeValue = TimeSpan.FromSeconds(iCriteriaValue);
                        break;

                    default:
                        throw new System.ApplicationException(@"The unit '" + sCriteriaUnit + "' is not supported!");
				}

				#endregion parse argument values

				#region determin folder

				Api freeswitchNativeApi = new Api(null);
				string sFolderPath = string.Empty;

				// "recordings" is the only accepted folder, and its path is read from the
				// recordings_dir global variable at run time.
				if (sFolder == "recordings")
				{
					sFolderPath = freeswitchNativeApi.Execute("global_getvar", "recordings_dir");
				}
				else
				{
					throw new System.ApplicationException(@"The folder '" + sFolder + "' is not supported!");
				}

				// Path.GetFullPath resolves a relative value against the process working directory
				// and throws on an empty value, which also ends in -ERR.
				sFolderPath = Path.GetFullPath(sFolderPath);

				DirectoryInfo dirInfo = new DirectoryInfo(sFolderPath);

				#endregion determin folder

				#region iterate through directory

				// GetFiles lists only the top level, so subfolders and their files are never
				// touched.
				FileInfo[] fileInfos = dirInfo.GetFiles();
				foreach (FileInfo fileInfo in fileInfos)
				{
					// A file is deleted only when it is strictly older than the span: with 12
					// hours, a file last written 12 h 1 s ago is deleted and one written exactly
					// 12 h ago is kept. Comparing UTC times keeps daylight-saving changes out of
					// the age.
					if ((DateTime.UtcNow - fileInfo.LastWriteTimeUtc) > criteriaTimeValue)
					{
						CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"Delete file '{fileInfo.Name}' from '{dirInfo.FullName}'");

						try
                        {
							// delete file
							fileInfo.Delete();
						}
						catch (Exception ex)
						{
							// A file that cannot be deleted is logged and skipped; the loop
							// continues and the reply is still +OK.
							CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
						}
					}
				}

                #endregion iterate through directory

                a_context.Stream.Write("+OK");
		    }
            catch (Exception ex)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
				// Only the message goes into the reply, while the log receives the whole
				// exception.
				a_context.Stream.Write($"-ERR {ex.Message}");
			}

		}

		public void ExecuteBackground(ApiBackgroundContext a_context)
		{
			throw new NotSupportedException();
		}

	}

}
