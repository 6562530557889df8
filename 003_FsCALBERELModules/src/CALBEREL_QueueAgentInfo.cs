/*
 * Logs, for one call-center queue named in the API arguments, each agent's tier data together with
 * that agent's call statistics. Execute captures the text output of "callcenter_config tier list"
 * and "agent list", and ProcessQueueAgentInfo first builds an agent-to-tier map from the tier rows
 * of that queue, then scans the agent rows and keeps only agents present in the map. Parsing uses
 * a cursor: ReadEntry, Skip and SkipLine each take a character index and return the index just
 * past the next delimiter, so calls must follow the field order. The first line of each listing is
 * skipped.
 */
using System;
using System.Collections.Generic;
using FreeSWITCH;
using FreeSWITCH.Native;
using FsCALBEREL_Modules.Helper;

namespace FsCALBEREL_Modules;

public class CALBEREL_QueueAgentInfo : IApiPlugin
{
    /// <summary>
    /// Newline counts as a field separator, so reading the last field of a row also consumes its
    /// line break and leaves the cursor at the next row.
    /// </summary>
    private readonly char[] delimiters = { '|', '\n' };

    private class TierData
    {
        public string Agent = null!;
        public string State = null!;
        public string Level = null!;
        public string Position = null!;

        public override string ToString()
        {
            return $"Agent:{Agent}; State:{State}; Level:{Level}; Position:{Position};";
        }
    }

    private class QueueAgentData
    {
        public TierData Tier = null!;
        public DateTime LastBridgeEnd;
        public DateTime LastOfferedCall;
        public string NoAnswerCount = null!;
        public string CallsAnswerd = null!;
        public TimeSpan TalkTime;

        public override string ToString()
        {
            return $"{Tier}\n\tLastBridgeEnd:{LastBridgeEnd.ToString("HH:mm:ss")}; LastOfferedCall:{LastOfferedCall.ToString("HH:mm:ss")}; NoAnswerCount:{NoAnswerCount}; CallsAnswerd:{CallsAnswerd}; TalkTime:{TalkTime.TotalSeconds} seconds;";
        }
    }

