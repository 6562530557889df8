/*
 * Picks one live channel out of a JSON channel listing whose name fits a given context and number,
 * and prepares number and context strings for related calls. ParseShowChannelsJson turns the text
 * into ChannelInfo rows, and SelectBestMatch filters those rows through IsLive and
 * MatchesContextAndNumber, then ranks what is left by StatePriority and creation time. The class
 * keeps no state, so its methods can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FsCALBEREL_Modules.Helper;

public static class CALBEREL_HaveChannelToSelector
{
    /// <summary>
    /// One listing row. The string fields stay null when a key is missing or its value is neither a
    /// string nor a number, and CreatedEpoch falls back to 0 when it can't be parsed.
    /// </summary>
    public sealed class ChannelInfo
    {
        public string Uuid { get; set; }
        public string Callstate { get; set; }
        public string Name { get; set; }
        public long CreatedEpoch { get; set; }
    }

    public static (string Destination, string Context) BuildDestination(
        string number, string context, bool softphoneEnabled, string softphoneHeader)
    {
        number = (number ?? string.Empty).Trim();
        context = (context ?? string.Empty).Trim();

        if (!softphoneEnabled)
            return (number, context);

        string host = (softphoneHeader ?? string.Empty).Trim().TrimStart('@');
        return (number + "@" + host, context + "_B2Bua");
    }

    /// <summary>
    /// Returns the longest run of consecutive digits. On a tie the earliest run wins, because only
    /// a strictly longer run replaces the best one. Example: "+49 (30) 12345" has the runs 49, 30
    /// and 12345, so "12345" is returned; input with no digits gives an empty string.
    /// </summary>
    public static string BuildApiLikeArgument(string number)
    {
        if (string.IsNullOrEmpty(number))
            return string.Empty;

        int bestStart = 0, bestLen = 0, curStart = 0, curLen = 0;
        for (int i = 0; i < number.Length; i++)
        {
            if (char.IsDigit(number[i]))
            {
                if (curLen == 0) curStart = i;
                curLen++;
                // The best run is updated while a run is still growing, so a run that ends on the
                // last character is counted without a check after the loop.
                if (curLen > bestLen) { bestStart = curStart; bestLen = curLen; }
            }
            else
            {
                curLen = 0;
            }
        }
        return bestLen > 0 ? number.Substring(bestStart, bestLen) : string.Empty;
    }

    /// <summary>
    /// The name must start with "sofia/&lt;context&gt;/", ignoring case. The rest of the name is
    /// then matched against a pattern built from the number, where each '+' becomes a wildcard and
    /// every other character must appear literally. Example: context "office" and number "+4930"
    /// give ^.*4930.*$, so "sofia/office/0049301@host" matches. An empty number gives ^.*$, which
    /// matches any tail.
    /// </summary>
    public static bool MatchesContextAndNumber(string name, string context, string number)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(context) || number == null)
            return false;

        string prefix = "sofia/" + context + "/";
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            return false;

        string tail = name.Substring(prefix.Length);

        var sb = new StringBuilder("^");
        foreach (char c in number)
        {
            if (c == '+')
                sb.Append(".*");
            else
                sb.Append(Regex.Escape(c.ToString()));
        }
        sb.Append(".*$");
        return Regex.IsMatch(tail, sb.ToString());
    }

    /// <summary>
    /// The input must be an object with a "rows" array. A blank string, text starting with "-ERR",
    /// invalid JSON or any other shape returns an empty array instead of throwing. Rows that aren't
    /// objects are skipped, so the result can be shorter than the array.
    /// </summary>
    public static IReadOnlyList<ChannelInfo> ParseShowChannelsJson(string json)
    {
        var empty = Array.Empty<ChannelInfo>();

        if (string.IsNullOrWhiteSpace(json))
            return empty;
        if (json.StartsWith("-ERR", StringComparison.Ordinal))
            return empty;

        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return empty;
            if (!root.TryGetProperty("rows", out var rowsElement))
                return empty;
            if (rowsElement.ValueKind != JsonValueKind.Array)
                return empty;

            var list = new List<ChannelInfo>(rowsElement.GetArrayLength());
            foreach (var row in rowsElement.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                    continue;

                list.Add(new ChannelInfo
                {
                    Uuid        = ReadString(row, "uuid"),
                    Callstate   = ReadString(row, "callstate"),
                    Name        = ReadString(row, "name"),
                    CreatedEpoch= ReadLong(row, "created_epoch"),
                });
            }
            return list;
        }
        catch (JsonException)
        {
            return empty;
        }
    }

    /// <summary>
    /// Keeps the lowest StatePriority and breaks ties with the larger CreatedEpoch; on a full tie
    /// the row seen first stays. Example: an ACTIVE row created at 100 beats a RINGING row created
    /// at 200, and of two ACTIVE rows created at 100 and 200 the one at 200 wins. Returns null when
    /// rows is null or no row passes the filters.
    /// </summary>
    public static ChannelInfo SelectBestMatch(
        IEnumerable<ChannelInfo> rows, string context, string number)
    {
        if (rows == null)
            return null;

        ChannelInfo best = null;
        int bestPriority = int.MaxValue;
        long bestCreated = long.MinValue;

        foreach (var ch in rows)
        {
            if (ch == null)
                continue;
            if (!IsLive(ch.Callstate))
                continue;
            if (!MatchesContextAndNumber(ch.Name, context, number))
                continue;

            int prio = StatePriority(ch.Callstate);
            if (prio < bestPriority ||
               (prio == bestPriority && ch.CreatedEpoch > bestCreated))
            {
                best = ch;
                bestPriority = prio;
                bestCreated = ch.CreatedEpoch;
            }
        }
        return best;
    }

    /// <summary>
    /// A null or empty state counts as not live. The check ignores case, so "hangup" is excluded
    /// just like "HANGUP".
    /// </summary>
    private static bool IsLive(string callstate)
    {
        if (string.IsNullOrEmpty(callstate))
            return false;
        string up = callstate.ToUpperInvariant();
        return up != "HANGUP" && up != "DOWN";
    }

    /// <summary>
    /// Lower is better. Any live state not listed here ranks last, at 5.
    /// </summary>
    private static int StatePriority(string callstate)
    {
        switch ((callstate ?? string.Empty).ToUpperInvariant())
        {
            case "ACTIVE":  return 0;
            case "HELD":    return 1;
            case "EARLY":   return 2;
            case "RINGING": return 3;
            case "DIALING": return 4;
            default:        return 5;
        }
    }

    /// <summary>
    /// Numbers come back as their raw JSON text so that ReadLong can parse them. Booleans, objects,
    /// arrays and null all give null.
    /// </summary>
    private static string ReadString(JsonElement row, string key)
    {
        if (!row.TryGetProperty(key, out var el))
            return null;
        switch (el.ValueKind)
        {
            case JsonValueKind.String: return el.GetString();
            case JsonValueKind.Number: return el.GetRawText();
            case JsonValueKind.Null:   return null;
            default:                   return null;
        }
    }

    /// <summary>
    /// A missing key, non-numeric text, a value outside the long range or a fractional number such
    /// as 1.5 all give 0.
    /// </summary>
    private static long ReadLong(JsonElement row, string key)
    {
        string s = ReadString(row, key);
        return long.TryParse(s, out long v) ? v : 0L;
    }
}
