/*
 * Dialplan application that advances through a list of fallback destinations, one step per call.
 * The session variable CallCenterFallbackFwdDest holds an argument list that is parsed into
 * key/value pairs: count, destN, gatewayN, timeoutN, and optional sound and queue.
 * CallCenterFallbackFwdDestCounter stores how many steps have already run. Each run uses entry N
 * equal to the counter, sets call_timeout, increments the counter, fires a call-center forward
 * event, clears pending ready times of agents in both queues, and then transfers the call. When
 * the counter reaches count, it plays the optional sound, clears both variables and hangs up.
 */
#region NameSpace declarations

#region Using directives

using System;
using FreeSWITCH;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using FsCALBEREL_Modules.Helper;
using static FsCALBEREL_Modules.DB.CALBEREL_SQLite_Executor;
using AppContext = FreeSWITCH.AppContext;

#endregion


#endregion

namespace FsCALBEREL_Modules {
    public class CALBEREL_CallCenterFallbackForwarding : IAppPlugin {
        private static Regex m_teamDeskTargetPattern = new Regex( "[a-fA-F-]@[a-fA-F-]", RegexOptions.Compiled );
        /// <summary>
        /// Field separators for callcenter_config list output: '|' between columns and newline
        /// between rows; both are treated as a field end.
        /// </summary>
        private static readonly char[] m_delimiters = new char[] { '|', '\n' };

        public void Run( AppContext a_context )
        {
            Dictionary<string, string> l_argList = null;


            String l_errMsg = null;

            #region Evalute arguments

            String l_fallbackFwdDest = a_context.Session.GetVariable( "CallCenterFallbackFwdDest" );

            CALBEREL_Log.WriteLine( LogLevel.INFO, "CALBEREL_CallCenterFallbackForwarding CallCenterFallbackFwdDest -> " + l_fallbackFwdDest );

            if (String.IsNullOrEmpty(l_fallbackFwdDest))
            {
                CALBEREL_Log.WriteLine(LogLevel.ERR, "Variable 'CallCenterFallbackFwdDest' not found!");
                return;
            }

            // A null result means the list could not be parsed; l_errMsg then carries the reason,
            // which is logged.
            l_argList = CALBEREL_Helper.ArgumentlistToDictionary(l_fallbackFwdDest, out l_errMsg);
            if (l_argList == null)
            {
                CALBEREL_Log.WriteLine(LogLevel.ERR, l_errMsg);
                return;
            }

            String l_count = null;
            if (!l_argList.TryGetValue("count", out l_count))
            {
                CALBEREL_Log.WriteLine(LogLevel.ERR, "'count' is not set!");
                return;
            }


            int l_count_int;
            // A non-numeric count stops here without touching the counter or the call.
            if (!int.TryParse(l_count, out l_count_int))
            {
                CALBEREL_Log.WriteLine(LogLevel.ERR, "'count' is not set!");
                return;
            }

            #endregion

            #region Get and increment 'CallCenterFallbackFwdDestCounter'

            String l_counter = a_context.Session.GetVariable("CallCenterFallbackFwdDestCounter");

            CALBEREL_Log.WriteLine(LogLevel.INFO, "CALBEREL_CallCenterFallbackForwarding CallCenterFallbackFwdDestCounter -> " + l_counter);

            // A missing or empty counter means the first step, index 0; a counter that does not
            // parse stops without a transfer.
            int l_counter_int = 0;
            if (!String.IsNullOrEmpty(l_counter))
            {
                if (!int.TryParse(l_counter, out l_counter_int))
                {
                    CALBEREL_Log.WriteLine(LogLevel.ERR, "Invalid 'counter'!");
                    return;
                }
            }

            #endregion

            // Example: with count=2, runs at counter 0 and 1 use dest0/gateway0 and
            // dest1/gateway1, and the third run sees counter 2 and ends the call.
            if (l_counter_int >= l_count_int)
            {
                String l_sound;
                if (l_argList.TryGetValue(string.Format("sound"), out l_sound))
                    a_context.Session.Execute("playback", l_sound);


                // Both variables are emptied, so any later run of this application on the session
                // stops at the missing CallCenterFallbackFwdDest check.
                a_context.Session.SetVariable("CallCenterFallbackFwdDest", "");
                a_context.Session.SetVariable("CallCenterFallbackFwdDestCounter", "");

                a_context.Session.Hangup("");


                return;
            }

            String l_dest;
            // A missing destN or gatewayN returns before the counter is incremented, so a later
            // run retries the same index.
            if (!l_argList.TryGetValue(string.Format("dest{0}", l_counter_int), out l_dest))
            {
                CALBEREL_Log.WriteLine(LogLevel.ERR, string.Format("'dest{0}' is not set!", l_counter_int));
                return;
            }


            String l_gw;
            if (!l_argList.TryGetValue(string.Format("gateway{0}", l_counter_int), out l_gw))
            {
                CALBEREL_Log.WriteLine(LogLevel.ERR, string.Format("'gateway{0}' is not set!", l_counter_int));
                return;
            }

            // call_timeout is 30 when timeoutN is missing or does not parse.
            int l_callTimeout = 30;
            String l_callTimeoutStr;
            if (!l_argList.TryGetValue(string.Format("timeout{0}", l_counter_int), out l_callTimeoutStr))
            {
                a_context.Session.SetVariable("call_timeout", "30");

                CALBEREL_Log.WriteLine(LogLevel.WARNING, string.Format("'timeout{0}' is not set! Use default 30s", l_counter_int));
            }
            else
            {
                if (int.TryParse(l_callTimeoutStr, out l_callTimeout))
                {
                    //Never timeout, overwrite call_timeout variable
                    if (l_callTimeout <= 0)
                        a_context.Session.SetVariable("call_timeout", "");

                    // Parsed values under 15 are raised to 15; for example timeout0=10 gives
                    // call_timeout 15 and timeout0=45 gives 45.
                    if (l_callTimeout < 15)
                    {
                        a_context.Session.SetVariable("call_timeout", "15");
                        CALBEREL_Log.WriteLine(LogLevel.WARNING, string.Format("'timeout{0}' is smaller then 15s! Set timeout to 15s", l_counter_int));
                    }
                    else
                    {
                        a_context.Session.SetVariable("call_timeout", l_callTimeout.ToString());
                    }
                }
                else
                    a_context.Session.SetVariable("call_timeout", "30");
            }


            // Incremented and stored before the transfer, so the next run on this session picks
            // the following entry.
            l_counter_int++;
            a_context.Session.SetVariable("CallCenterFallbackFwdDestCounter", l_counter_int.ToString());

            // The queue is optional: without it the event has no CC-Queue header.
            using ( CALBEREL_CallCenterEventForwardMemberTo l_callEvent = new CALBEREL_CallCenterEventForwardMemberTo( l_argList.GetValueOrDefault("queue"), a_context.Session.GetUuid(), l_dest ) )
            {
                // The event takes the optional queue, the session uuid and destN as the target,
                // and is fired and freed inside the using block.
                l_callEvent.FireAndFree();
            }

            String l_sourceQueue;
            if (l_argList.TryGetValue("queue", out l_sourceQueue))
            {
                // Runs only when a queue is given; destN is then also used as the destination
                // queue name.
                ClearAgentDelayForForwardedCall( l_sourceQueue, l_dest );
            }


            a_context.Session.SetVariable("sip_h_Referred",  "");
            a_context.Session.SetVariable("sip_refer_to", "");
            a_context.Session.SetVariable("destination_number", "");

            // destN is the extension, XML is the dialplan and gatewayN is passed as the context
            // argument of Transfer.
            a_context.Session.Transfer(l_dest, "XML", l_gw );
        }