    // list with an entry for each call agent in the queue.
    private List<QueueAgentData> ProcessQueueAgentInfo(string queueName, string tierListResult, string agentListResult)
    {
        // An empty tier map returns early, so the agent listing is never scanned.
        var tierData = GetTierData(tierListResult, queueName);
        if (tierData.Count == 0)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "No tier entry found.");
            return new List<QueueAgentData>();
        }

        var queueAgents = GetAgentsData(tierData, agentListResult);
        if (queueAgents.Count == 0)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "No agent entry found.");
        }

        return queueAgents;
    }

    /// <summary>
    /// The first field of each agent row is the agent id, matched against the keys of tierData.
    /// </summary>
    private List<QueueAgentData> GetAgentsData(Dictionary<string, TierData> tierData, string agentListResult)
    {
        var queueAgents = new List<QueueAgentData>();

        int newIndex = SkipLine(0, agentListResult);
        while (newIndex < agentListResult.Length)
        {
            newIndex = ReadEntry(newIndex, agentListResult, out var agent);
            if (tierData.ContainsKey(agent))
            {
                // This fixed count ties the parser to the column layout of the agent listing; any
                // change there shifts every later read.
                for (int i = 0; i < 12; i++)
                {
                    newIndex = Skip(newIndex, agentListResult);
                }

                newIndex = ReadEntry(newIndex, agentListResult, out var lastBridgeEnd);
                newIndex = ReadEntry(newIndex, agentListResult, out var lastOfferedCall);
                newIndex = Skip(newIndex, agentListResult);
                newIndex = ReadEntry(newIndex, agentListResult, out var noAnswerCount);
                newIndex = ReadEntry(newIndex, agentListResult, out var callsAnswered);
                newIndex = ReadEntry(newIndex, agentListResult, out var talkTime);
                // Drops the rest of the row, so fields after talk time are ignored.
                newIndex = SkipLine(newIndex, agentListResult);

                // Rows whose timestamps or talk time are not whole numbers are dropped without
                // logging; e.g. a talk time of "75" becomes a 75-second TimeSpan.
                if (long.TryParse(lastBridgeEnd, out var lastBridgeEndSeconds)
                    && long.TryParse(lastOfferedCall, out var lastOfferedCallSeconds)
                    && long.TryParse(talkTime, out var talkTimeSeconds))
                {
                    queueAgents.Add(new QueueAgentData
                    {
                        Tier = tierData[agent],
                        CallsAnswerd = callsAnswered,
                        LastBridgeEnd = DateTimeOffset.FromUnixTimeSeconds(lastBridgeEndSeconds).DateTime,
                        LastOfferedCall = DateTimeOffset.FromUnixTimeSeconds(lastOfferedCallSeconds).DateTime,
                        NoAnswerCount = noAnswerCount,
                        TalkTime = TimeSpan.FromSeconds(talkTimeSeconds)
                    });
                }
            }
            else
            {
                // Rows for agents outside the queue are skipped whole after their id has been
                // read.
                newIndex = SkipLine(newIndex, agentListResult);
            }
        }

        return queueAgents;
    }

    // returns a mapping from agent id to tier data from tierListResult
    private Dictionary<string, TierData> GetTierData(string tierListResult, string queueName)
    {
        var tierData = new Dictionary<string, TierData>();

        int newIndex = SkipLine(0, tierListResult);
        while (newIndex < tierListResult.Length)
        {
            newIndex = ReadEntry(newIndex, tierListResult, out var name);
            // The queue name must match the first field exactly and case-sensitively; the next
            // four fields are then read as agent, state, level and position.
            if (name == queueName)
            {
                newIndex = ReadEntry(newIndex, tierListResult, out var agent);
                newIndex = ReadEntry(newIndex, tierListResult, out var state);
                newIndex = ReadEntry(newIndex, tierListResult, out var level);
                newIndex = ReadEntry(newIndex, tierListResult, out var position);

                try
                {
                    // Dictionary.Add throws ArgumentException on a duplicate agent id, so the
                    // first row for an agent is kept and later ones are only logged.
                    tierData.Add(agent, new TierData
                    {
                        Agent = agent,
                        State = state,
                        Level = level,
                        Position = position
                    });
                }
                catch (ArgumentException)
                {
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, $"An agent with agent id '{agent}' already exists in the queue.");
                }
            }
            else
            {
                newIndex = SkipLine(newIndex, tierListResult);
            }
        }

        return tierData;
    }

    /// <summary>
    /// Returning input.Length when no delimiter remains is what ends the callers' while loops.
    /// </summary>
    private int Skip(int index, string input)
    {
        var offset = input.IndexOfAny(delimiters, index);
        if (offset < 0)
        {
            return input.Length;
        }

        return offset + 1;
    }

    private int SkipLine(int index, string input)
    {
        var offset = input.IndexOf('\n', index);
        if (offset < 0)
        {
            return input.Length;
        }

        return offset + 1;
    }

    /// <summary>
    /// Example: in "a|bc\n" from index 2 the output is "bc" and the return value is 5; trailing
    /// text with no delimiter after it yields an empty output.
    /// </summary>
    private int ReadEntry(int index, string input, out string output)
    {
        var offset = input.IndexOfAny(delimiters, index);
        if (offset < 0)
        {
            output = "";
            return input.Length;
        }

        output = input.Substring(index, offset - index);

        return offset + 1;
    }

    public void Execute(ApiContext context)
    {
        // Null, empty or whitespace arguments log a message and return before any command runs.
        if (string.IsNullOrWhiteSpace(context.Arguments))
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, "Queue name missing!");
            return;
        }

        try
        {
            using (var api = new Api(null))
            {
                // The whole argument string is used as given, so surrounding spaces make the exact
                // match in GetTierData fail.
                var queueName = context.Arguments;

                var tierListResult = api.Execute("callcenter_config", "tier list");
                var agentListResult = api.Execute("callcenter_config", "agent list");

                var queueAgents = ProcessQueueAgentInfo(queueName, tierListResult, agentListResult);

                foreach (var queueAgent in queueAgents)
                {
                    // Each agent prints as the tier fields followed by a tab-indented line of
                    // statistics.
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Info, queueAgent.ToString());
                }
            }
        }
        catch (Exception e)
        {
            // Any exception from the commands or the parsing is logged by message only, and
            // nothing is written back through context.
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, e.Message);
        }
    }

    public void ExecuteBackground(ApiBackgroundContext context)
    {
    }
}
