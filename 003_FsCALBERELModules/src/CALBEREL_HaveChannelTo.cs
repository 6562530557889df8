/*
 * Answers an API call with YES or NO depending on whether a live channel exists for a destination
 * built from the arguments. When a channel exists, it may also mark the calling leg as talking to
 * a mobile softphone. Execute splits the arguments, builds the target through the selector helper,
 * and hands it to FindBestChannel, which runs "show channels like ... as json" and picks one
 * match. When that match has a uuid, sessions are opened on both legs, and
 * TrySetCalleeIsUsingSoftphoneMobile reads their channel variables to decide whether to set
 * SoftphoneTypeIsMobile on the caller's leg. Failures are written to the stream as "-ERR ...".
 */
using FreeSWITCH;
using FreeSWITCH.Native;
using FreeSWITCH.Native.NativeImplementation;
using FsCALBEREL_Modules.Helper;
using System.Text.Json;
using System.Text.Json.Serialization;
using static FsCALBEREL_Modules.Helper.CALBEREL_HaveChannelToSelector;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_HaveChannelTo : IApiPlugin
    {
        public void Execute(ApiContext a_context)
        {
            // Declared outside the try so the finally block can dispose whichever sessions were
            // opened, including after an early return.
            ManagedSession? thisCallLeg = null;
            ManagedSession? existingCalleeLeg = null;

            try
            {
                if (string.IsNullOrEmpty(a_context.Arguments))
                {
                    a_context.Stream.Write("-ERR \"Arguments\" may not be null or empty!");
                    return;
                }

                CALBEREL_Log.WriteLine(() => a_context.Arguments, LogLevel.Info);

                // Example: "default 1001 true acct abc-uuid" gives context "default", number
                // "1001", extend "true", account "acct" and own leg uuid "abc-uuid"; fewer than
                // three tokens is rejected.
                var hcArgs = a_context.Arguments.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (hcArgs.Length < 3)
                {
                    a_context.Stream.Write("-ERR \"Arguments\" must have a minimum length of three!");
                    return;
                }

                // The length checks keep the last two tokens optional, and a missing one becomes
                // an empty string.
                var callLegUuid = hcArgs.Length > 4 ? hcArgs[4] : ""; // optional
                var account = hcArgs.Length > 3 ? hcArgs[3] : "";     // optional
                var extend = CALBEREL_Helper.StringToBool(hcArgs[2]);      // validated above
                var context = hcArgs[0];
                var calleeNumber = hcArgs[1];             // callee number to check

                var (targetNumber, targetDomain) = CALBEREL_HaveChannelToSelector.BuildDestination(calleeNumber, context, extend, account);

                CALBEREL_Log.WriteLine(() => $"Find channel for destination number {targetNumber} and context {targetDomain}.", LogLevel.Info);

                // The domain goes into FindBestChannel's context parameter, so the argument order
                // here matters.
                var selected = FindBestChannel(targetDomain, targetNumber);
                

                if (selected == null)
                {
                    CALBEREL_Log.WriteLine(() => $"No channel found.", LogLevel.Info);
                    a_context.Stream.Write("NO");
                    return;
                }

                var calleeUuid = selected.Uuid;
                var calleeState = selected.Callstate;

                // A matched channel without a uuid is answered the same way as no match.
                if (string.IsNullOrEmpty(calleeUuid))
                {
                    CALBEREL_Log.WriteLine(() => $"No channel found.", LogLevel.Info);
                    a_context.Stream.Write("NO");
                    return;
                }                

                existingCalleeLeg = new ManagedSession(calleeUuid);


                // The own uuid is checked only after a channel was found, so a call without it
                // still gets NO when nothing matches, but -ERR when something does.
                if (string.IsNullOrEmpty(callLegUuid))
                {
                    a_context.Stream.Write("-ERR Own uuid is unknown!");
                    return;
                }

                thisCallLeg = new ManagedSession(callLegUuid);


                //Called party is using SP-Mobile -> Set Variable
                if (TrySetCalleeIsUsingSoftphoneMobile(thisCallLeg, existingCalleeLeg, calleeState))
                {
                    CALBEREL_Log.WriteLine(() => "Called party is using SP-Mobile", LogLevel.Info);
                }

                // YES is written whether or not the softphone flag was set.
                a_context.Stream.Write("YES");
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(() => ex.Message, LogLevel.Error);
                a_context.Stream.Write($"-ERR " + ex.Message);
            }
            finally
            {
                thisCallLeg?.Dispose();
                existingCalleeLeg?.Dispose();
            }
        }

        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            CALBEREL_Log.WriteLine(() => $"Not implemented", LogLevel.Error);
        }

        /// <summary>
        /// Returns null without querying FreeSWITCH when no channel pattern can be built from the
        /// number; the Api handle is disposed when the method ends.
        /// </summary>
        private static ChannelInfo? FindBestChannel(string context, string number)
        {
            var channelPattern = CALBEREL_HaveChannelToSelector.BuildApiLikeArgument(number);
            if (string.IsNullOrEmpty(channelPattern))
            {
                return null;
            }

            using var api = new Api(null);
            var channels = CALBEREL_HaveChannelToSelector.ParseShowChannelsJson(
                api.ExecuteString($"show channels like {channelPattern} as json"));
            
             return CALBEREL_HaveChannelToSelector.SelectBestMatch(channels, context, number);
        }

        /// <summary>
        /// Returns true and sets SoftphoneTypeIsMobile on the caller's leg only when the variable
        /// it consults equals "true" after lowercasing, so "TRUE" counts but "1" or "yes" do not.
        /// Which variable it consults depends on the callee leg's direction and call state.
        /// </summary>
        private bool TrySetCalleeIsUsingSoftphoneMobile(ManagedSession a_thisCallLeg, ManagedSession a_existingCalleeLeg, string a_callstate)
        {
            try
            {
                bool result;
                string callstate = a_callstate ?? "";
                // A missing direction is null and takes the else branch, the same as "inbound".
                string? direction = a_existingCalleeLeg.GetVariable("direction")?.ToLower();

                if (direction == "outbound")
                {
                    string? spMobileFromCallee = a_existingCalleeLeg.GetVariable("sip_ph_X-calberel-spMobile")?.ToLower();
                    string? isSoftphoneMobileFromCalleeLegA = a_thisCallLeg.GetVariable("IsSoftphoneMobile")?.ToLower();
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                    // On an outbound callee leg that is still ringing, the caller leg's own
                    // IsSoftphoneMobile variable decides; in any other state, the callee's sip_ph_
                    // header variable decides.
                    if (callstate.ToLower() == "ringing")
                        result = !string.IsNullOrEmpty(isSoftphoneMobileFromCalleeLegA) && isSoftphoneMobileFromCalleeLegA == "true";
                    else
                        result = !string.IsNullOrEmpty(spMobileFromCallee) && spMobileFromCallee == "true" ;
#pragma warning restore CS8602 // Dereference of a possibly null reference.

                    CALBEREL_Log.WriteLine(() => $"res:{result}; direction:{direction}; callstate:{callstate}; X-calberel-spMobile:{spMobileFromCallee}; IsSoftphoneMobile:{isSoftphoneMobileFromCalleeLegA};", LogLevel.Info);
                }
                else
                {
                    // On a non-outbound callee leg, the sip_h_ form of the same header name is
                    // read from the callee leg instead.
                    string? spMobileFromCaller = a_existingCalleeLeg.GetVariable("sip_h_X-calberel-spMobile")?.ToLower();
#pragma warning disable CS8602 // Dereference of a possibly null reference.
                    result = !string.IsNullOrEmpty(spMobileFromCaller) && spMobileFromCaller =="true";
#pragma warning restore CS8602 // Dereference of a possibly null reference.

                    CALBEREL_Log.WriteLine(() => $"res:{result}; direction:{direction}; callstate:{callstate}; X-calberel-spMobile:{spMobileFromCaller};", LogLevel.Info);
                }
                
                // A false result leaves any existing SoftphoneTypeIsMobile value on the caller's
                // leg untouched.
                if(result)
                    a_thisCallLeg.SetVariable("SoftphoneTypeIsMobile", "true");

                return result;
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(() => ex.Message, LogLevel.Error);
                return false; 
            }
        }
    }
}
