/*
 * Answers "true" or "false" to whether the recording message should be played for the caller ID
 * passed as the argument. It answers "false" only when that caller ID appears exactly in the
 * pipe-separated global variable audio_rec_no_msg_list. An empty list, an empty or "anonymous"
 * caller, no match, or an exception all yield "true".
 */
using FreeSWITCH;
using FreeSWITCH.Native;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_PlayRecordInfo : IApiPlugin
    {
        public void Execute(ApiContext a_context)
        {
            try
            {
                using var api = new Api(null);
                var recDisclaimersList = api.Execute("global_getvar", "audio_rec_no_msg_list");
                if (string.IsNullOrEmpty(recDisclaimersList))
                {
                    CALBEREL_Log.WriteLine(() => $"'audio_rec_no_msg_list' is empty!", LogLevel.Info);
                    a_context.Stream.Write("true");
                    return;
                }

                string? callerId = a_context.Arguments;
                
                CALBEREL_Log.WriteLine(() => $"CallerID:" + callerId, LogLevel.Info);

                if (string.IsNullOrEmpty(callerId) || callerId == "anonymous")
                {
                    a_context.Stream.Write("true");
                    return;
                }

                // Example: "1001|1002||1003" gives three entries, because the empty one is
                // dropped. Matching is exact and case-sensitive, so "+491001" does not match
                // "1001".
                string[] callerArray = recDisclaimersList.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string caller in callerArray)
                {
                    CALBEREL_Log.WriteLine(() => $"CallerID:" + callerId + " == caller:" + caller, LogLevel.Info);

                    if (caller == callerId)
                    {
                        a_context.Stream.Write("false");
                        return;
                    }
                }

            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(ex);

            }

            // Reached after the loop finds no match, or after an exception was logged; the early
            // returns inside the try never get here.
            a_context.Stream.Write("true");
        }

        public void ExecuteBackground(ApiBackgroundContext context)
        {
            CALBEREL_Log.WriteLine(() => $"Not implemented", LogLevel.Error);
        }
    }
}