        /// <summary>
        /// Sets ready_time to 0 for agents that are tiers of both the source and destination queue
        /// and whose ready_time is still in the future. It returns early if either name is empty or
        /// either queue has no tier agents. Any exception is only logged, so Run continues to the
        /// transfer.
        /// </summary>
        void ClearAgentDelayForForwardedCall( string a_sourceQueue, string a_destinationQueue )
        {
            if ( String.IsNullOrEmpty( a_sourceQueue ) || String.IsNullOrEmpty( a_destinationQueue ) )
                return;

            try
            {
                using ( FreeSWITCH.Native.Api rpcCommand = new FreeSWITCH.Native.Api( null ) )
                {
                    // One tier list result is parsed twice, once for each queue, so both sets come
                    // from the same snapshot.
                    string l_rawQueuesResult  = rpcCommand.Execute( "callcenter_config", "tier list" );

                    HashSet<string> l_allAgentIdsOfSourceQueue = GetAgentsOfQueue( l_rawQueuesResult, a_sourceQueue );
                    if ( l_allAgentIdsOfSourceQueue.Count == 0 )
                        return;

                    HashSet<string> l_allAgentIdsOfDestinationQueue = GetAgentsOfQueue( l_rawQueuesResult, a_destinationQueue );
                    if ( l_allAgentIdsOfDestinationQueue.Count == 0 )
                        return;

                    #region Clear agent delay state

                    // Taken once so every agent is compared against the same instant.
                    long l_nowUtcEpochSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                    string l_rawAgentsResult = rpcCommand.Execute( "callcenter_config", "agent list" );

                    List<string> l_blockedAgentIds = GetBlockedAgents( l_rawAgentsResult, l_nowUtcEpochSeconds );

                    foreach ( string l_singleAgentId in l_blockedAgentIds )
                    {
                        if ( ! l_allAgentIdsOfSourceQueue.Contains( l_singleAgentId ) )
                            continue;

                        if ( ! l_allAgentIdsOfDestinationQueue.Contains( l_singleAgentId ) )
                            continue;

                        rpcCommand.Execute( "callcenter_config", "agent set ready_time " + l_singleAgentId + " 0" );
                        CALBEREL_Log.WriteLine( LogLevel.INFO, $"Cleared ready_time of agent '{l_singleAgentId}' while forwarding from queue '{a_sourceQueue}' to '{a_destinationQueue}'." );
                    }

                    #endregion
                }
            }
            catch ( Exception l_ex )
            {
                CALBEREL_Log.WriteLine( LogLevel.ERR, l_ex.Message );
            }
        }

