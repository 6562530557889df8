/*
 * Resolves, as a FreeSWITCH API command, the number a call to a one-number user should be routed
 * to, and prepares the calling channel for that route. Execute parses the argument list and loads
 * the named gateway from the database. It finds the user from a redirecting id matched against the
 * gateway's diversion pattern, or else from the To number as a line number or extension, and then
 * merges that user's forwarding entries for an internal or external caller. The answer on the API
 * stream is "dnd", a "transfer|gateway|number" hand-off, a prefixed forward or user number, a
 * softphone line number, or "-ERR" on most failures. When a uuid argument names a channel,
 * caller-ID, codec, busy, no-answer and unavailable settings are also stored on that channel, many
 * of them exported to legs it creates. The session and the agent profile sit in fields that
 * Execute and the to-header lookup share.
 */
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using FreeSWITCH;
using FreeSWITCH.Native;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using static FsCALBEREL_Modules.CNO_lib.CNO_Service;
using static FsCALBEREL_Modules.DB.CALBEREL_DbHelper;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using static FsCALBEREL_Modules.Helper.CALBEREL_Log;
using static FsCALBEREL_Modules.Helper.CALBEREL_Event;
using FsCALBEREL_Modules.CNO_lib;
using static FsCALBEREL_Modules.Helper.CALBEREL_Helper;
using static CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper.FsXmlLibOneNumber;
using static CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper.FsXmlLibForwarding;
using static FsCALBEREL_Modules.InternalGateway_lib.InternalGateway;
using FsCALBEREL_Modules.DB;
using FsCALBEREL_Modules.Helper;
using FsCALBEREL_Modules.InternalGateway_lib;
using ForwardingType = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.ForwardingType;

namespace FsCALBEREL_Modules
{
    /// <remarks>
    /// Because this module is taken in many places it is very important that it returns the right number also in error cases!
    /// Otherwise the call should not work any more.
    /// </remarks>
    public class CALBEREL_GetFmcNumber : IApiPlugin
    {
        /// <summary>
        /// Constructed from LegA in Execute after the uuid step, so it receives a null session when
        /// no uuid argument was passed.
        /// </summary>
        private Api m_fsApi;
        /// <summary>
        /// Session of the channel named by the uuid argument. Execute assigns it only when that
        /// argument is present, and its finally block disposes it on every exit, including the
        /// early returns for hangup and transfer.
        /// </summary>
        private ManagedSession LegA;

        /// <summary>
        /// Agent profile of the current channel, written in Execute just before the to-header
        /// lookup of the non-diversion branch. A non-empty value makes TryGetNumberViaToHeader look
        /// the To number up directly as a line number, and this also holds for the second lookup of
        /// an immediate-forward target.
        /// </summary>
        private string m_agent_profile = "";

        /// <summary>
        /// Exits go through labels: the normal path and the DND path reach report, which logs and
        /// jumps to done; failures jump to error, which writes -ERR and falls through to done.
        /// Three paths leave before those labels: an unparsable argument list returns silently, a
        /// blocked agent forward hangs up and returns, and a hand-off to another gateway writes its
        /// transfer answer and returns.
        /// </summary>
        public void Execute(ApiContext a_context)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Arguments:{0} EventType:{1}", a_context.Arguments, a_context.Event == null ? "<none>" : a_context.Event.GetEventType());
            String errMsg = "";
            try
            {
                String uuid = "";

                // A null dictionary means the argument list could not be parsed. This path returns
                // without writing to the stream, so the caller gets no answer at all rather than
                // -ERR.
                Dictionary<string, string> args = CALBEREL_Helper.ArgumentlistToDictionary(a_context.Arguments.Trim(), out errMsg);

                if (args == null)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Argument list error: {0}", errMsg);
                    return;
                }

