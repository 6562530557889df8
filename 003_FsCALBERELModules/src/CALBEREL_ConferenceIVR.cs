/*
 * Routes a conference call from the dial plan through one of two paths, chosen by three
 * space-separated arguments: a conference GUID or called number, a caller value, and a language
 * code. A GUID looks up exactly one conference row for that ID and caller and joins the caller
 * directly. Any other first argument answers the call and greets the caller. That caller is then
 * authenticated by an announced-transfer match with auto-authentication, or else by up to three
 * PIN prompts with an optional member-ID follow-up. Both paths fill Conf.members[0], state
 * inherited from CALBEREL_ConferenceBase, before verification, and each successful path calls
 * SetConferenceLanguage and re-reads the prompt path from sound_prefix before executing the
 * conference application.
 */
using FreeSWITCH;
using FsCALBEREL_Modules.DB;
using FsCALBEREL_Modules.Helper;
using System;
using System.Data;
using System.Runtime.InteropServices;
using System.Threading;
using static FsCALBEREL_Modules.Helper.CALBEREL_Log;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using System.Linq;
using AppContext = FreeSWITCH.AppContext;

namespace FsCALBEREL_Modules
{
    /// <summary>
    /// Plugin whose Run holds the whole call flow; both properties below are set per call inside
    /// Run rather than at construction.
    /// </summary>
    public class CALBEREL_ConferenceIVR : CALBEREL_ConferenceBase, IAppPlugin
    {
        /// <summary>
        /// Created in Run from the call's session, before any lock, moderator or start-state query
        /// receives it.
        /// </summary>
        private FreeSWITCH.Native.Api FsApi { get; set; }
        /// <summary>
        /// Starts as a prompt folder chosen from the third argument and is replaced by the
        /// channel's sound_prefix after SetConferenceLanguage runs, so earlier prompts use the
        /// argument's language and later ones whatever sound_prefix holds.
        /// </summary>
        private string LanguagePath { get; set; }

