/*
 * Reads the bridge hangup cause, preferring last_bridge_hangup_cause and falling back to
 * bridge_hangup_cause, along with the originate disposition. It logs both and plays a busy tone to
 * the caller when either one equals USER_BUSY.
 */
#region NameSpace declarations

#region Using directives

using System;
using System.Threading;
using FreeSWITCH;

using FsCALBEREL_Modules.Helper;
using AppContext = FreeSWITCH.AppContext;

#endregion


#endregion

namespace FsCALBEREL_Modules
{
    public class CALBEREL_AfterHangup : IAppPlugin
    {
        #region IAppPlugin Members

        public void Run(AppContext a_context)
        {
            String l_hangupCause = a_context.Session.GetVariable("last_bridge_hangup_cause");
            // Falls back only when the first variable is null or empty, so a non-empty
            // last_bridge_hangup_cause always wins.
            if (String.IsNullOrEmpty(l_hangupCause))
                l_hangupCause = a_context.Session.GetVariable("bridge_hangup_cause");

            String l_dispositionCause = a_context.Session.GetVariable("originate_disposition");


            CALBEREL_Log.WriteLine(LogLevel.INFO, "Hangup Cause:[{0}] Disposition Cause:[{1}]", l_hangupCause, l_dispositionCause);


            if (l_hangupCause == "USER_BUSY" || l_dispositionCause == "USER_BUSY")
            {
                CALBEREL_Log.WriteLine(LogLevel.WARNING, "Destination is busy!");
                // Pauses one second before the tone; loops=3 plays the tone pattern three times.
                Thread.Sleep(1000);
                a_context.Session.Execute("playback", "tone_stream://%(480,480,425);loops=3");
            }
            

        }

        #endregion
    }
}
