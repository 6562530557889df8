/*
 * Builds a comma-separated list of forwarding hops for FreeSWITCH API callers. Execute parses
 * "key:|value" pairs joined by "]|[", requires addr and reason, and writes AddHop's result to the
 * API output stream. AddHop puts the new hop, with counter=1, in front of any existing list.
 */
using System;
using System.Linq;
using FreeSWITCH;

using FsCALBEREL_Modules.Helper;
using System.Collections.Generic;




namespace FsCALBEREL_Modules
{
    public class CALBEREL_DiversionAddHop : FreeSWITCH.IApiPlugin
    {
        public void Execute(ApiContext a_context)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Debug, "Arguments:{0}!", a_context.Arguments);

            // Example: "addr:|100]|[reason:|busy" gives "addr:|100" and "reason:|busy"; null
            // arguments give one empty piece, which the Where below drops.
            string [] pairs = (a_context.Arguments ?? string.Empty).Split(new[]{"]|["}, StringSplitOptions.None);
            // The split is limited to 2 parts, so a value may itself contain ":|". Keys are
            // trimmed but values are not, and a repeated key makes ToDictionary throw.
            Dictionary<string, string> namedArgs = pairs.Select(p => p.Split(new[]{":|"}, 2, StringSplitOptions.None))
                .Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim(), kv => kv[1]);

            if (!namedArgs.TryGetValue("addr", out string addr) || string.IsNullOrWhiteSpace(addr)
                || !namedArgs.TryGetValue("reason", out string reason) || string.IsNullOrWhiteSpace(reason)
            )
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Mandatory arguments addr/reason missing. Arguments:{0}!", a_context.Arguments);
                return;
            }
            // stack and name are optional and stay null when absent, which AddHop treats as no
            // earlier hops and no display name.
            namedArgs.TryGetValue("stack", out string stack);
            namedArgs.TryGetValue("name", out string name);
            
            a_context.Stream.Write(DiversionStackHelper.AddHop(stack, addr, reason, name));
        }


        public void ExecuteBackground(ApiBackgroundContext context)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.Error, "Not implemented");
        }
    }


    public static class DiversionStackHelper
    {
        public static string AddHop(string a_existingStack, string a_addr, string a_reason, string a_displayName = null)
        {
            string display = string.IsNullOrWhiteSpace(a_displayName) ? "" : $"\"{a_displayName}\" ";
            string newHop = $"{display}<sip:{a_addr}>;reason={a_reason};counter=1";
            if (!string.IsNullOrWhiteSpace(a_existingStack))
            {
                // Example: stack "<sip:a>;reason=busy;counter=1", addr "b", reason "no-answer"
                // gives "<sip:b>;reason=no-answer;counter=1, <sip:a>;reason=busy;counter=1".
                return newHop + ", " + a_existingStack.Trim();
            }

            return newHop;
        }
    }
}
