/*
 * Two FreeSWITCH application plugins that set the caller ID number a call presents.
 * CALBEREL_ExportCallerIdNo reads channel variables and picks a number for legs originated later
 * from this channel. It uses export with the nolocal: prefix, so the current channel keeps its own
 * values. Each export sets the caller ID name to _undef_ and then the number.
 * CALBEREL_ForceOverwriteCallerID takes the number from its arguments and sets caller_id_number on
 * the current channel's caller profile.
 */
using System;
using FreeSWITCH;

using FsCALBEREL_Modules.Helper;




namespace FsCALBEREL_Modules
{
	public class CALBEREL_ExportCallerIdNo : FreeSWITCH.IAppPlugin
	{
		/// <summary>
		/// Legs that are not softphone or AnyDevice legs, and legs without a usable CLIP setting,
		/// pass on the current number, but only on outbound calls. All other legs go through the
		/// switch, where clipMode and isDestInternal choose between clip and clipIntern.
		/// </summary>
		public void Run(FreeSWITCH.AppContext context)
		{
            bool isOutbound = context.Session.GetVariable("direction") == "outbound";
            bool isFromCALBEREL = context.Session.GetVariable("calberel_is_Softphone_call") == "true"
                || context.Session.GetVariable("calberel_is_AnyDevice_call") == "true";
            bool isDestInternal = context.Session.GetVariable("internalGateway") == "true";
            bool isSpDst = context.Session.GetVariable("isSpDst") == "true";
            bool isAnyDeviceLegB = context.Session.GetVariable("anydevice_outbound") == "true";
            string callerIDNoCur = context.Session.GetVariable("caller_id_number");

            // B-Leg of a any-device clip call
            if (isAnyDeviceLegB)
            {
                // This overrides caller_id_number. If the variable is unset the value can be null,
                // and the blank-number checks below then skip the export.
                callerIDNoCur = context.Session.GetVariable("origination_caller_id_number_leg_b");
            }

            // External legs set by the gateway configuration
            if (!isFromCALBEREL)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "It is an external leg!");
                // Both conditions must hold; an inbound leg or a blank number exports nothing.
                if (isOutbound && !string.IsNullOrWhiteSpace(callerIDNoCur))
                {
                    context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                    context.Session.Execute("export", "nolocal:origination_caller_id_number=" + callerIDNoCur);
                }
                return;
            }

