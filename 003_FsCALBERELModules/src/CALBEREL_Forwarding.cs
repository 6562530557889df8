/*
 * Decides where a call goes after a bridge attempt ends, using the hangup cause and the forwarding
 * targets stored in channel variables. Run works out the cause, picks the destination that matches
 * it, and fires a FORWARDING event with the forwarding type and destination. It then sets the
 * Diversion header and the caller ID, and either transfers the call into the dialplan context of
 * an internal gateway or bridges it with the prefix from the first argument. The internal gateway
 * comes from a database lookup in TryGetInternalFwdInfo. When no destination applies, Run plays a
 * busy tone, frees the event and hangs up with the cause it found.
 */
using FreeSWITCH;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using FsCALBEREL_Modules.CNO_lib;
using FsCALBEREL_Modules.Helper;
using FsCALBEREL_Modules.InternalGateway_lib;
using System;

namespace FsCALBEREL_Modules
{
    /// <summary>
    /// A FreeSWITCH application plugin. Each call to Run reads all of its inputs from the session
    /// variables and the argument string, so no state is kept between calls.
    /// </summary>
    public class CALBEREL_Forwarding : IAppPlugin
    {
        /// <summary>
        /// The first space-separated argument is the bridge prefix: "sofia/gateway/gw1 USER_BUSY"
        /// gives the prefix "sofia/gateway/gw1", and "USER_BUSY" is used as the cause only when the
        /// channel has no bridge cause.
        /// </summary>
        public void Run(FreeSWITCH.AppContext a_context)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Arguments:{0}!", a_context.Arguments);
            // Only a null or empty string is caught here. A string of spaces passes this check and
            // is caught after the split below.
            if (string.IsNullOrEmpty(a_context.Arguments))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "The argument list may not be empty! HANGUP!");
                a_context.Session.Hangup("UNSPECIFIED");
                return;
            }
            string chanName = a_context.Session.GetVariable("channel_name");
            // Only the exact text "true" permits forwarding; a missing or different value counts
            // as not permitted.
            bool forwardingPermitted = a_context.Session.GetVariable("agent_forwarding_permitted") == "true";
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "ChannelName:" + chanName + "!");
            // The Diversion header is exported only when this value is non-empty, with a reason
            // added that depends on the branch.
            string diversionAddr = a_context.Session.GetVariable("FwdDiversionAddrFormatted");
            // Loopback channels whose names end in "a" or "b" are agent legs. Without permission
            // Run returns here, with no event, no hangup and no playback.
            if (!forwardingPermitted && chanName.StartsWith("loopback") && (chanName.EndsWith("a") || chanName.EndsWith("b")))
            {
                string cc_agent = a_context.Session.GetVariable("cc_agent");
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, "IGNORE FORWARDING for the agent " + cc_agent + "!");
                return;
            }
            // Empty entries are dropped, so "  " gives an empty array and reaches the hangup
            // below.
            string[] args = a_context.Arguments.Split(new char[1] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length < 1)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Wrong argument list! HANGUP!");
                a_context.Session.Hangup("UNSPECIFIED");
                return;
            }
            // The cause comes from the first non-empty value among last_bridge_hangup_cause,
            // bridge_hangup_cause and the second argument. It stays null if all three are missing.
            string causeString = a_context.Session.GetVariable("last_bridge_hangup_cause");
            if (string.IsNullOrEmpty(causeString))
            {
                causeString = a_context.Session.GetVariable("bridge_hangup_cause");
            }
            if (string.IsNullOrEmpty(causeString) && args.Length > 1)
            {
                causeString = args[1];
            }
            bool outboundSpCallLeg = a_context.Session.GetVariable("outboundSpCallLeg") == "true";
            // This is filled inline by the else-if tests in the no-answer and busy branches.
            string original_callerIDNumber = null;
            string dispositionCause = a_context.Session.GetVariable("originate_disposition");
            string bridgePrefix = args[0];
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Disposition Cause {0}", dispositionCause);
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Forwarding Cause {0}", causeString);
            // An absent subscriber is bridged to fmc_number first; the switch below then runs with
            // the cause and disposition of that bridge.
            if (dispositionCause == "SUBSCRIBER_ABSENT")
            {
                a_context.Session.Execute("bridge", $"{bridgePrefix}/{a_context.Session.GetVariable("fmc_number")}");
                // The ?? operator only skips null values, so an empty last_bridge_hangup_cause is
                // taken as it is and not replaced.
                causeString = a_context.Session.GetVariable("last_bridge_hangup_cause") ?? a_context.Session.GetVariable("bridge_hangup_cause") ?? causeString;
                dispositionCause = a_context.Session.GetVariable("originate_disposition");
            }
            // One event object serves every branch. A forwarding branch fires it with its type and
            // destination before bridging, and it is only freed after the switch.
            CALBEREL_Event callEvent = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.FORWARDING, ToString());
            callEvent.AddHeader("Uuid", a_context.Session.GetVariable("uuid"));
            // Set by the branches that find no destination or find a reject/campon setting. It is
            // read only after the switch.
            bool playBusyTone = false;
            // A null cause matches no case label and so takes the default branch.
            switch (causeString)
            {
                // A normal end or a caller cancel has no forwarding; the code goes straight to the
                // final hangup.
                case "NORMAL_CLEARING":
                case "ORIGINATOR_CANCEL":
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Hangup!");
                        break;
                    }
                case "NO_ANSWER":
                case "ALLOTTED_TIMEOUT":
                    {
                        string noAnswerDestination = a_context.Session.GetVariable("FwdNoAnswer");
                        // With no no-answer target, the caller hears the busy tone and the call is
                        // hung up.
                        if (string.IsNullOrEmpty(noAnswerDestination))
                        {
                            playBusyTone = true;
                            break;
                        }
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "bridge to {0}/{1}!", bridgePrefix, noAnswerDestination);
                        // A no-answer forward is reported as the time forwarding type.
                        callEvent.AddHeader("ForwardingType", FsXmlLibForwarding.ForwardingTypeToString(ForwardingType.time));
                        callEvent.AddHeader("Destination", noAnswerDestination);
                        callEvent.FireAndFree(false);
                        if (!string.IsNullOrEmpty(diversionAddr))
                        {
                            // The export carries the header to legs bridged from this channel, so
                            // the forward target sees reason=no-answer.
                            a_context.Session.Execute("export", "sip_h_Diversion=" + diversionAddr + ";reason=no-answer");
                        }
                        // Legs that start from a softphone take the caller ID from the X-calberel
                        // headers; other legs keep the stored original caller number when there is
                        // one.
                        if (outboundSpCallLeg)
                        {
                            // The ${...} references are expanded by FreeSWITCH when the
                            // application runs, so the caller name and number come from the
                            // X-calberel headers of this call.
                            a_context.Session.Execute("set", "effective_caller_id_name=${sip_h_X-calberel-callerName}");
                            a_context.Session.Execute("multiset", "effective_caller_id_number=${sip_h_X-calberel-oneNumber} sip_from_uri=${sip_h_X-calberel-oneNumber}@${sip_from_host}:${sip_from_port}");
                        }
                        else if (!string.IsNullOrEmpty(original_callerIDNumber = a_context.Session.GetVariable("calberel_orig_caller_id_number")))
                        {
                            a_context.Session.Execute("export", "origination_caller_id_number=" + original_callerIDNumber);
                        }
                        string fwdGw;
                        string fwdNrE164;
                        // When the converted number belongs to an internal gateway, the call is
                        // transferred and Run returns. This skips the busy tone, the final event
                        // free and the hangup.
                        if (TryGetInternalFwdInfo(a_context.Session.GetVariable("localGw"), noAnswerDestination, out fwdGw, out fwdNrE164))
                        {
                            a_context.Session.Transfer(fwdNrE164, "XML", fwdGw);
                            return;
                        }
                        // Clears routed_internal before the call leaves through the external
                        // bridge.
                        a_context.Session.Execute("set", "routed_internal=");
                        // The nolocal: prefix exports the variable only to the bridged leg, not to
                        // this channel.
                        a_context.Session.Execute("export", "nolocal:calberel_forward_destination=" + noAnswerDestination);
                        // After the bridge returns, control falls through to the final event free
                        // and the hangup.
                        a_context.Session.Execute("bridge", $"{bridgePrefix}/{noAnswerDestination}");
                        break;
                    }
                case "RECOVERY_ON_TIMER_EXPIRE":
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Timeout/Unavailable");
                        string unavailableDestination = null;
                        // The mobile flag selects FwdUnavailableMobile; any other value selects
                        // FwdUnavailable.
                        if (a_context.Session.GetVariable("IsSoftphoneMobile") == "true")
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Softphone Mobile is unavailable");
                            unavailableDestination = a_context.Session.GetVariable("FwdUnavailableMobile");
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Softphone Desktop is unavailable");
                            unavailableDestination = a_context.Session.GetVariable("FwdUnavailable");
                        }
                        // Unlike the busy branch, the Diversion header is exported here before the
                        // reject check, so it is set even when the call ends with the busy tone.
                        if (!string.IsNullOrEmpty(diversionAddr))
                        {
                            a_context.Session.Execute("export", "sip_h_Diversion=" + diversionAddr + ";reason=unavailable");
                        }
                        // An empty target and the literal "reject" are treated alike: busy tone,
                        // then hangup.
                        if (string.IsNullOrEmpty(unavailableDestination) || unavailableDestination == "reject")
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Hangup because reject is set!");
                            playBusyTone = true;
                            break;
                        }
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "bridge to {0}/{1}!", bridgePrefix, unavailableDestination);
                        callEvent.AddHeader("ForwardingType", FsXmlLibForwarding.ForwardingTypeToString(ForwardingType.unavailable));
                        callEvent.AddHeader("Destination", unavailableDestination);
                        callEvent.FireAndFree(false);
                        // In this branch the caller ID is always taken from the X-calberel
                        // headers; outboundSpCallLeg is not checked.
                        a_context.Session.Execute("set", "effective_caller_id_name=${sip_h_X-calberel-callerName}");
                        a_context.Session.Execute("multiset", "effective_caller_id_number=${sip_h_X-calberel-oneNumber} sip_from_uri=${sip_h_X-calberel-oneNumber}@${sip_from_host}:${sip_from_port}");
                        string fwdGw;
                        string fwdNrE164;
                        if (TryGetInternalFwdInfo(a_context.Session.GetVariable("localGw"), unavailableDestination, out fwdGw, out fwdNrE164))
                        {
                            a_context.Session.Transfer(fwdNrE164, "XML", fwdGw);
                            return;
                        }
                        a_context.Session.Execute("set", "routed_internal=");
                        a_context.Session.Execute("export", "nolocal:calberel_forward_destination=" + unavailableDestination);
                        a_context.Session.Execute("bridge", $"{bridgePrefix}/{unavailableDestination}");
                        break;
                    }
                case "USER_BUSY":
                default:
                    {
                        string busyDestination = "";
                        // USER_BUSY uses the busy targets; every other cause not listed above uses
                        // FwdUnavailable.
                        if (causeString == "USER_BUSY")
                        {
                            // This reads SoftphoneTypeIsMobile, a different variable from the
                            // IsSoftphoneMobile read in the unavailable branch.
                            bool softphoneTypeIsMobile = a_context.Session.GetVariable("SoftphoneTypeIsMobile") == "true";
                            busyDestination = (softphoneTypeIsMobile ? a_context.Session.GetVariable("FwdBusySpMobile") : a_context.Session.GetVariable("FwdBusy"));
                            // The value "campon" ends the branch with the busy tone and exports no
                            // Diversion header.
                            if (busyDestination == "campon")
                            {
                                playBusyTone = true;
                                break;
                            }
                            if (!string.IsNullOrEmpty(diversionAddr))
                            {
                                a_context.Session.Execute("export", "sip_h_Diversion=" + diversionAddr + ";reason=user-busy");
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(diversionAddr))
                            {
                                a_context.Session.Execute("export", "sip_h_Diversion=" + diversionAddr + ";reason=unavailable");
                            }
                            busyDestination = a_context.Session.GetVariable("FwdUnavailable");
                        }
                        // The reject check runs before the disposition check, so a rejected
                        // forward always gets the busy tone.
                        if (string.IsNullOrEmpty(busyDestination) || busyDestination == "reject")
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Hangup because reject is set!");
                            playBusyTone = true;
                            break;
                        }
                        // With a SUCCESS disposition nothing is forwarded and no tone is played;
                        // Run goes on to the event free and the hangup.
                        if (dispositionCause == "SUCCESS")
                        {
                            break;
                        }
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "bridge to {0}/{1}!", bridgePrefix, busyDestination);
                        // Both USER_BUSY and the fallback causes are reported as the busy
                        // forwarding type.
                        callEvent.AddHeader("ForwardingType", FsXmlLibForwarding.ForwardingTypeToString(ForwardingType.busy));
                        callEvent.AddHeader("Destination", busyDestination);
                        callEvent.FireAndFree(false);
                        // The caller ID is chosen by the same rule as in the no-answer branch.
                        if (outboundSpCallLeg)
                        {
                            a_context.Session.Execute("set", "effective_caller_id_name=${sip_h_X-calberel-callerName}");
                            a_context.Session.Execute("multiset", "effective_caller_id_number=${sip_h_X-calberel-oneNumber} sip_from_uri=${sip_h_X-calberel-oneNumber}@${sip_from_host}:${sip_from_port}");
                        }
                        else if (!string.IsNullOrEmpty(original_callerIDNumber = a_context.Session.GetVariable("calberel_orig_caller_id_number")))
                        {
                            a_context.Session.Execute("export", "origination_caller_id_number=" + original_callerIDNumber);
                        }
                        string fwdGw;
                        string fwdNrE164;
                        // The transfer path here is the same as in the other forwarding branches:
                        // a match transfers the call and returns before the hangup.
                        if (TryGetInternalFwdInfo(a_context.Session.GetVariable("localGw"), busyDestination, out fwdGw, out fwdNrE164))
                        {
                            a_context.Session.Transfer(fwdNrE164, "XML", fwdGw);
                            return;
                        }
                        a_context.Session.Execute("set", "routed_internal=");
                        a_context.Session.Execute("export", "nolocal:calberel_forward_destination=" + busyDestination);
                        a_context.Session.Execute("bridge", $"{bridgePrefix}/{busyDestination}");
                        break;
                    }
            }
            // Softphone-originated legs get no tone, only the hangup.
            if (playBusyTone && !outboundSpCallLeg)
            {
                a_context.Session.Execute("playback", "tone_stream://%(480,480,425);loops=3");
            }
            // Called on every path that reaches this point. In the forwarding branches the event
            // has already been fired with false before this call.
            callEvent.FireAndFree(true);
            // The hangup cause is the cause found above (none: an empty one).
            a_context.Session.Hangup(causeString ?? "");
        }

        /// <summary>
        /// The fixed name serves as the event source passed to GetNewEvent in Run.
        /// </summary>
        public override string ToString()
        {
            return "CALBEREL_Forwarding";
        }

        /// <summary>
        /// Returns true only when the converted number maps to a non-empty internal gateway. Both
        /// out values are set on that path only and are null otherwise.
        /// </summary>
        private bool TryGetInternalFwdInfo(string a_localGw, string a_fwdNr, out string a_fwdGw, out string a_fwdNrE164)
        {
            a_fwdGw = null;
            a_fwdNrE164 = null;
            try
            {
                using DB.CALBEREL_SQLite_Executor.DbAccess dbAccess = DB.CALBEREL_SQLite_Executor.CALBERELDb.AccessDatabase();
                // If the database is not open, no lookup is made and the method returns false.
                if (dbAccess.IsOpen)
                {
                    // The forward target is converted as an inbound callee number for the profile
                    // named by localGw. The result is the number later passed to Transfer.
                    string newNumber = CNO_Service.GetConvertedNumber(new System.Collections.Generic.Dictionary<string, string>
                    {
                        { "profile", a_localGw },
                        { "number", a_fwdNr },
                        { "numberrole", "callee" },
                        { "direction", "inbound" }
                    }, dbAccess);
                    // The gateway lookup uses the converted number, not the raw forward target.
                    string internalGateway = InternalGateway.GetGateway(newNumber, dbAccess);
                    if (!string.IsNullOrEmpty(internalGateway))
                    {
                        a_fwdGw = internalGateway;
                        a_fwdNrE164 = newNumber;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and treated as "not internal", so the caller falls
                // back to the external bridge.
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, ex.Message);
            }
            return false;
        }
    }
}