        /// <summary>
        /// Parses tier list text. It skips the header line, then reads the first field of each row
        /// as the queue name; on a match it reads the next field as the agent name. The set removes
        /// duplicate agents, and empty names are ignored.
        /// </summary>
        HashSet<string> GetAgentsOfQueue( string a_tierListResult, string a_queueName )
        {
            HashSet<string> result = new();

            #region Rows

            int l_currentIndex  = SkipLine( 0, a_tierListResult );
            // Every helper returns an index past the one it was given, or the string length, so
            // this loop always ends.
            while( l_currentIndex < a_tierListResult.Length )
            {
                // read Queue
                l_currentIndex = ReadEntry( l_currentIndex, a_tierListResult, out string l_agentQueue );

                if ( l_agentQueue == a_queueName )
                {
                    #region add member

                    // add Member
                    l_currentIndex = ReadEntry( l_currentIndex, a_tierListResult, out string l_agentMemberId );

                    if ( ! string.IsNullOrEmpty( l_agentMemberId ) )
                        result.Add( l_agentMemberId );

                    #endregion

                    #region skip to next line
                    //goto next line
                    l_currentIndex = SkipLine( l_currentIndex, a_tierListResult );

                    #endregion
                    continue;
                }

                #region move to next line

                l_currentIndex = SkipLine( l_currentIndex, a_tierListResult );

                #endregion
            }

            #endregion


            return result;
        }

        /// <summary>
        /// Parses agent list text. It skips the header, reads field 0 as the name, skips 18 fields,
        /// and reads field 19 as ready_time in epoch seconds before jumping to the next line. Only
        /// names with a numeric ready_time strictly after now are returned.
        /// </summary>
        List<string> GetBlockedAgents( string a_agentListResult, long a_nowEpochSeconds )
        {
            List<string> result = new();


            #region Rows

            int l_currentIndex = SkipLine( 0, a_agentListResult );
            while ( l_currentIndex < a_agentListResult.Length )
            {
                // read Name
                l_currentIndex = ReadEntry( l_currentIndex, a_agentListResult, out string l_agentName );

                // skip 18 details
                for ( int i = 0; i < 18; i++ )
                    l_currentIndex = Skip( l_currentIndex, a_agentListResult );

                // read readytime
                l_currentIndex = ReadEntry( l_currentIndex, a_agentListResult, out string l_readyTimeAsString );

                // skip all remaining details
                l_currentIndex = SkipLine( l_currentIndex, a_agentListResult );


                if ( string.IsNullOrEmpty( l_agentName ) )
                    continue;

                if ( ! long.TryParse( l_readyTimeAsString, out long l_readyTimeAsEpoch ) )
                    continue;

                // Example: with now=1000, a ready_time of 1005 is kept as blocked, while 1000 or 0
                // is skipped.
                if ( l_readyTimeAsEpoch <= a_nowEpochSeconds )
                    continue;

                result.Add( l_agentName );
            }

            #endregion


            return result;
        }

        /// <summary>
        /// Returns the index just past the next '|' or newline at or after a_index, or the string
        /// length when none follows.
        /// </summary>
        int Skip( int a_index, string a_input )
        {
            int l_indexOfDelimiter = a_input.IndexOfAny( m_delimiters, a_index );
            if ( l_indexOfDelimiter < 0 )
                return a_input.Length;

            return l_indexOfDelimiter + 1;
        }

        /// <summary>
        /// Returns the index of the first character after the next newline, or the string length
        /// when no newline follows.
        /// </summary>
        int SkipLine( int a_index, string a_input )
        {
            int l_indexOfLineFeed = a_input.IndexOf( '\n', a_index );
            if ( l_indexOfLineFeed < 0 )
                return a_input.Length;

            return l_indexOfLineFeed + 1;
        }

        /// <summary>
        /// Outputs the text from a_index up to the next delimiter and returns the index after it;
        /// with no delimiter left, it outputs an empty string and returns the length.
        /// </summary>
        int ReadEntry( int a_index, string a_input, out string a_output )
        {
            int l_indexOfDelimiter = a_input.IndexOfAny( m_delimiters, a_index );
            if ( l_indexOfDelimiter < 0 )
            {
                a_output = "";
                return a_input.Length;
            }

            a_output = a_input.Substring( a_index, l_indexOfDelimiter - a_index );
            return l_indexOfDelimiter + 1;
        }
    }
}