            // We have to cope with 
            // - outbound calls from Anydevice B-Leg at the end to external
            // - Clip/Gateway settings
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "It is an AnyDevice or Softphone leg!");
            string clip = context.Session.GetVariable("calberel_clip");
            string clipIntern = context.Session.GetVariable("calberel_clip_intern");
            var clipMode = -1;
            var isCallerIDErrorFixActive = false;
            
            // Only 0, 1 and 2 are accepted. A value of "3", text or an unset variable leaves
            // clipMode at -1, which leads to the fallback branch below.
            if(int.TryParse(context.Session.GetVariable("calberel_clip_mode"), out int parsedMode)
                && (parsedMode >= 0 && parsedMode <= 2))
            {
                clipMode = parsedMode;
                // A valid mode still counts only if clip or clipIntern is non-empty, so at least
                // one of them is set whenever the switch runs.
                isCallerIDErrorFixActive = !string.IsNullOrEmpty(clip) || !string.IsNullOrEmpty(clipIntern);
            }
            if (!isCallerIDErrorFixActive || clipMode == -1)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "No individual CLIP setting available!");
                if (isOutbound && !string.IsNullOrWhiteSpace(callerIDNoCur))
                {
                    context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                    context.Session.Execute("export", "nolocal:origination_caller_id_number=" + callerIDNoCur);
                }
                return;
            }

            switch (clipMode)
            {
                // CLIP No
                case 0:
                    // Mode 0 always requires clip, even where clipIntern would be used. Example:
                    // an internal destination with clip "123" and clipIntern "45" exports 45, and
                    // an external one exports 123. An empty clip logs an error and exports
                    // nothing, even if clipIntern is set.
                    if (string.IsNullOrEmpty(clip))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, $"Invalid CLIP data clipMode:{clipMode} clip:{clip}!");
                    }
                    else
                    {
                        if (isDestInternal && !string.IsNullOrEmpty(clipIntern))
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set CLIP '" + clipIntern + "'!");
                            context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                            context.Session.Execute("export", "nolocal:origination_caller_id_number=" + clipIntern);
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set CLIP '" + clip + "'!");
                            context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                            context.Session.Execute("export", "nolocal:origination_caller_id_number=" + clip);
                        }
                    }
                    break;
                // Clip no Set/Remove (internal setting)
                case 1:
                    // Mode 1 leaves internal destinations untouched. External destinations get
                    // clip, or an error if only clipIntern was configured.
                    if (isDestInternal)
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, $"Nothing todo isDestInternal:{isDestInternal} clipMode:{clipMode}!");
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(clip))
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, $"Invalid CLIP data clipMode:{clipMode} clip:{clip}!");
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set CLIP '" + clip + "'!");
                            context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                            context.Session.Execute("export", "nolocal:origination_caller_id_number=" + clip);
                        }
                    }
                    break;
                // Clip no Alternative (clip no external; alternative clip no internal)
                case 2:
                    // Mode 2 leaves external destinations untouched. Internal destinations prefer
                    // clipIntern. When clipIntern is empty, the check above guarantees that clip
                    // is non-empty, so the fallback always has a number.
                    if (!isDestInternal)
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, $"Nothing todo isDestInternal:{isDestInternal} clipMode:{clipMode}!");
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(clipIntern))
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set CLIP '" + clipIntern + "'!");
                            context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                            context.Session.Execute("export", "nolocal:origination_caller_id_number=" + clipIntern);
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set CLIP '" + clip + "'!");
                            context.Session.Execute("export", "nolocal:origination_caller_id_name=_undef_");
                            context.Session.Execute("export", "nolocal:origination_caller_id_number=" + clip);
                        }
                    }
                    break;
                default:
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, $"Unsopported clipMode:{clipMode}!");
                    break;
            }
        }
	}


    /// <summary>
    /// Expects one or two space-separated tokens: the number and an optional alternative that is
    /// used only when the number is "anonymous".
    /// </summary>
    public class CALBEREL_ForceOverwriteCallerID : FreeSWITCH.IAppPlugin
    {
        // Force overwriting CallerID#
		public void Run(FreeSWITCH.AppContext a_context)
		{
			if (string.IsNullOrEmpty(a_context.Arguments))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "The argument list may not be empty!");
				return;
			}

			// Repeated spaces are collapsed, so "  a   b " gives ["a","b"]. An argument string of
			// spaces only gives zero tokens and is rejected just below.
			string [] arguments = a_context.Arguments.Trim().Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);
			if (arguments.Length < 1 || arguments.Length > 2)
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "The argument list have a wrong count!");
				return;
			}

            string newCallerIDNumberAlt = "";
            // With a single token the alternative stays "", which can never match the digit
            // pattern below.
            if (arguments.Length == 2 && !string.IsNullOrEmpty(arguments[1]))
            {
				newCallerIDNumberAlt = arguments[1];
            }
            string newCallerIDNumber = arguments[0];
			if (string.IsNullOrEmpty(newCallerIDNumberAlt))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "'alternativeNewCallerIDNumber' is empty!");
            }
			if (string.IsNullOrEmpty(newCallerIDNumber))
			{
				CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "'newCallerIDNumber' is empty!");
			}

			// FOC with anonymous case but with replacement value
            string convertedFromNo = newCallerIDNumber;
			// The alternative must be digits, optionally with a leading "+". Example: "anonymous
			// +4912345" sets +4912345, while "anonymous abc" or a lone "anonymous" keeps
			// "anonymous".
			if (convertedFromNo == "anonymous" &&
				System.Text.RegularExpressions.Regex.IsMatch(newCallerIDNumberAlt, @"^[\+]?[0-9]+$", System.Text.RegularExpressions.RegexOptions.Compiled))
			{
                convertedFromNo = newCallerIDNumberAlt;
			}

            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "convertedFromNo:" + newCallerIDNumber + "; AlternativeNo:" + newCallerIDNumberAlt);
            // This changes the caller profile of the current channel itself, unlike the nolocal
            // exports in CALBEREL_ExportCallerIdNo.
            a_context.Session.Execute("set_profile_var", "caller_id_number=" + convertedFromNo);
		}
	}
}
