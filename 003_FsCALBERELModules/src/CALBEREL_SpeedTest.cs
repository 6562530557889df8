/*
 * Floods the module's database and directory commands with generated entries to measure how fast
 * they are handled. Execute parses the space-separated arguments into option bits and an entry
 * count. It then runs the enabled phases in a fixed order: database reset, then user directory
 * writes, then FMC gateway writes followed by forwarding writes. Each phase builds one object
 * graph, changes a few fields per iteration, serializes it with FsXmlLibHelper.ObjectToXmlString
 * and sends the XML through the FreeSWITCH Api. Options and count live in instance fields, and any
 * exception ends the run with a log entry.
 */
using System;
using FreeSWITCH;
using FreeSWITCH.Native;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib;
using CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.OneNumberHelper;
using System.Collections.Generic;
using static FsCALBEREL_Modules.Helper.CALBEREL_Helper;
using static FsCALBEREL_Modules.Helper.CALBEREL_Log;
using Action = CALBEREL.Atlas.Telephony.FreeSwitchXmlLib.Action;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_SpeedTest : IApiPlugin
    {
        #region const
        /// <summary>
        /// Help text printed when Execute gets no arguments or exactly "-h" or "--help"; the
        /// command name is prefixed with the module name returned by GetXccCALBERELModule.
        /// </summary>
        static readonly string m_help = String.Concat("\nHelp:\n", GetXccCALBERELModule(), " CALBEREL_DB_SpeedTest (option) [number of entries (default 1000)]\n\nOptions:\n-c,  --conference\tOne conference room and some conference member\n-f,  --fmc\t\tOne FMC gateway and some Fmc user\n-rd, --reset_db\tSet the CALBEREL database to default\n-ru, --reset_user\tRemove the XCC user directory files\n-u,  --user\t\tWrite the user directory XMLs\n");
        #endregion

        /// <summary>
        /// Number of iterations for the user, gateway and forwarding loops; any positive numeric
        /// argument replaces it, and the last such argument wins.
        /// </summary>
        private uint m_entries = 1000;
        /// <summary>
        /// Api handle shared by every command Execute sends, whether run directly or through bgapi.
        /// </summary>
        private Api m_fsApi = new Api(null);

        /// <summary>
        /// Each option is its own bit, so several switches combine by bitwise OR; UNKNOWN (0) means
        /// no phase is selected.
        /// </summary>
        [Flags]
        private enum enumOptionFlags
        {
            UNKNOWN = 0,
            FMC = 1,
            CONFERENCE = 2,
            RESET_DB = 4,
            RESET_USER = 8,
            USER = 16
        }

        /// <summary>
        /// Starts as UNKNOWN; Execute only ORs bits in and never clears them, so on a reused
        /// instance options from earlier calls stay set.
        /// </summary>
        private enumOptionFlags m_options;

        public void Execute(ApiContext a_context)
        {
            // Help is shown only when the whole argument string matches exactly; "-h" mixed with
            // other tokens falls to the default case and is ignored.
            if (String.IsNullOrEmpty(a_context.Arguments)
                    || a_context.Arguments == @"--help"
                    || a_context.Arguments == @"-h")
                a_context.Stream.Write(m_help);
            else
            {
                try
                {
                    // Empty entries are removed, so "-u  500" with two spaces still yields just
                    // "-u" and "500".
                    foreach (string l_arg in a_context.Arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (!String.IsNullOrEmpty(l_arg))
                        {
                            switch (l_arg)
                            {
                                case @"-rd":
                                case @"--reset_db":
                                    m_options |= enumOptionFlags.RESET_DB;
                                    break;
                                case @"-ru":
                                case @"--reset_user":
                                    m_options |= enumOptionFlags.RESET_USER;
                                    break;
                                case @"-u":
                                case @"--user":
                                    m_options |= enumOptionFlags.USER;
                                    break;
                                case @"-f":
                                case @"--fmc":
                                    m_options |= enumOptionFlags.FMC;
                                    break;
                                case @"--conference":
                                case @"-c":
                                    m_options |= enumOptionFlags.CONFERENCE;
                                    break;
                                // Unrecognized tokens are ignored unless they parse as a uint
                                // above zero; "-u 0" or "-u abc" keeps the previous count.
                                default:
                                    UInt32 l_number;
                                    if (UInt32.TryParse(l_arg, out l_number)
                                            && l_number > 0)
                                        m_entries = l_number;
                                    break;
                            }
                        }
                    }
                    WriteLine(FileInfo(@"Execute"), LogLevel.Notice, @"Start Speed Test");

                    // Phases run in the order of these blocks, not the argument order: "-u -rd"
                    // still resets the database before writing users.
                    if ((m_options & enumOptionFlags.RESET_DB) != 0)
                    {
                        // A createCommon command with no items is the whole reset request.
                        dbApiCmd l_del = new dbApiCmd();
                        l_del.action = Action.createCommon;
                        l_del.Items = null;
                        string l_xmlDel;
                        string l_debugDel = null;
                        l_xmlDel = FsXmlLibHelper.ObjectToXmlString(l_del, ref l_debugDel);
                        if (!String.IsNullOrEmpty(l_debugDel))
                            WriteLine(FileInfo(@"Execute"), LogLevel.Error, l_debugDel);
                        WriteLine(FileInfo(@"Execute"), LogLevel.Notice, @"Start ""Create Common""");
                        // Run with Execute rather than bgapi, so the reset runs in this thread
                        // before the later phases queue their background jobs.
                        m_fsApi.Execute(GetXccCALBERELModule(), String.Format(@"CALBEREL_DB {0}", l_xmlDel));
                        WriteLine(FileInfo(@"Execute"), LogLevel.Notice, @"End ""Create Common""");
                    }

                    if ((m_options & enumOptionFlags.USER) != 0)
                    {
                        // One user object is reused; each iteration overwrites id, URI name and
                        // line name before serializing, so every XML carries the current index.
                        user l_user = new user();

                        l_user.calberel_private = new userCalberel_private();
                        l_user.calberel_private.pbx = new userCalberel_privatePbx();
                        l_user.calberel_private.pbx.name = @"SpeedTestHell";
                        l_user.calberel_private.uri = new userCalberel_privateUri();
                        l_user.calberel_private.line = new userCalberel_privateLine();
                        userParam l_userPassword = new userParam();
                        l_userPassword.name = @"password";
                        l_userPassword.value = @"123";
                        l_user.@params = new userParam[] { l_userPassword };
                        l_user.variables = new userVariable[0];

                        // The int index is cast to UInt32 to compare with the unsigned count; with
                        // 1000 entries it runs 0 to 999.
                        for (int l_i = 0;
                                (UInt32)l_i < m_entries;
                                ++l_i)
                        {
                            // For index 7 the id becomes "7" and the URI name and line name end in
                            // "7".
                            l_user.calberel_private.uri.name = l_i.ToString() + @"@calberel.example";
                            l_user.id = l_i.ToString();
                            l_user.calberel_private.line.name = @"+49(89)555010-" + l_i.ToString();

                            string l_xml;
                            string l_debug = null;
                            l_xml = FsXmlLibHelper.ObjectToXmlString(l_user, ref l_debug);
                            if (!String.IsNullOrEmpty(l_debug))
                                WriteLine(FileInfo(@"Execute"), LogLevel.Error, l_debug);
                            // Format places the module name ({1}) before the command and the XML
                            // ({0}) after the "set][directoryUser][" prefix; bgapi queues the job,
                            // so the loop does not wait for each write.
                            m_fsApi.Execute(@"bgapi", String.Format(@"{1} CALBEREL_SetConfigXml set][directoryUser][{0}", l_xml, GetXccCALBERELModule()));
                        }
                    }

                    if ((m_options & enumOptionFlags.FMC) != 0)
                    {
                        // A single gateway with a single FmcUser; l_gwInit wraps it and is
                        // serialized again in each iteration after the user's fields change.
                        FmcGw l_fmcGw = new FmcGw();
                        l_fmcGw.name = @"SpeedTestHell";
                        l_fmcGw.diversionPattern = @"myPattern";
                        l_fmcGw.globalExtension = @"666";

                        FmcGwFmcUser l_fmcUser = new FmcGwFmcUser();
                        l_fmcUser.followMe = FollowMe.enabled;
                        l_fmcUser.tag = @"server";
                        {
                            FmcGwFmcUserParam l_softphoneEnabledParam = new FmcGwFmcUserParam();
                            l_softphoneEnabledParam.name = @"SoftphoneEnabled";
                            // Boolean.ToString gives "True", lowered here to "true".
                            l_softphoneEnabledParam.value = true.ToString().ToLower();
                            FmcGwFmcUserParam l_diversionFormatParam = new FmcGwFmcUserParam();
                            l_diversionFormatParam.name = @"DiversionHeaderFwdFormat";
                            l_diversionFormatParam.value = "o";
                            l_fmcUser.param = new List<FmcGwFmcUserParam>() { l_softphoneEnabledParam, l_diversionFormatParam }.ToArray();
                        }
                        l_fmcGw.FmcUser = l_fmcUser;

                        dbApiCmd l_gwInit = new dbApiCmd();
                        l_gwInit.action = Action.set;
                        l_gwInit.Items = new FmcGw[] { l_fmcGw };

                        // Six forwardings are built once; indices 0 and 2 are both immediate, only
                        // index 4 (time) gets a time value of 10, and all are internOn.
                        List<FmcForwarding> l_forwardings = new List<FmcForwarding>();
                        for (int l_j = 0; l_j < 6; ++l_j)
                        {
                            FmcForwarding l_fmcFwd = new FmcForwarding();

                            l_fmcFwd.gwName = l_fmcGw.name;
                            l_fmcFwd.numberExt = @"666";
                            l_fmcFwd.numberInt = @"667";
                            switch (l_j)
                            {
                                case 0: l_fmcFwd.type = ForwardingType.immediate; break;
                                case 1: l_fmcFwd.type = ForwardingType.busy; break;
                                case 2: l_fmcFwd.type = ForwardingType.immediate; break;
                                case 3: l_fmcFwd.type = ForwardingType.unavailable; break;
                                case 4: l_fmcFwd.type = ForwardingType.time; l_fmcFwd.time = 10; break;
                                case 5: l_fmcFwd.type = ForwardingType.busy_2; break;
                            }
                            l_fmcFwd.state = ForwardState.internOn;

                            l_forwardings.Add(l_fmcFwd);
                        }

                        WriteLine(FileInfo(@"Execute"), LogLevel.Notice, @"Start Speed Test");
                        for (int l_i = 0;
                                (UInt32)l_i < m_entries;
                                ++l_i)
                        {
                            l_fmcUser.lineNumber = @"+49(89)555010-" + l_i.ToString();
                            // Chained assignment gives both fields the same value; at index 42
                            // extension and redirectingId are "42" and both numbers end in "42".
                            l_fmcUser.extension = l_fmcUser.redirectingId = l_i.ToString();
                            l_fmcUser.fmcNumber = l_fmcUser.fromNumber = @"+4989555010" + l_i.ToString();

                            string l_xml;
                            string l_debug = null;
                            l_xml = FsXmlLibHelper.ObjectToXmlString(l_gwInit, ref l_debug);
                            if (!String.IsNullOrEmpty(l_debug))
                                WriteLine(FileInfo(@"Execute"), LogLevel.Error, l_debug);
                            WriteLine(FileInfo(@"Execute"), LogLevel.Info, @"Write {0}", l_i);
                            m_fsApi.Execute(@"bgapi", String.Format(@"{1} CALBEREL_DB {0}", l_xml, GetXccCALBERELModule()));
                        }

                        // Runs only after all gateway writes are queued; the same six forwarding
                        // objects are reused, only their lineName changing per index, and
                        // GetCommandObjectSetForwarding wraps them in one command.
                        for (int l_i = 0;
                                (UInt32)l_i < m_entries;
                                ++l_i)
                        {
                            foreach (FmcForwarding l_fwd in l_forwardings)
                                l_fwd.lineName = @"+49(89)555010-" + l_i.ToString();

                            dbApiCmd l_fwdInit = FsXmlLibForwarding.GetCommandObjectSetForwarding(l_forwardings.ToArray());
                            string l_xml;
                            string l_debug = null;
                            l_xml = FsXmlLibHelper.ObjectToXmlString(l_fwdInit, ref l_debug);
                            if (!String.IsNullOrEmpty(l_debug))
                                WriteLine(FileInfo(@"Execute"), LogLevel.Error, l_debug);
                            m_fsApi.Execute(@"bgapi", String.Format(@"{1} CALBEREL_DB {0}", l_xml, GetXccCALBERELModule()));
                        }
                    }

                    WriteLine(FileInfo(@"Execute"), LogLevel.Notice, @"End Speed Test");
                }
                catch (Exception exc)
                {
                    // An exception stops all remaining phases; it is logged, and nothing is
                    // written to the API stream.
                    WriteLine(FileInfo(@"Execute"), exc);
                }
            }
        }

        /// <summary>
        /// Background invocation is accepted but does nothing.
        /// </summary>
        public void ExecuteBackground(ApiBackgroundContext context)
        {
        }
    }
}