        /// <summary>
        /// From Dial-Plan
        /// </summary>
        /// <param name="a_context"></param>
        public void Run(AppContext a_context)
        {
            CALBEREL_Log.WriteLine(LogLevel.Info, "Arguments:{0}!", a_context.Arguments);
            // Without arguments there is nothing to route; the call gets no prompt at all.
            if(String.IsNullOrEmpty(a_context.Arguments))
            {
                CALBEREL_Log.WriteLine(LogLevel.Error, "The argument list may not be empty!");
                return;
            }

            // Empty entries are dropped, so repeated spaces do not shift positions; for example "x
            // y de" still yields three items.
            var args = a_context.Arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three: args[0] is a conference GUID or the called number, args[1] the caller
            // value, args[2] the language code.
            if (args.Count() != 3)
            {
                CALBEREL_Log.WriteLine(LogLevel.Error, "The argument list must have a size of three!");
                return;
            }
            // Unknown codes fall through default into "us", so a value such as "es" uses
            // en/us/callie.
            switch (args[2])
            {
                default:
                case "us":
                    this.LanguagePath = "en/us/callie";
                    break;
                    case "en":
                    this.LanguagePath = "en/gb/callie";
                    break;
                case "it":
                    this.LanguagePath = "it/it/callie";
                    break;
                case "de":
                    this.LanguagePath = "de/de/callie";
                    break;
                case "fr":
                    this.LanguagePath = "fr/fr/callie";
                    break;
            }
            
            // The session-bound API is created before routing; a parsable GUID in args[0] takes
            // the direct path below, and anything else is treated as the called number in the else
            // branch.
            this.FsApi = new FreeSWITCH.Native.Api(a_context.Session);
            //Neuer Anruf (neue Session)
            if (Guid.TryParse(args[0], out Guid confId))
            {
                // The lookup needs both the GUID and the caller value; zero rows and several rows
                // are rejected with the same no-conference prompt.
                if (!GetDataFromDbByConferenceID(confId, args[1], out DataRowCollection data))
                {
                    CALBEREL_Log.WriteLine(LogLevel.Error, $"No Conference found ID:{confId} From:{args[1]}!");
                    StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-no_conference_available.wav");
                    return;
                }
                if (data.Count != 1)
                {
                    CALBEREL_Log.WriteLine(LogLevel.Error, $"Invalid DB result ID:{confId} From:{args[1]}! ");
                    StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-no_conference_available.wav");
                    return;
                }
                // Set only once exactly one row is confirmed, ahead of VerifyDbResult on that row.
                Conf.members[0].toHeader = args[0];
                // A failed verification ends the flow silently, unlike the lookup failures above,
                // which play a prompt.
                if (!VerifyDbResult(data[0]))
                {
                    CALBEREL_Log.WriteLine(LogLevel.Error, $"VerifyDbResult(data[0])");
                    return;
                }
                if (IsLocked(this.FsApi))
                {
                    CALBEREL_Log.WriteLine(LogLevel.Error, $"Conference is locked ID:{confId}!");
                    StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-is_locked_goodbye.wav");
                    return;
                }
                // From here on LanguagePath comes from sound_prefix, so the wait prompt below may
                // differ in language from the one chosen by args[2].
                SetConferenceLanguage(a_context.Session);
                LanguagePath = a_context.Session.GetVariable("sound_prefix");
                FireGuidUuidMapEvent(a_context.Session.GetVariable("uuid"));
                // The nullable result goes unchanged into FormatAddMemberData; its third argument
                // is false only on this GUID path and true on the PIN and auto-authentication
                // paths.
                bool? AreTherePreexistingMembers = IsConferenceStarted(this.FsApi);
                (string addConferenceCommand, bool isModerator, ConferenceMuteOnJoinFlags newMuteOnJoinState) addMemberData = FormatAddMemberData(null, null, false, AreTherePreexistingMembers);
                // The mute-on-join state is applied to the channel before the conference
                // application is executed, so it is already set when the member enters.
                SetMuteOnJoinState(a_context.Session, addMemberData.newMuteOnJoinState);
                if (addMemberData.isModerator)
                {
                    // Only this path delays a moderator join by 500 ms; the PIN and
                    // auto-authentication paths execute the command at once.
                    System.Threading.Thread.Sleep(500);
                    a_context.Session.Execute("conference", addMemberData.addConferenceCommand);
                }
                else
                {
                    // The wait prompt plays only when the conference lacks WAIT_MOD and no
                    // moderator is present; with WAIT_MOD set the caller joins without it.
                    if (!Conf.flags.HasFlag(ConferenceFlags.WAIT_MOD) && !IsModeratorInside(this.FsApi, Conf.name)) 
                        StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-the_moderator_is_not_yet_present_please_wait.wav");
                    a_context.Session.Execute("conference", addMemberData.addConferenceCommand);
                }
            }
            //Anrufumleitung an IVR (neue Session)
            else
            {
                // Stores the called number in the member record and tests it in the same
                // expression.
                if (String.IsNullOrEmpty(Conf.members[0].toHeader = args[0]))
                {
                    CALBEREL_Log.WriteLine(LogLevel.Error, "\"ToHeader\" is Empty!");
                    return;
                }

                //If we are calling from an internal DP in XCC and this call is from an anyDevice outbound rule, then we must force set the correct callerid
                if (a_context.Session.GetVariable("anydevice_outbound_routed_internal") == "true")
                {
                    //We should have set these variables in the pickup route.
                    string callerID = a_context.Session.GetVariable("origination_caller_id_number_leg_b");
                    if (!string.IsNullOrEmpty(callerID))
                    {
                        // The caller ID is rewritten through the module named by
                        // GetXccCALBERELModule only for internally routed anyDevice calls that
                        // carry a non-empty leg-B number.
                        a_context.Session.Execute(CALBEREL_Helper.GetXccCALBERELModule(), $"CALBEREL_ForceOverwriteCallerID {callerID}");
                    }
                }

                DateTime? CreatedTime = null;
                // A failing read of the channel creation time is logged and leaves CreatedTime
                // null, which is still handed to the announced-transfer search.
                try
                {
                    CreatedTime = a_context.Session.Variables.CreatedTime;
                }
                catch (Exception ex)
                {
                    CALBEREL_Log.WriteLine(LogLevel.Error, $"Error reading channel created time: {ex.Message}");
                }


                string callerE164 = "";
                // Caller identity precedence: the X-calberel-caller-e164 SIP header if set,
                // otherwise args[1], except that "anonymous" becomes an empty string; with no
                // header and args[1] "anonymous", fromHeaders is {""}.
                if (!string.IsNullOrEmpty(callerE164 = a_context.Session.GetVariable("sip_h_X-calberel-caller-e164")))
                {
                    CALBEREL_Log.WriteLine(LogLevel.Info, "CallerID \"sip_h_X-calberel-caller-e164\" is " + callerE164);
                    Conf.members[0].fromHeaders = new[] { callerE164 };
                }
				else if (args[1] == "anonymous") 
				{
					CALBEREL_Log.WriteLine(LogLevel.Warning, "CallerID \"FromHeader\" is Empty!");
					Conf.members[0].fromHeaders = new[] { "" };
				}
				else
                {
                    CALBEREL_Log.WriteLine(LogLevel.Info, "CallerID \"args[1]\" is " + args[1] + "!");
                    Conf.members[0].fromHeaders = new[] { args[1] };
                }

                CALBEREL_Log.WriteLine(LogLevel.Info, "To:[{0}]; From:[{1}]; IVR language path:[{2}]", Conf.members[0].toHeader, Conf.members[0].fromHeaders[0], LanguagePath);

                try
                {
                    // A non-empty calberel_conference_name throws before Answer, and the catch
                    // below only logs it, so Run returns with the call unanswered.
                    if (!string.IsNullOrEmpty(a_context.Session.GetVariable("calberel_conference_name")))
                    {
                        throw new NotImplementedException("Die Weiterleitung von ConferenceChangeMemberRole/CALBEREL_ChangeMemberRole zu CALBEREL_ConverenceIVR wird nicht mehr unterstützt. Andere Pfade sollte es nicht geben!!");
                    }
                    // The call is answered and given one second before the greeting, which plays
                    // even when no conference then turns out to be available.
                    a_context.Session.Answer();
                    a_context.Session.sleep(1000);
                    StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-greeting.wav");
                    if (!IsConferenceAvailable())
                    {
                        CALBEREL_Log.WriteLine(LogLevel.Warning, "No Conference available!");
                        StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-no_conference_available.wav");
                        return;
                    }

                    // -1 means no announced-transfer match; it stays -1 when the caller-based
                    // lookup returns false.
                    int foundDialInIndex = -1;
                    if (GetDataFromDbByFromHeader(out DataRowCollection dataRowCollection))
                    {
                        //Falls der 1. Anruf über einen "announced"-transfer kommt
                        foundDialInIndex = CALBEREL_MemoryDb.FindConferenceByAnnouncedDialInCall(dataRowCollection, a_context, CreatedTime);
                    }
                    // Order matters: the index is tested before
                    // dataRowCollection[foundDialInIndex] is read. A PIN is required when there is
                    // no match, the matched row fails verification, or AutoAuthEnabled is false;
                    // only when all three pass does the else branch join without a PIN.
                    if (foundDialInIndex == -1 || !VerifyDbResult(dataRowCollection[foundDialInIndex]) || !this.AutoAuthEnabled)
                    {
                        bool joined = false;
                        // Three PIN attempts; joined records success so the goodbye after the loop
                        // plays only on failure.
                        for (int i = 0; i < 3; i++)
                        {
                            // Collects up to 12 digits ended by # into the password channel
                            // variable; an empty result skips every lookup and counts as a failed
                            // attempt.
                            string pin = a_context.Session.PlayAndGetDigits(0, 12, 1, 8000, "#", $"{this.LanguagePath}/conference/8000/conf-pin.wav", "", @"[\d{0,12}]", "password", 4000);
                            // Only the length is logged, as asterisks: PIN 1234 logs ****.
                            CALBEREL_Log.WriteLine(LogLevel.Debug, "PIN [{0}]", new string('*', pin?.Length ?? 0));
                            CALBEREL_Log.WriteLine(LogLevel.Debug, "PIN Channel Var [{0}]", new string('*', a_context.Session.GetVariable("password")?.Length ?? 0));
                            // Nullable so the branches below may leave it unset; only an explicit
                            // true admits the caller.
                            bool? verified;
                            if (!string.IsNullOrEmpty(pin))
                            {
                                bool pinNotFound = true;
                                verified = false;
                                if(dataRowCollection != null && dataRowCollection.Count > 0)
                                {
                                    int matchCount = 0;
                                    int rowIndex = 0;
                                    // Scans every caller-matched row for a member or moderator PIN
                                    // equal to the input; verified follows the last matching row,
                                    // unless a match on the announced row stops the scan.
                                    foreach (DataRow dataRow in dataRowCollection)
                                    {
                                        if ((string)dataRow["memberPin"] == pin || (string)dataRow["moderatorPin"] == pin)
                                        {
                                            matchCount++;
                                            verified = VerifyDbResult(dataRow);
                                            pinNotFound = false;
                                            if(rowIndex == foundDialInIndex)
                                            {
                                                // The announced-transfer row wins over any other
                                                // rows sharing the same PIN and counts as a single
                                                // match.
                                                matchCount = 1;
                                                break;
                                            }

                                        }
                                        rowIndex++;
                                    }
                                    // A PIN found in more than one row, without the announced row
                                    // among them, is ambiguous and treated as not found; with rows
                                    // 0 and 2 matching and foundDialInIndex -1, matchCount is 2
                                    // and the broader lookups below run.
                                    if (!pinNotFound)
                                    {
                                        pinNotFound = matchCount > 1;
                                    }
                                }
                                // First fallback searches by PIN together with dial-in ID and
                                // checks the row with the single-argument VerifyDbResult.
                                if (pinNotFound && GetConfRoomDataByPin(pin, out DataRow pinDataRow, EnumGetByPinOptions.PIN_AND_DIALINID))//Für Conferences die sich nicht im DIAL_IN verzeichnis befinden
                                {
                                    CALBEREL_Log.WriteLine(LogLevel.Debug, "Member found by EnumGetByPinOptions.PIN_AND_DIALINID");
                                    verified = VerifyDbResult(pinDataRow);
                                }
                                else if (pinNotFound && GetConfRoomDataByPin(pin, out pinDataRow, EnumGetByPinOptions.PIN))//AnyDevice Situation!
                                {
                                    // Reached through the PIN-only lookup; a member PIN leads to a
                                    // member-ID prompt, a moderator PIN does not.
                                    if ((string)pinDataRow["moderatorPin"] != pin)
                                    {
                                        bool dialInIdFound = false;
                                        CALBEREL_Log.WriteLine(LogLevel.Debug, "Conference found by EnumGetByPinOptions.PIN");
                                        // Up to three member-ID attempts: an empty entry stops
                                        // asking and keeps the PIN-only row, a match replaces
                                        // pinDataRow, and each non-empty miss, including the
                                        // third, plays the bad-member-ID prompt.
                                        for (int j = 0; j < 3; j++)
                                        {
                                            string dialInId = a_context.Session.PlayAndGetDigits(0, 12, 1, 8000, "#", $"{this.LanguagePath}/conference/8000/conf-memberid.wav", "", @"[\d{0,12}]", "dialinid", 4000);
                                            CALBEREL_Log.WriteLine(LogLevel.Debug, "MemberId [{0}]", dialInId);
                                            CALBEREL_Log.WriteLine(LogLevel.Debug, "MemberId Channel Var [{0}]", a_context.Session.GetVariable("dialinid"));
                                            if (string.IsNullOrEmpty(dialInId))
                                            {
                                                CALBEREL_Log.WriteLine(LogLevel.Debug, "Member found by EnumGetByPinOptions.PIN");
                                                break;
                                            }
                                            else if (GetConfRoomDataByPin(pin, out DataRow dialInDataRow, EnumGetByPinOptions.DIALINID, dialInId))
                                            {
                                                dialInIdFound = true;
                                                CALBEREL_Log.WriteLine(LogLevel.Debug, "Member found by EnumGetByPinOptions.DIALINID");
                                                pinDataRow = dialInDataRow;
                                                break;
                                            }
                                            else if (j == 2)
                                            {
                                                CALBEREL_Log.WriteLine(LogLevel.Debug, "Member found by EnumGetByPinOptions.PIN (DIALINID failed 3 times)");
                                            }
                                            StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-bad_memberid.wav");
                                        }
                                        // The second argument is true when no member ID matched,
                                        // as in the moderator case below; the member record is
                                        // then reset to an empty ID with the member role.
                                        verified = VerifyDbResult(pinDataRow, !dialInIdFound);
                                        if (!dialInIdFound)
                                        {
                                            Conf.members[0].id = "";
                                            Conf.members[0].type = Role.member;
                                        }
                                    }
                                    else
                                    {
                                        // Moderator PIN: no member ID is asked for, and the caller
                                        // joins as moderator with an empty ID.
                                        verified = VerifyDbResult(pinDataRow, true);
                                        Conf.members[0].id = "";
                                        Conf.members[0].type = Role.moderator;
                                    }
                                }
                                
                                
                                // null, when no lookup found a row, and false both fall through to
                                // the bad-PIN prompt.
                                if (verified == true)
                                {
                                    // The lock is tested only after a correct PIN, so a locked
                                    // conference ends the flow with its own goodbye instead of
                                    // another attempt.
                                    if (IsLocked(this.FsApi))
                                    {
                                        StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-is_locked_goodbye.wav");
                                        return;
                                    }
                                    else
                                    {
                                        // The UUID mapping event is fired before the join, as on
                                        // the other two paths.
                                        FireGuidUuidMapEvent(a_context.Session.GetVariable("uuid"));
                                        StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-welcome.wav");
                                        SetConferenceLanguage(a_context.Session);
                                        LanguagePath = a_context.Session.GetVariable("sound_prefix");
                                        bool? AreTherePreexistingMembers = IsConferenceStarted(this.FsApi);
                                        (string addConferenceCommand, bool isModerator, ConferenceMuteOnJoinFlags newMuteOnJoinState) addMemberData = FormatAddMemberData(null, null, true, AreTherePreexistingMembers);
                                        SetMuteOnJoinState(a_context.Session, addMemberData.newMuteOnJoinState);
                                        if (addMemberData.isModerator)
                                        {
                                            a_context.Session.Execute("conference", addMemberData.addConferenceCommand);
                                        }
                                        else
                                        {
                                            if (!Conf.flags.HasFlag(ConferenceFlags.WAIT_MOD) && !IsModeratorInside(this.FsApi, Conf.name))
                                                StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-the_moderator_is_not_yet_present_please_wait.wav");
                                            a_context.Session.Execute("conference", addMemberData.addConferenceCommand);
                                        }
                                        // Leaving the loop here skips both the bad-PIN and goodbye
                                        // prompts once the conference command has been executed.
                                        joined = true;
                                        break;
                                    }
                                }

                            }

                            //wrong pin at 1st, 2nd try
                            if (i < 2)
                            {
                                // The bad-PIN prompt follows only the first and second failures;
                                // after the third, only the goodbye below plays.
                                StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-bad_pin.wav");
                            }
                        }
                        //badpin 3rd try
                        if (!joined)
                        {
                            // Run issues no hangup after this prompt; it simply returns.
                            StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-bad_pin_goodbye.wav");
                        }
                    }
                    else
                    {
                        // Auto-authenticated caller; a locked conference gets the goodbye prompt
                        // and nothing else.
                        if (IsLocked(this.FsApi))
                        {
                            StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-is_locked_goodbye.wav");
                        }
                        else
                        {
                            FireGuidUuidMapEvent(a_context.Session.GetVariable("uuid"));
                            // The auto-authentication notice and welcome still use the argument's
                            // language, since sound_prefix is read only afterwards.
                            StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-you_are_authenticated_automatically_by_your_number.wav");
                            StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-welcome.wav");

                            SetConferenceLanguage(a_context.Session);
                            LanguagePath = a_context.Session.GetVariable("sound_prefix");

                            bool? AreTherePreexistingMembers = IsConferenceStarted(this.FsApi);
                            (string addConferenceCommand, bool isModerator, ConferenceMuteOnJoinFlags newMuteOnJoinState) addMemberData = FormatAddMemberData(null, null, true, AreTherePreexistingMembers);
                            SetMuteOnJoinState(a_context.Session, addMemberData.newMuteOnJoinState);
                            if (addMemberData.isModerator)
                            {
                                a_context.Session.Execute("conference", addMemberData.addConferenceCommand);
                            }
                            else
                            {
                                if (!Conf.flags.HasFlag(ConferenceFlags.WAIT_MOD) && !IsModeratorInside(this.FsApi, Conf.name))
                                    StreamSound(a_context, this.LanguagePath + "/conference/8000/conf-the_moderator_is_not_yet_present_please_wait.wav");
                                a_context.Session.Execute("conference", addMemberData.addConferenceCommand);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in this path is only logged; the call is neither hung up nor
                    // given a prompt here.
                    CALBEREL_Log.WriteLine(ex);
                }
            }
        }
    }
}