                // Seven is the number of distinct keys read below: gateway, to, uuid,
                // redirectingid, location, sipReplacement and from. Gateway and to are both
                // required later, so fewer than two arguments can never succeed. Keys not read
                // here still count towards the upper limit.
                if (args.Count < 2 || args.Count > 7)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, errMsg = "The argument list must have a size between 2 and 7!!");
                    // Jumping to error leaves the try block, so the finally block disposes LegA
                    // before the error part runs.
                    goto error;
                }

                // The database handle is disposed whenever control leaves this block, also when a
                // goto jumps out of it to error or to done.
                using (var dbAccess = CALBERELDb.AccessDatabase())
                {
                    if (!dbAccess.IsOpen)
                    {
                        // No message is set on this path, so the error log and event carry
                        // whatever errMsg held before, possibly an empty string.
                        goto error;
                    }

                    DataRow gwRow;
                    var gateway = new FmcGw();

                    string sGatewayName = "";
                    if (args.ContainsKey("gateway"))
                    {
                        sGatewayName = args["gateway"].Trim();
                    }
                    // A leading GW_ is dropped before the database lookup, so the arguments
                    // gateway=GW_main and gateway=main load the same row.
                    if( sGatewayName.StartsWith("GW_") ) 
                        sGatewayName = sGatewayName.Substring(3);

                    // The name is assigned inside the condition, and the three steps
                    // short-circuit: an empty name skips the database, and a failed row read skips
                    // UpdateFmcGwObject. errMsg then holds the message of the step that failed,
                    // and keeps its old value when the name is empty.
                    if (string.IsNullOrEmpty(gateway.name = sGatewayName)
                        || GetFmcGwEntry(dbAccess, gateway, out gwRow, out errMsg) != true
                        || !UpdateFmcGwObject(gateway, gwRow, out errMsg))
                    {

                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, errMsg);
                        goto error;
                    }

                    string toHeader;
                    // The trimmed To number is required. It is the lookup key of the to-header
                    // path, and it is compared with the gateway's global extension to choose the
                    // diversion path.
                    if (!args.ContainsKey("to") || string.IsNullOrEmpty(toHeader = args["to"].Trim()))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, errMsg = "Error: toHeader may not be null or empty!");
                        goto error;
                    }
                    bool hasAgentProfile = false;
                    string internalGateway = null;

                    // LegA is not assigned without a uuid argument. With a null LegA every LegA?.
                    // call yields null and the whole channel-variable block further down is
                    // skipped, so only the stream answer and the events are produced.
                    if (args.ContainsKey("uuid"))
                    { 
                        uuid = args["uuid"].Trim();
                        LegA = new ManagedSession(uuid);
                        string agentProfile = LegA.GetVariable( "calberel_agent_profile" );
                        // A non-empty calberel_agent_profile blocks the redirecting-id lookup and
                        // lets the to-header lookup return inactive users as well.
                        hasAgentProfile = !string.IsNullOrEmpty(agentProfile);
                        // Compared with the gateway name in TryGetNumberViaToHeader; a match sends
                        // the To number straight to the line-number lookup.
                        internalGateway = LegA.GetVariable("internalGateway");
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "calberel_agent_profile:" + agentProfile);
                    }
                    
                    m_fsApi = new Api(LegA);

                    // A fresh user object is attached before any lookup because both lookup
                    // helpers write their search key into it (redirectingId, lineNumber or
                    // extension) before they query the database.
                    gateway.FmcUser = new FmcGwFmcUser();

                    FmcGwFmcUser userData = null;
                    // The diversion path needs all four conditions: the gateway uses redirecting
                    // ids, the To number equals the gateway's global extension, a non-empty
                    // redirectingid argument is present, and the channel has no agent profile. For
                    // example, a call to global extension 100 with a redirectingid resolves the
                    // user from that id, while a call to 100 without one is resolved from the To
                    // number.
                    if( gateway.useRedirectingId && toHeader == gateway.globalExtension && args.ContainsKey("redirectingid") && !string.IsNullOrEmpty(args["redirectingid"]) && !hasAgentProfile)
                    {
                        string redirectingId;
                        // The check above tests the untrimmed value, so an argument made only of
                        // spaces passes it and is caught here after trimming.
                        if (string.IsNullOrEmpty(redirectingId = args["redirectingid"].Trim()))
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, errMsg = "Error: diversionHeader is empty!");
                            goto error;
                        }

                        // Get FMC User via Diversion Header
                        if (!TryGetNumberViaDiversionHeader(dbAccess, gateway, redirectingId, out userData, out errMsg))
                            goto error;
                    }
                    else
                    {
                        // Read again with ?. because LegA may be null. It must be stored before
                        // the lookup, which reads it from the field and not from a parameter.
                        m_agent_profile = LegA?.GetVariable("calberel_agent_profile");
                        // hasAgentProfile is passed as a_getInactiveToo, so calls for an agent may
                        // resolve to inactive users as well.
                        if (!TryGetNumberViaToHeader(dbAccess, gateway, toHeader, out userData, out errMsg, hasAgentProfile, internalGateway))
                            goto error;
                    }

                    // A false result ends in -ERR. From here on fmcUser below refers to
                    // gateway.FmcUser as it stands after this call.
                    if (!UpdateFmcUserObject(gateway, userData, out errMsg))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, errMsg);
                        goto error;
                    }

                    // Only the exact value intern marks the caller as internal. Any other value,
                    // or a missing location, selects the external forwarding numbers in
                    // TryGetForwardData.
                    bool isIntern = args.ContainsKey("location") && args["location"] == "intern";
                    var fmcUser = gateway.FmcUser;

                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Caller is {0}", isIntern ? "INTERN" : "EXTERN");
                    // Becomes true only when an immediate-forward target is resolved to an
                    // internal user. It then keeps SoftphoneEnabled from being reset to false
                    // further down.
                    bool isVariableForwardUser = false;

                    CALBEREL_ForwardingInfo fwdInfo = null;
                    // Empty when there is no channel, so the B2Bua and loopback tests below are
                    // false for calls without a uuid.
                    string channelName = LegA?.GetVariable("channel_name") ?? "";

                    // Activate FollowMe for CTI-SP Call
                    if (gateway.FmcUser.isSoftphoneEnabled && !gateway.FmcUser.isFollowMeEnabled && !channelName.Contains("B2Bua") && !channelName.Contains("loopback"))
                    {
                        // Follow-me is switched on only in this in-memory user object. Every later
                        // follow-me check then treats the softphone user as a follow-me user.
                        gateway.FmcUser.isFollowMeEnabled = true;
                    }

                    // TryGetForwardData fails on a null or empty forwarding list, so an active
                    // follow-me user without forwarding entries ends in -ERR instead of being
                    // routed directly.
                    if (gateway.FmcUser.isActive && gateway.FmcUser.isFollowMeEnabled)
                    {
                        if (!TryGetForwardData(gateway.FmcUser.fmcForwardings, isIntern, out fwdInfo, out errMsg))
                            goto error;

                        // DND answers dnd and jumps to report, skipping every channel variable and
                        // the FORWARDING event. The report then shows the original user's fmc
                        // number.
                        if (fwdInfo.IsDND)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "DND is TRUE");

                            a_context.Stream.Write("dnd");
                            goto report;
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "DND is not set.");

                            if (fwdInfo.IsFwdImmediate)
                            {
                                // channelName can start with loopback only when LegA exists, so
                                // LegA is non-null inside this branch. A loopback leg whose name
                                // ends in a or b, without agent_forwarding_permitted=true, is hung
                                // up, and Execute returns with nothing written to the stream.
                                if (LegA?.GetVariable("agent_forwarding_permitted") != "true" && channelName.StartsWith("loopback"))
                                {
                                    if (channelName.EndsWith("a") || channelName.EndsWith("b"))
                                    {
                                        string legAgent = LegA.GetVariable("cc_agent");
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, "IGNORE FORWARDING for the agent " + legAgent + " and hangup the call!");
                                        LegA.Hangup("UNSPECIFIED");
                                        return;
                                    }
                                }
                                // The forward target is converted as an inbound callee number on
                                // this gateway's profile. GetGateway then shows whether another
                                // gateway takes the converted number.
                                var inPrefixedNumber = GetConvertedNumber(new Dictionary<String, String> {
                                    { "profile"   , gateway.name            } ,
                                    { "number"    , fwdInfo.ForwardImmediate} ,
                                    { "numberrole", "callee"                } ,
                                    { "direction" , "inbound"               }
                                }, dbAccess);
                                var gw = GetGateway(inPrefixedNumber, dbAccess);
                                // No gateway claims the converted number, so the target is tried
                                // as a user reached through the same gateway.
                                if( string.IsNullOrEmpty( gw ) )
                                {
                                    FmcGwFmcUser fmcUserFwd;

                                    // This lookup uses the defaults a_getInactiveToo=false and no
                                    // internal gateway, but it still reads m_agent_profile. On
                                    // failure only a log entry is written and the original user is
                                    // kept.
                                    if (TryGetNumberViaToHeader(dbAccess, gateway, fwdInfo.ForwardImmediate, out fmcUserFwd, out errMsg))
                                    {
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "'Forwad To' user data - lineNumber:" + fmcUserFwd.lineNumber);
                                        isVariableForwardUser = true;
                                        // gateway.FmcUser and fmcUser both point to the target
                                        // from here on. The isActive, isFollowMeEnabled and
                                        // isSoftphoneEnabled checks below therefore use the
                                        // target's flags, while fwdInfo still holds the original
                                        // user's forwardings and the stream answer still uses
                                        // fwdInfo.ForwardImmediate.
                                        gateway.FmcUser = fmcUser = fmcUserFwd;
                                    }
                                    else
                                    {
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "TryGetNumberViaToHeader - returns false!");
                                    }
                                } 
                                else 
                                {

                                    // A target behind another gateway is handed off here. The
                                    // diversion stack is taken from calberel_diversion, else from
                                    // the X-calberel-diversion header, else from the Diversion
                                    // header. This user's line number at the To host is then
                                    // appended as an unconditional hop. A FORWARDING event with
                                    // the converted number is fired, and the answer is
                                    // "transfer|<gateway>|<converted number>". The method returns
                                    // before the report event and the variable setup below.
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, $"Transfer to number:{inPrefixedNumber} gateway:{gw} inbound dialplan!");
                                    string diversion = LegA?.GetVariable("calberel_diversion");
                                    if( string.IsNullOrEmpty( diversion ) )
                                        diversion = LegA?.GetVariable("sip_h_X-calberel-diversion");
                                    if( string.IsNullOrEmpty( diversion ) )
                                        diversion = LegA?.GetVariable("sip_h_Diversion");
                                    diversion = DiversionStackHelper.AddHop( diversion, fmcUser.lineNumber+"@"+ LegA?.GetVariable("sip_to_host"), "unconditional" );
                                    // Stored back in calberel_diversion, the first source read
                                    // above, so a further hand-off on this channel extends the
                                    // same stack.
                                    LegA?.SetVariable( "calberel_diversion", diversion );
                                    // calberel_forwarded is set on this leg and on legs created
                                    // from it. A later run for a non-softphone follow-me user
                                    // turns it into routed_internal and clears it.
                                    LegA?.Execute("export", "calberel_forwarded=true");

                                    // The plugin's ToString() names the event source; the Uuid
                                    // header is null when there is no channel.
                                    CALBEREL_Event ev = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.FORWARDING, ToString());
                                    ev.AddHeader("Uuid", LegA?.uuid);
                                    ev.AddHeader("ForwardingType", ForwardingTypeToString(ForwardingType.immediate));
                                    ev.AddHeader("Destination", inPrefixedNumber);
                                    ev.FireAndFree();

                                    // The answer has three fields separated by a bar: the literal
                                    // transfer, the gateway name from GetGateway, and the
                                    // converted target number.
                                    a_context.Stream.Write( "transfer|" + gw + "|" + inPrefixedNumber );
                                    return; // Transfer to another gateway!
                                }
                            }
                        }
                    }

                    // Everything up to the varsToSet log line needs a channel and is skipped
                    // without a uuid argument.
                    if (LegA != null)
                    {
                        // A user that is inactive or has follow-me off is marked as a CTI call.
                        // After an immediate forward resolved to an internal user, these are the
                        // target's flags.
                        if (!gateway.FmcUser.isActive || !gateway.FmcUser.isFollowMeEnabled)
                        {
                            LegA.SetVariable("calberel_is_CTI_call", "true");
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Do CTI call - lineNumber:" + fmcUser.lineNumber);
                        }

                        // Both callee number variables get the user's from number on this leg
                        // only; they are not exported.
                        LegA.SetVariable("callee_number", fmcUser.fromNumber);
                        LegA.SetVariable("initial_callee_id_number", fmcUser.fromNumber);

                        if (fmcUser.fromName != null && !string.IsNullOrEmpty(fmcUser.fromName))
                        {
                            // callee_name is exported here for new legs and set again on this leg
                            // below; initial_callee_id_name is also set twice with the same value.
                            LegA.Execute("export", "callee_name=" + fmcUser.fromName);
                            LegA.SetVariable("initial_callee_id_name", fmcUser.fromName);
                        }

                        // varsToSet only builds a text copy of the values for the log line at the
                        // end of this block and sets nothing itself. Every later append starts
                        // with a semicolon, giving text like
                        // callee_number=…;initial_callee_id_number=…;callee_name=…;initial_callee_id_name=…;SoftphoneEnabled=True.
                        StringBuilder varsToSet = new StringBuilder();
                        varsToSet.AppendFormat("callee_number={0};initial_callee_id_number={0};", fmcUser.fromNumber);
                        if (!string.IsNullOrEmpty(fmcUser.fromName))
                        {
                            LegA.SetVariable("callee_name", fmcUser.fromName);
                            LegA.SetVariable("initial_callee_id_name", fmcUser.fromName);
                            varsToSet.AppendFormat("callee_name={0};initial_callee_id_name={0}", fmcUser.fromName);
                        }
                        else
                        {
                            // Without a name, the from number doubles as the callee name, so
                            // callee_name has a value whenever fromNumber does.
                            LegA.SetVariable("callee_name", fmcUser.fromNumber);
                            LegA.SetVariable("initial_callee_id_name", fmcUser.fromNumber);
                            varsToSet.AppendFormat("callee_name={0};initial_callee_id_name={0}", fmcUser.fromNumber);
                        }

                        // Taken from the current flags. An immediate forward that was not resolved
                        // to an internal user overwrites it with false further down.
                        LegA.SetVariable("SoftphoneEnabled", fmcUser.isSoftphoneEnabled && fmcUser.isFollowMeEnabled ? "true" : "false");
                        // AppendFormat prints the bool as True or False, so the log differs in
                        // case from the variable's value.
                        varsToSet.AppendFormat(";SoftphoneEnabled={0}", fmcUser.isSoftphoneEnabled && fmcUser.isFollowMeEnabled);

                        // The nolocal: exports reach only legs created later from this channel,
                        // not this channel itself.
                        if (gateway.FmcUser.isActive && gateway.FmcUser.isFollowMeEnabled)
                        {
                            if (gateway.FmcUser.isSoftphoneEnabled)
                            {
                                LegA.Execute("export", "nolocal:calberel_is_Softphone_call=true");
                            }
                            else
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "export nolocal: calberel_is_AnyDevice_call=true; calberel_calleeOneNumber=" + fmcUser.fromNumber + "; calberel_calleeName=" + (string.IsNullOrEmpty(fmcUser.fromName) ? "_undef_" : fmcUser.fromName));

                                // calberel_forwarded is consumed once: clearing it keeps a later
                                // run on the same channel from exporting routed_internal again.
                                if (LegA.GetVariable("calberel_forwarded") == "true")
                                {
                                    LegA.Execute("export", "nolocal:routed_internal=true");
                                    LegA.SetVariable("calberel_forwarded", "");
                                }

                                // The same fmc number is stored twice: on this leg as
                                // calberel_fmc_no_other_leg and, for new legs only, as
                                // calberel_fmc_no_own_leg.
                                LegA.SetVariable("calberel_fmc_no_other_leg", fmcUser.fmcNumber);
                                LegA.Execute("export", "nolocal:calberel_fmc_no_own_leg=" + fmcUser.fmcNumber);
                                LegA.Execute("export", "nolocal:calberel_is_AnyDevice_call=true");
                                LegA.Execute("export", "nolocal:calberel_calleeOneNumber=" + fmcUser.fromNumber);
                                LegA.Execute("export", "nolocal:calberel_calleeName=" + (string.IsNullOrEmpty(fmcUser.fromName) ? "_undef_" : fmcUser.fromName));
                            }
                        }

                        // Read before any From or header change below; it becomes the user part of
                        // FwdDiversionAddrFormatted.
                        string sipToUser = LegA.GetVariable("sip_to_user");

                        // Set from the FromHeaderAsCLIP parameter in the loop below and used as
                        // the last caller-ID source.
                        bool replaceSipFromHeader = false;
                        AnyDeviceSipReplacement sipReplacement = AnyDeviceSipReplacement.None;

                        if (args.ContainsKey("sipReplacement"))
                        {
                            // Enum.TryParse accepts a name, a comma-separated list of flag names
                            // or a number; on failure the out value becomes the enum's zero value.
                            Enum.TryParse(args["sipReplacement"], out sipReplacement);
                        }

                        // Set from the SoftphoneMobile parameter. It only takes effect for
                        // softphone users in the follow-me block.
                        bool isMobileCall = false;

                        // The caller-ID logic below lives inside the non-empty branch, so a user
                        // with a null or empty parameter list gets no caller-ID export here.
                        if (gateway.FmcUser.param == null)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "fmcGw.FmcUser.param == null");
                        }
                        else if (gateway.FmcUser.param.Length > 0)
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "fmcGw.FmcUser.param.Length > 0");

                            foreach (FmcGwFmcUserParam item in gateway.FmcUser.param)
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "key={0}; Value={1}", item.name, item.value);

                                // Names not listed are ignored. If a name repeats, the last entry
                                // wins for the two flags, and each Clip-type entry exports again.
                                switch (item.name)
                                {
                                    case "FromHeaderAsCLIP":
                                        replaceSipFromHeader = item.value == "true";
                                        break;

                                    case "SoftphoneMobile":
                                        isMobileCall = item.value == "true";
                                        break;

                                    case "Clip":
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, @"1");
                                        if (string.IsNullOrEmpty(item.value))
                                            break;
                                        LegA.Execute("export", "nolocal:calberel_clip=" + item.value);
                                        break;

                                    case "ClipIntern":
                                        if (string.IsNullOrEmpty(item.value))
                                            break;
                                        LegA.Execute("export", "nolocal:calberel_clip_intern=" + item.value);
                                        break;

                                    case "ClipMode":
                                        if (string.IsNullOrEmpty(item.value))
                                            break;
                                        LegA.Execute("export", "nolocal:calberel_clip_mode=" + item.value);
                                        break;
                                }
                            }

                            // -----------------------
                            // anydevice caller id nummer als CID an Anlage
                            // -----------------------

                            bool replaceFromHeader = sipReplacement.HasFlag(AnyDeviceSipReplacement.FromHeader);
                            bool replaceCallerIdNumber = sipReplacement.HasFlag(AnyDeviceSipReplacement.ClipHeader);
                            string newCallerIdNumber = "";
                            // These channel values are read once here and are not read again after
                            // the branches below change variables.
                            bool isConsultationTransfer = LegA.GetVariable("calberel_consultation_transfer") == "true";
                            bool isRoutedInternal = LegA.GetVariable("routed_internal") == "true";
                            // May be empty; the follow-me branch below then falls back to
                            // caller_id_number.
                            string origCallerIdNumber = LegA.GetVariable("origination_caller_id_number");
                            bool isAnyDeviceOutboundRoutedInternal = LegA.GetVariable("anydevice_outbound_routed_internal") == "true";
                            bool isForeignLeg = LegA.GetVariable("calberel_is_AnyDevice_call") == "true";
                            bool isRedirected = LegA.GetVariable("calberel_redirected") == "true";
                            bool isOutboundLeg = LegA.GetVariable("direction") == "outbound";

                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "signalling caller:" + origCallerIdNumber);

                            // The caller-ID sources are tried in a fixed order, and the first one
                            // that applies wins: redirected leg, consultation transfer routed
                            // internally, non-softphone follow-me user with a replacement flag,
                            // the "from" argument, and finally FromHeaderAsCLIP.
                            // calberel_redirected is cleared so it takes effect only once. A
                            // redirected inbound leg sets no caller ID here and skips the other
                            // sources.
                            if (isRedirected)
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "redirected");
                                LegA.SetVariable("calberel_redirected", "");
                                // Only an outbound redirected leg is changed: the X-calberel
                                // number and name headers are blanked, and the original caller ID
                                // is kept as the new caller ID.
                                if (isOutboundLeg)
                                {
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "isOutboundLeg");
                                    LegA.SetVariable("sip_h_X-calberel-callee-e164", "");
                                    LegA.SetVariable("sip_h_X-calberel-caller-e164", "");
                                    LegA.SetVariable("sip_h_X-calberel-oneNumber", "");
                                    LegA.SetVariable("h_X-calberel-callerName", "");
                                    string toUri = LegA.GetVariable("sip_to_uri");
                                    // When calberel_is_AnyDevice_call is already set on this leg,
                                    // the From URI is left unchanged.
                                    if (!string.IsNullOrEmpty(toUri) && !isForeignLeg)
                                    {
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Change from header to " + toUri);
                                        LegA.Execute("export", "sip_from_uri=" + toUri);
                                    }

                                    // Exported below only when origination_caller_id_number was
                                    // non-empty.
                                    newCallerIdNumber = origCallerIdNumber;
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set caller ID number:" + newCallerIdNumber + " because redirected outbound leg");
                                }
                            }

                            // ---------------------
                            // If parent calls set callee as caller
                            // ---------------------
                            else if (isRoutedInternal && isConsultationTransfer)
                            {
                                string fmcRedirectingId = gateway.FmcUser.redirectingId;
                                bool isNotSoftphone = !gateway.FmcUser.isSoftphoneEnabled;
                                // For a non-softphone user the replacement flags select the
                                // redirecting id; otherwise the original number is used. For
                                // example, with ClipHeader set and FromHeader not set, the caller
                                // ID becomes the redirecting id while the From user keeps the
                                // original number.
                                newCallerIdNumber = isNotSoftphone && replaceCallerIdNumber ? fmcRedirectingId : origCallerIdNumber;

                                string newUriUser = (isNotSoftphone && replaceFromHeader ? fmcRedirectingId : origCallerIdNumber) + "@${sip_from_host}:${sip_from_port}";

                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Reset from header - old:" + LegA.GetVariable("sip_from_uri") + " new:" + newUriUser);
                                // Set on this leg only, unlike the exported From URI in the next
                                // branch.
                                LegA.SetVariable("sip_from_uri", newUriUser);
                            }
                            else if (!gateway.FmcUser.isSoftphoneEnabled && gateway.FmcUser.isActive && gateway.FmcUser.isFollowMeEnabled && (replaceFromHeader || replaceCallerIdNumber))
                            {
                                // Store the original CID
                                if (!string.IsNullOrEmpty(origCallerIdNumber) || !string.IsNullOrEmpty(origCallerIdNumber = LegA.GetVariable("caller_id_number")))
                                {
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Original caller id number:" + origCallerIdNumber);
                                    LegA.SetVariable("calberel_orig_caller_id_number", origCallerIdNumber);
                                }

                                string callerNumber = gateway.FmcUser.redirectingId;
                                // Without ClipHeader, newCallerIdNumber stays empty and no caller
                                // ID is exported, but the From URI is still rewritten.
                                if (replaceCallerIdNumber) newCallerIdNumber = callerNumber;

                                // With only ClipHeader set, the From user is the original caller
                                // number, so the exported From URI keeps that number.
                                string effectiveFromUser = replaceFromHeader ? callerNumber : origCallerIdNumber;

                                LegA.Execute("export", "sip_from_uri=" + effectiveFromUser + "@${sip_from_host}:${sip_from_port}");
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Override From header user:" + effectiveFromUser);
                            }
                            else if (args.ContainsKey("from") && !string.IsNullOrEmpty(args["from"]))
                            {
                                // The from argument is used only when none of the branches above
                                // applied.
                                newCallerIdNumber = args["from"];
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set caller ID number:" + newCallerIdNumber);
                            }
                            else if (replaceSipFromHeader && !isAnyDeviceOutboundRoutedInternal)
                            {
                                // FromHeaderAsCLIP copies the SIP From user into the caller ID,
                                // except on legs marked anydevice_outbound_routed_internal.
                                newCallerIdNumber = LegA.GetVariable("sip_from_user");
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set caller ID number:" + newCallerIdNumber);
                            }

                            // An empty result, as on a redirected inbound leg, leaves the caller
                            // ID untouched; otherwise the number is exported together with the
                            // name _undef_.
                            if (!string.IsNullOrEmpty(newCallerIdNumber))
                            {
                                LegA.Execute("export", "origination_caller_id_name=_undef_");
                                LegA.Execute("export", "origination_caller_id_number=" + newCallerIdNumber);
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Export origination_caller_id_number=" + newCallerIdNumber);
                            }
                        }

                        // -----------------------
                        // anydevice outbound mutliset session params
                        // -----------------------
                        if (gateway.FmcUser.isFollowMeEnabled)
                        {
                            if (gateway.FmcUser.isSoftphoneEnabled)
                            {
                                if (isMobileCall)
                                {
                                    LegA.SetVariable("IsSoftphoneMobile", "true");
                                }
                                

                                // Remove unsupported codecs for SP call
                                StringBuilder allCodecs = new StringBuilder("OPUS,PCMU");
                                string spCodecString = LegA.GetVariable("ep_codec_string");
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Endpoint Codec String $" + spCodecString);
                                if (!string.IsNullOrEmpty(spCodecString))
                                {
                                    if (spCodecString.Contains("PCMA")) allCodecs.Append(",PCMA");

                                    if (gateway.FmcUser.isVideoSupported)
                                    {
                                        if (spCodecString.Contains("VP8")) allCodecs.Append(",VP8");
                                        if (spCodecString.Contains("H264")) allCodecs.Append(",H264");
                                    }
                                }

                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "export -> nolocal:absolute_codec_string=" + allCodecs.ToString());
                                LegA.Execute("export", "nolocal:absolute_codec_string=" + allCodecs.ToString());
                            }

                            // SP call will always be routed with the main number.
                            // Xcc call forwarding number needs to be replacement here for the further routing
                            // Otherwise, CF call will be rejected if there's a matching SP-registration
                            string atHost = LegA.GetVariable("sip_to_host");
                            // Built from the To user and host read earlier; a To user 100 at host
                            // h gives <sip:100@h>.
                            string sipTo = $"<sip:{sipToUser}@{atHost}>";
                            LegA.SetVariable("FwdDiversionAddrFormatted", sipTo);

                            // With an immediate forward the leg is marked forward-always and a
                            // Diversion header with reason unconditional is exported; the busy,
                            // unavailable and no-answer variables are not set then.
                            if (fwdInfo != null && fwdInfo.IsFwdImmediate)
                            {
                                LegA.SetVariable("IsForwardAlways", "true");

                                // Unless the immediate-forward target was resolved to an internal
                                // user, SoftphoneEnabled is reset to "false" here, overriding the
                                // value set above. On an outbound softphone leg, the caller name,
                                // number and From user are then taken from the X-calberel headers.
                                if (!isVariableForwardUser)
                                {
                                    LegA.SetVariable("SoftphoneEnabled", "false");
                                    if( LegA.GetVariable("outboundSpCallLeg") == "true" ) 
                                    {
                                        // The values are references to this leg's X-calberel
                                        // headers, so the caller name, number and From user come
                                        // from those headers.
                                        LegA.Execute("multiset", "effective_caller_id_name=${sip_h_X-calberel-callerName} effective_caller_id_number=${sip_h_X-calberel-oneNumber} sip_from_uri=${sip_h_X-calberel-oneNumber}@${sip_from_host}:${sip_from_port}");
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "multiset effective_caller_id_name=${sip_h_X-calberel-callerName} effective_caller_id_number=${sip_h_X-calberel-oneNumber} sip_from_uri=${sip_h_X-calberel-oneNumber}@${sip_from_host}:${sip_from_port}");
                                    }
                                }

                                // Exported without nolocal:, so this leg and new legs both carry
                                // the Diversion header built from the original To user and host.
                                LegA.Execute("export", "sip_h_Diversion=" + sipTo + ";reason=unconditional");
                                varsToSet.AppendFormat(";IsForwardAlways=true");
                            }
                            else if (fwdInfo != null)
                            {
                                // Softphone users take their busy targets from the busy_2 and
                                // busy_3 entries, other users from the busy entry.
                                if (gateway.FmcUser.isSoftphoneEnabled)
                                {
                                    if (!string.IsNullOrEmpty(fwdInfo.ForwardBusySoftphone))
                                    {
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Set Busy Fwd Softphone {0}", fwdInfo.ForwardBusySoftphone);

                                        LegA.SetVariable("FwdBusy", fwdInfo.ForwardBusySoftphone);
                                        varsToSet.AppendFormat(";FwdBusy={0}", fwdInfo.ForwardBusySoftphone);
                                    }

                                    if (!string.IsNullOrEmpty(fwdInfo.ForwardBusySoftphoneMobile))
                                    {
                                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Set Busy Fwd Softphone Mobile {0}", fwdInfo.ForwardBusySoftphoneMobile);

                                        LegA.SetVariable("FwdBusySpMobile", fwdInfo.ForwardBusySoftphoneMobile);
                                        varsToSet.AppendFormat(";FwdBusySpMobile={0}", fwdInfo.ForwardBusySoftphoneMobile);
                                    }
                                }
                                else if (!string.IsNullOrEmpty(fwdInfo.ForwardBusy) && !gateway.FmcUser.isSoftphoneEnabled)
                                {
                                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Set Busy Fwd {0}", fwdInfo.ForwardBusy);

                                    LegA.SetVariable("FwdBusy", fwdInfo.ForwardBusy);
                                    varsToSet.AppendFormat(";FwdBusy={0}", fwdInfo.ForwardBusy);
                                }

                                // The unavailable targets are set for softphone and non-softphone
                                // users alike.
                                if (!string.IsNullOrEmpty(fwdInfo.ForwardSoftphoneUnavailable))
                                {
                                    LegA.SetVariable("FwdUnavailable", fwdInfo.ForwardSoftphoneUnavailable);
                                    varsToSet.AppendFormat(";FwdUnavailable={0}", fwdInfo.ForwardSoftphoneUnavailable);
                                }

                                if (!string.IsNullOrEmpty(fwdInfo.ForwardSoftphoneUnavailableMobile))
                                {
                                    LegA.SetVariable("FwdUnavailableMobile", fwdInfo.ForwardSoftphoneUnavailableMobile);
                                    varsToSet.AppendFormat(";FwdUnavailableMobile={0}", fwdInfo.ForwardSoftphoneUnavailableMobile);
                                }

                                if (!string.IsNullOrEmpty(fwdInfo.ForwardTime))
                                {
                                    // A no-answer forward needs both a target and a positive time.
                                    // A time of 20 gives CallTimeout [leg_timeout=20] and
                                    // FwdNoAnswer set to the target; a time of zero or less sets
                                    // neither.
                                    if (fwdInfo.CallTimeout > 0)
                                    {
                                        string callTimeout = string.Format("[{0}]", "leg_timeout=" + fwdInfo.CallTimeout.ToString());
                                        LegA.SetVariable("CallTimeout", callTimeout);
                                        varsToSet.AppendFormat(";CallTimeout={0}", callTimeout);

                                        LegA.SetVariable("FwdNoAnswer", fwdInfo.ForwardTime);
                                        varsToSet.AppendFormat(";FwdNoAnswer={0}", fwdInfo.ForwardTime);
                                    }
                                }
                            }
                        }

                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Set channel variables [{0}]", varsToSet.ToString());
                    }

                    // The answer is chosen outside the channel block, so it is written with or
                    // without a uuid. An immediate forward wins, then a softphone follow-me user,
                    // then the plain fmc number; for example, outPrefix 0 and forward target 123
                    // answer 0123.
                    if (fwdInfo != null && fwdInfo.IsFwdImmediate)
                    {
                        CALBEREL_Event ev = CALBEREL_Event.GetNewEvent(CALBEREL_Event.Type.FORWARDING, ToString());
                        // uuid is the trimmed argument, or empty when none was passed. The event
                        // carries the same destination text as the answer.
                        ev.AddHeader("Uuid", uuid);
                        ev.AddHeader("ForwardingType", ForwardingTypeToString(ForwardingType.immediate));
                        ev.AddHeader("Destination", gateway.outPrefix + fwdInfo.ForwardImmediate);
                        ev.FireAndFree();

                        a_context.Stream.Write(gateway.outPrefix + fwdInfo.ForwardImmediate);
                    }
                    else if (gateway.FmcUser.isSoftphoneEnabled && gateway.FmcUser.isFollowMeEnabled)
                    {
                        // A softphone follow-me user is answered with the bare line number,
                        // without outPrefix.
                        a_context.Stream.Write(fmcUser.lineNumber);
                    }
                    else
                    {
                        a_context.Stream.Write(gateway.outPrefix + fmcUser.fmcNumber);
                    }
                   
                                        
                // Reached from the normal end and from DND; fmcUser is the resolved user, or the
                // forward target after a successful second lookup.
                report:
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "AnyDeviceNumber:[{0}] prefixOut:[{1}]", fmcUser.fmcNumber, gateway.outPrefix);
                    // The debug event carries the raw argument string plus the fmc number and
                    // prefix, for DND and normal answers alike.
                    CALBEREL_Event log = CALBEREL_Event.GetNewLogEvent(CALBEREL_Event.Type.LOG, CALBEREL_Event.LogType.DEBUG, ToString(), [a_context.Arguments]);
                    log.AddHeader("FmcNumber", fmcUser.fmcNumber);
                    log.AddHeader("PrefixOut", gateway.outPrefix);
                    log.FireAndFree();
                    // Skips the error part, so a run that reaches report never writes -ERR.
                    goto done;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown after an answer was written, ends in the
                // error part and appends -ERR to the stream.
                errMsg = ex.Message;
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
                goto error;
            }
            finally
            {
                // Disposes the channel session on every exit, including the early returns.
                LegA?.Dispose();
            }

        // Runs after the finally block, writes -ERR and then falls through to done.
        error:
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Enter \"error\"-part Error: {0}", errMsg);
            // The error event carries the raw arguments, with errMsg as its body, which may be
            // empty on paths that set no message.
            CALBEREL_Event logEv = CALBEREL_Event.GetNewLogEvent(CALBEREL_Event.Type.LOG, CALBEREL_Event.LogType.ERROR, ToString(), [a_context.Arguments]);
            logEv.AddBody(errMsg);
            logEv.FireAndFree();
            a_context.Stream.Write("-ERR");

        done: 
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Enter \"done:\"-part");
        }

        /// <summary>
        /// Background execution only logs an error and writes nothing to the stream.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext a_context)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Not implemented");
        }

        /// <summary>
        /// Extracts the user's redirecting id from a_redirectingId with the first part of the
        /// gateway's diversion pattern, optionally rewrites it with the second part, converts it as
        /// an inbound callee number according to the DiversionHeaderFormat parameter, and finally
        /// looks the user up by that id, active users only. The id is kept in
        /// a_gateway.FmcUser.redirectingId, which Execute later reuses for caller-ID replacement.
        /// </summary>
        private bool TryGetNumberViaDiversionHeader(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_gateway, string a_redirectingId, out FmcGwFmcUser a_userData, out string a_errorMsg)
        {
            a_errorMsg = "";
            a_userData = null;

            // Only the gateway and its pattern are checked here; Execute has already rejected an
            // empty redirecting id.
            if(a_gateway == null || string.IsNullOrEmpty(a_gateway.diversionPattern))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg = "TryGetNumberViaToHeader: 'a_gateway' and 'a_redirectingId' may not be null or empty!");
                return false;
            }

            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Get Number via Redirection Id");

            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, $"Redirecting ID:[{a_redirectingId}] Pattern:[{a_gateway.diversionPattern}]");
            try
            {
                // Splits the pattern at the literal ]||[ and consumes its brackets:
                // <sip:(\d+)@.*]||[^0(\d+)||9$1 gives the capture pattern <sip:(\d+)@.* and the
                // rewrite part ^0(\d+)||9$1.
                string[] parts = a_gateway.diversionPattern.Split(new string[] { "]||[" }, StringSplitOptions.RemoveEmptyEntries);

                string fmcNumPattern = "";

                if (parts.Length > 0)
                {
                    fmcNumPattern = parts[0];
                }

                // Groups.Count always includes group 0, so a pattern without a capturing group
                // yields an empty Groups[1] and fails at the emptiness check below; an empty
                // capture pattern fails the same way.
                Match m = Regex.Match(a_redirectingId, fmcNumPattern);
                if (m.Success && m.Groups.Count > 0)
                {
                    a_gateway.FmcUser.redirectingId = m.Groups[1].Value;
                    if (!string.IsNullOrEmpty(a_gateway.FmcUser.redirectingId))
                    {
                        goto getUserData;
                    }
                }

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg = "Error: diversionPattern don't match the Diversion or History Header!");
                return false;

            getUserData:
                if (parts.Length == 1)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Redirecting ID:{0}", a_gateway.FmcUser.redirectingId);
                }
                else if (parts[1].Contains(";"))
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Current redirecting ID:{0}", a_gateway.FmcUser.redirectingId);

                    // Multiple patterns with same target!
                    string rid = a_gateway.FmcUser.redirectingId;
                    // A rewrite part holding semicolons is a list of regex||replacement pairs
                    // tried in order. For example, an id 0301234 with pairs
                    // ^00(\d+)||$1;^0(\d+)||9$1 skips the first pair and becomes 9301234 through
                    // the second.
                    string[] patterns = parts[1].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in patterns)
                    {
                        // Each entry must split into exactly a regex and a replacement. Because
                        // empty pieces are removed, an entry with an empty replacement, such as
                        // ^1||, splits into one piece and is skipped.
                        string[] pair = item.Split(new string[] { "||" }, StringSplitOptions.RemoveEmptyEntries);
                        if (pair.Length == 2)
                        {
                            try
                            {
                                // An invalid regex throws here; the exception is logged and the
                                // loop moves on to the next pair.
                                Regex rgx = new Regex(pair[0], RegexOptions.Compiled);
                                if (rgx.IsMatch(rid))
                                {
                                    // Only the first matching pair applies, but Regex.Replace
                                    // rewrites every match of that pair within the id.
                                    a_gateway.FmcUser.redirectingId = rgx.Replace(rid, pair[1]);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Exception: {0}", ex.Message);
                            }
                        }
                        else
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "No valid pair count: {0}", pair.Length);
                        }
                    }

                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Final redirecting ID:{0}", a_gateway.FmcUser.redirectingId);
                }
                else
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Current redirecting ID:{0}", a_gateway.FmcUser.redirectingId);

                    string outString;

                    // On a false result the id stays as captured.
                    if (TryToMatchPatternReplacer(a_gateway.FmcUser.redirectingId, parts[1], out outString))
                    {
                        a_gateway.FmcUser.redirectingId = outString;
                    }

                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Final redirecting ID:{0}", a_gateway.FmcUser.redirectingId);
                }

                // Format 2 asks for international output and format 4 for extension output;
                // formats 1 and 3, any other value and a missing parameter all use the plain
                // inbound callee conversion.
                Dictionary<string, string> dictParams = FsXmlLibOneNumber.FmcGwParamArrayToDictionary(a_gateway.param);
                if (dictParams.Count > 0 && dictParams.ContainsKey("DiversionHeaderFormat"))
                {
                    switch (dictParams["DiversionHeaderFormat"])
                    {
                        case "1":
                        default:
                            a_gateway.FmcUser.redirectingId = GetConvertedNumber(new Dictionary<String, String> {
                                    { "profile"   , a_gateway.name          } ,
                                    { "number"    , a_gateway.FmcUser.redirectingId      } ,
                                    { "numberrole", "callee"                } ,
                                    { "direction" , "inbound"               }
                            }, a_dbAccess);
                            break;
                        case "2":
                            a_gateway.FmcUser.redirectingId = GetConvertedNumber(new Dictionary<String, String> {
                                    { "profile"   , a_gateway.name          } ,
                                    { "number"    , a_gateway.FmcUser.redirectingId      } ,
                                    { "numberrole", "callee"                } ,
                                    { "direction" , "inbound"               },
                                    { "outtype"   , "international"         }
                            }, a_dbAccess);
                            break;
                        case "3":
                            // Format 3 is logged as an error, yet it is converted exactly like
                            // format 1.
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "DiversionHeaderFormat of 3 is not supported!");
                            a_gateway.FmcUser.redirectingId = GetConvertedNumber(new Dictionary<String, String> {
                                    { "profile"   , a_gateway.name          } ,
                                    { "number"    , a_gateway.FmcUser.redirectingId      } ,
                                    { "numberrole", "callee"                } ,
                                    { "direction" , "inbound"               }
                            }, a_dbAccess);
                            break;
                        case "4":
                            a_gateway.FmcUser.redirectingId = GetConvertedNumber(new Dictionary<String, String> {
                                    { "profile"   , a_gateway.name          } ,
                                    { "number"    , a_gateway.FmcUser.redirectingId      } ,
                                    { "numberrole", "callee"                } ,
                                    { "direction" , "inbound"               },
                                    { "outtype"   , "extension"             }
                            }, a_dbAccess);
                            break;
                    }
                }
                else
                {
                    a_gateway.FmcUser.redirectingId = GetConvertedNumber(new Dictionary<String, String> {
                                    { "profile"   , a_gateway.name          } ,
                                    { "number"    , a_gateway.FmcUser.redirectingId      } ,
                                    { "numberrole", "callee"                } ,
                                    { "direction" , "inbound"               }
                            }, a_dbAccess);
                }


                // Inactive users are not found through a redirecting id, whatever the agent
                // profile.
                if (GetFmcUserEntry(a_dbAccess, a_gateway, out a_userData, out a_errorMsg, GetFMCUserEntryFrom.RedirectingId, false) != true)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg);
                    return false;
                }

                // A true result with no user still counts as success here; the log then shows <not
                // found>.
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Get User {0}", a_userData == null ? "<not found>" : a_userData.fromName);
                return true;
            }
            catch (Exception ex)
            {
                // The message is handed back, and the method falls through to return false.
                a_errorMsg = ex.Message;
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
            }

            return false;
        }

        /// <summary>
        /// Resolves the user in two stages. The To value is first looked up as a line number when
        /// the internal gateway matches this gateway, an agent profile is set, or the value starts
        /// with +; a hit returns at once. Otherwise, or when a miss is allowed to fall back, an
        /// extension is cut from the To value and looked up. Both stages store their key in
        /// a_gateway.FmcUser and pass a_getInactiveToo on.
        /// </summary>
        private bool TryGetNumberViaToHeader(CALBEREL_SQLite_Executor.DbAccess a_dbAccess, FmcGw a_gateway, string a_toHeader, out FmcGwFmcUser a_userData, out string a_errorMsg, bool a_getInactiveToo = false, string a_internalGateway = "")
        {
            a_errorMsg = "";
            a_userData = null;

            // A null internal gateway becomes empty, and an empty name never counts as a match
            // below.
            string gatewayName = a_internalGateway ?? "";
            //Important: the prefix is trimmed in the inside of this function!
            if ( a_gateway == null || string.IsNullOrEmpty(a_toHeader))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg = "TryGetNumberViaToHeader: 'a_gateway' and 'a_toHeader' may not be null or empty!");
                return false;
            }
            try
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Get Number via toHeader ToHeader:[{0}] DialInPrefix:[{1}] InternalGateway:[{2}]", a_toHeader, a_gateway.inPrefix, gatewayName);

                bool enableFallbackSearch = false;
                Dictionary<string, string> dict = FsXmlLibOneNumber.FmcGwParamArrayToDictionary(a_gateway.param);
                // Only the exact value true enables the fallback from a missed line-number lookup
                // to the extension search.
                if (dict.TryGetValue("XccEnableFallbackSearchWhenE164NumberNotFound", out var val))
                {
                    if (val == "true")
                        enableFallbackSearch = true;
                }

                // && binds tighter than ||, so the line-number stage runs when the internal
                // gateway equals this gateway's non-empty name, or m_agent_profile is set, or the
                // To value starts with +. For example, +123 always takes this stage.
                if (
                    gatewayName == a_gateway.name && !string.IsNullOrEmpty(gatewayName)
                    || (!string.IsNullOrEmpty(m_agent_profile) || a_toHeader.StartsWith("+"))
                )
                {
                    if (!string.IsNullOrEmpty(m_agent_profile))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Agent gateway " + m_agent_profile);
                    }

                    //Special case: if the call is to an agent then the number is directly in the toHeader

                    a_gateway.FmcUser.lineNumber = a_toHeader;
                    bool result = GetFmcUserEntry(a_dbAccess, a_gateway, out a_userData, out a_errorMsg, GetFMCUserEntryFrom.LineNumber, a_getInactiveToo);

                    if (result && a_userData != null)
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Found '{0}' user for line number '{1}'", a_userData.fromName, a_toHeader);
                        return true;
                    }

                    // Interpolating a_userData prints its type name, or nothing when it is null.
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Warning, $"No user found for number '{a_toHeader}', result: {result}, a_userData == null: {a_userData}, fallback via extension: {enableFallbackSearch}");

                    if (!enableFallbackSearch)
                    {
                        // Without the fallback parameter a miss fails here, and no extension
                        // search is done.
                        return false;
                    }
                }

                // Converts the literal main as an inbound callee number on this profile; the
                // result is treated as the main-number prefix below. An empty result matches every
                // To value in the StartsWith tests.
                string mainNumber = GetConvertedNumber(new Dictionary<String, String> {
                            { "profile"   , a_gateway.name          } ,
                            { "number"    , "main"                  } ,
                            { "numberrole", "callee"                } ,
                            { "direction" , "inbound"               }
                }, a_dbAccess);
                // The longest prefix is tried first. With main number 301234 and in-prefix 9:
                // 3012349100 gives extension 100, 9100 gives 100, 301234100 gives 100, and 555
                // matches no prefix and stays 555.
                if (!string.IsNullOrEmpty(a_gateway.inPrefix))
                {
                    if (a_toHeader.StartsWith(mainNumber + a_gateway.inPrefix))
                    {
                        a_gateway.FmcUser.extension = a_toHeader.Substring((mainNumber + a_gateway.inPrefix).Length);
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Trim Main No and In-Prefix -> extension {0}", a_gateway.FmcUser.extension);
                    }
                    else if (a_toHeader.StartsWith(a_gateway.inPrefix))
                    {
                        a_gateway.FmcUser.extension = a_toHeader.Substring(a_gateway.inPrefix.Length);
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Trim In-Prefix -> extension {0}", a_gateway.FmcUser.extension);
                    }
                    else if (a_toHeader.StartsWith(mainNumber))
                    {
                        a_gateway.FmcUser.extension = a_toHeader.Substring(mainNumber.Length);
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Trim Main No -> extension {0}", a_gateway.FmcUser.extension);
                    }
                    else
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Ignore Prefix and set ToHeader " + a_toHeader);
                        a_gateway.FmcUser.extension = a_toHeader;
                    }
                }
                else
                {
                    string ext;
                    a_gateway.FmcUser.extension = ext = a_toHeader;
                    // Without an in-prefix, the To value is the extension unless it starts with
                    // the main number, which is then cut off.
                    if (!string.IsNullOrEmpty(ext))
                    {
                        if (a_toHeader.StartsWith(mainNumber))
                        {
                            a_gateway.FmcUser.extension = a_toHeader.Substring(mainNumber.Length);
                        }
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Have no prefix");
                    }
                    else
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg = "Error: toHeader have a wrong prefix!");
                        return false;
                    }
                }

                // a_getInactiveToo passes through, so only calls for an agent find inactive users
                // by extension.
                if (GetFmcUserEntry(a_dbAccess, a_gateway, out a_userData, out a_errorMsg, GetFMCUserEntryFrom.Extension, a_getInactiveToo) != true)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg);
                    return false;
                }

                // A missing user fails even without an error; a_errorMsg is whatever
                // GetFmcUserEntry left, and Execute logs and reports it.
                if (a_userData == null)
                {
                    return false;
                }

                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Get User {0}", a_userData.fromName);
                return true;
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
                // An exception is logged, its message is returned, and the method falls through to
                // return false.
                a_errorMsg = ex.Message;
            }

            return false;
        }

        /// <summary>
        /// Collapses the forwarding entries into one CALBEREL_ForwardingInfo for the caller's side.
        /// An entry counts only if it has a number for that side (numberInt for internal callers,
        /// numberExt for external ones); DND entries always count. A later entry of the same type
        /// overwrites an earlier one. A null or empty array returns false.
        /// </summary>
        private bool TryGetForwardData(FmcForwarding[] a_fwds, bool a_isIntern, out CALBEREL_ForwardingInfo a_fwdInfo, out string a_errorMsg)
        {
            a_fwdInfo = null;
            a_errorMsg = "";


            try
            {
                if (a_fwds == null || a_fwds.Length == 0)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, a_errorMsg = "TryGetForwardData: 'a_fwds' may not be null or empty!");
                    return false;
                }

                // Created before the loop, so every field not filled by a matching entry keeps its
                // default value.
                a_fwdInfo = new CALBEREL_ForwardingInfo();

                // Used only to log each change of type once; the unknown start value means the
                // first entry is always logged.
                ForwardingType lastForwardType = ForwardingType.unknown;
                foreach (var item in a_fwds)
                {
                    // DND entries are taken regardless of their numbers; every other type needs a
                    // number for the caller's side. For example, a busy entry with only numberExt
                    // is ignored for an internal caller.
                    if (item.type == ForwardingType.dnd || (a_isIntern && !string.IsNullOrEmpty(item.numberInt)) || (!a_isIntern && !string.IsNullOrEmpty(item.numberExt)))
                    {
                        if (lastForwardType != item.type )
                        {
                            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Set FWD for Type:[{0}]", item.type);
                            lastForwardType = item.type;
                        }

                        switch (item.type)
                        {
                            case ForwardingType.immediate:
                                a_fwdInfo.ForwardImmediate = a_isIntern ? item.numberInt : item.numberExt;
                                break;

                            case ForwardingType.time:
                                a_fwdInfo.ForwardTime = a_isIntern ? item.numberInt : item.numberExt;
                                // The same entry's time goes to CallTimeout; Execute uses the
                                // no-answer target only when that time is positive.
                                a_fwdInfo.CallTimeout = item.time;
                                break;

                            case ForwardingType.busy:
                                a_fwdInfo.ForwardBusy = a_isIntern ? item.numberInt : item.numberExt;
                                break;

                            case ForwardingType.busy_2:
                                a_fwdInfo.ForwardBusySoftphone = a_isIntern ? item.numberInt : item.numberExt;
                                break;

                            case ForwardingType.busy_3:
                                a_fwdInfo.ForwardBusySoftphoneMobile = a_isIntern ? item.numberInt : item.numberExt;
                                break;

                            case ForwardingType.unavailable:
                                a_fwdInfo.ForwardSoftphoneUnavailable = a_isIntern ? item.numberInt : item.numberExt;
                                break;

                            case ForwardingType.unavailable_2:
                                a_fwdInfo.ForwardSoftphoneUnavailableMobile = a_isIntern ? item.numberInt : item.numberExt;
                                break;

                            case ForwardingType.dnd:
                                // DND counts as on if either the internal or the external on-flag
                                // is set, whichever side the caller is on; a later DND entry
                                // replaces the earlier result.
                                a_fwdInfo.IsDND = item.state.HasFlag(ForwardState.internOn) || item.state.HasFlag(ForwardState.externOn);
                                break;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // On an exception the partly filled result is dropped, so the caller gets null and
                // false.
                a_fwdInfo = null;
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), ex);
                a_errorMsg = ex.Message;
            }

            return false;
        }
    }
}
