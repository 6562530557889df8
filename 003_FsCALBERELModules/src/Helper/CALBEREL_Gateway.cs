/*
 * Stops and restarts Sofia SIP profiles by sending sofia console commands through the FreeSWITCH
 * API and polling until the profile's status changes. A per-profile entry in a shared,
 * case-insensitive dictionary acts as a lock. Only one start or stop runs for a profile at a time,
 * and a competing call is refused rather than queued. A start first runs the full stop path: kill
 * gateways, stop with a retry for the uptime rule, and wait until the profile is gone. It then
 * waits until the OS lists no listener on the configured SIP port, issues start and polls for the
 * profile, making up to two attempts. Every wait blocks the calling thread with Thread.Sleep.
 */
using FreeSWITCH;
using FreeSWITCH.Native;
using Native = FreeSWITCH.Native;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FsCALBEREL_Modules.Helper
{
    internal static class CALBEREL_Gateway
    {
        /// <summary>
        /// Prefix of the status command's reply when the profile is not loaded; IsProfileInvalid
        /// matches it with StartsWith.
        /// </summary>
        private const string InvalidProfile = "Invalid Profile";

        /// <summary>
        /// Maps a profile name to the label of the operation running on it. TryAdd is the lock: it
        /// fails while another start or stop holds the name, and the holder removes the name in a
        /// finally block. Names are compared ignoring case, so "Internal" and "internal" block each
        /// other.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _activeOperations
            = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Names passed to StartOrRestartProfile so far. Entries are only ever added, so every
        /// start after a profile's first one treats it as having had a previous instance. The byte
        /// value is unused.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _profilesStartedThisSession
            = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Takes the per-profile lock, runs the stop path and releases the lock even if the stop
        /// throws. The result of StopProfileCore is discarded, so callers get no signal of whether
        /// the profile stopped.
        /// </summary>
        internal static void StopProfile(Native.Api fsApi, string profileName)
        {
            if (!_activeOperations.TryAdd(profileName, "stopping"))
            {
                _activeOperations.TryGetValue(profileName, out var current);
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR,
                    $"Profile '{profileName}': cannot stop, another operation is in progress ({current ?? "unknown"})");
                return;
            }
            try
            {
                StopProfileCore(fsApi, profileName);
            }
            finally
            {
                _activeOperations.TryRemove(profileName, out _);
            }
        }

        /// <summary>
        /// Returns true when the profile is not loaded, either at once or within the 5 s poll (50 ×
        /// 100 ms) after killgw and stop. False means it was still loaded when the poll ran out.
        /// </summary>
        private static bool StopProfileCore(Native.Api fsApi, string profileName)
        {
            if (IsProfileInvalid(fsApi, profileName))
            { return true; }

            //kill-gateways first: without it stop can hang non-deterministically while rest-api
            //still references profile gateways, leaving the port bound for the next start attempt
            string l_killResult = fsApi.ExecuteString("sofia profile " + profileName + " killgw _all_");

            // On non-forced stops, FreeSWITCH enforces a 10s minimum profile uptime.
            string l_stopResult = StopProfileWithUptimeRetry(fsApi, profileName, "stop reloadxml");
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG, $"Stop profile {profileName}: kill=[{l_killResult}] stop=[{l_stopResult}]");

            return WaitForProfileInvalid(fsApi, profileName);
        }

        /// <summary>
        /// Returns null on success and a message on failure, including when another operation holds
        /// the profile. It also works when the profile was never running, because StopProfileCore
        /// then returns true at once.
        /// </summary>
        internal static string StartOrRestartProfile(Native.Api fsApi,
            Dictionary<string, KeyValuePair<string, XElement>> configurations, string profileName)
        {
            if (!_activeOperations.TryAdd(profileName, "starting"))
            {
                _activeOperations.TryGetValue(profileName, out var current);
                var reason = $"Profile '{profileName}': cannot start, another operation is in progress ({current ?? "unknown"})";
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, reason);
                return reason;
            }
            try
            {
                // The bool result is ignored. Without a usable port in the config, l_sipPort stays
                // 0, which makes WaitForPreviousInstanceGone skip the port probe.
                TryGetConfiguredSipEndpoint(configurations, profileName, out string l_sipIp, out int l_sipPort);

                // True when this profile has already been started during this session.
                bool l_hadPreviousInstance = !_profilesStartedThisSession.TryAdd(profileName, 0);

                // Orphan agents can reclaim the port after both checks pass; a second attempt recovers.
                const int l_maxAttempts = 2;
                // Each attempt repeats the whole stop, port-wait and start sequence, and a failed
                // step moves on to the next attempt. After the second failure the loop ends and
                // the failure message below is built.
                for (int l_attempt = 1; l_attempt <= l_maxAttempts; l_attempt++)
                {
                    if (!StopProfileCore(fsApi, profileName))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING,
                            $"Profile {profileName}: stop did not take effect (attempt {l_attempt}/{l_maxAttempts}); retrying");
                        continue;
                    }

                    if (!WaitForPreviousInstanceGone(profileName, l_sipIp, l_sipPort, l_hadPreviousInstance))
                    {
                        CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING,
                            $"Profile {profileName}: SIP port {l_sipPort} still in use; skipping start (attempt {l_attempt}/{l_maxAttempts})");
                        continue;
                    }

                    // The start reply is only logged; success is judged by polling the status
                    // afterwards.
                    string l_startResult = fsApi.ExecuteString("sofia profile " + profileName + " start");
                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.DEBUG,
                        $"Start profile {profileName} (attempt {l_attempt}/{l_maxAttempts}): {l_startResult}");

                    // Polls up to 7 s (70 × 100 ms) for the profile to appear.
                    if (WaitForProfileAvailable(fsApi, profileName)) { return null; }

                    CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING,
                        $"Profile {profileName} not available after start (attempt {l_attempt}/{l_maxAttempts})");
                }

                // With sip-ip A and port 5060, the message ends with " on A:5060 after 2
                // attempts". The suffix is dropped only when no sip-ip was found, even if the port
                // is 0.
                var l_endpointSuffix = l_sipIp != null ? $" on {l_sipIp}:{l_sipPort}" : "";
                var l_fail = $"Profile '{profileName}' failed to start{l_endpointSuffix} after {l_maxAttempts} attempts";
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.ERR, l_fail);
                return l_fail;
            }
            finally
            {
                _activeOperations.TryRemove(profileName, out _);
            }
        }

        /// <summary>
        /// A profile counts as loaded whenever the status reply does not begin with "Invalid
        /// Profile", whatever else it says.
        /// </summary>
        internal static bool IsProfileInvalid(Native.Api fsApi, string profileName)
        {
            var l_result = fsApi.ExecuteString("sofia status profile " + profileName);
            return l_result.StartsWith(InvalidProfile);
        }

        /// <summary>
        /// Polls until the profile is loaded; with the defaults that is at most 70 checks 100 ms
        /// apart. It logs once, on the first miss, as "Waiting up to 7s ...". Returns false if the
        /// profile never appears.
        /// </summary>
        internal static bool WaitForProfileAvailable(Native.Api fsApi, string profileName, int maxPolls = 70, int pollIntervalMs = 100)
        {
            for (int i = 0; i < maxPolls; i++)
            {
                if (!IsProfileInvalid(fsApi, profileName)) { return true; }
                if (i == 0) { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, $"Waiting up to {(maxPolls * pollIntervalMs / 1000.0):0.#}s for profile {profileName} to become available..."); }
                System.Threading.Thread.Sleep(pollIntervalMs);
            }
            return false;
        }

        /// <summary>
        /// Mirror of WaitForProfileAvailable that polls until the profile is gone; the defaults
        /// give 50 × 100 ms = 5 s.
        /// </summary>
        internal static bool WaitForProfileInvalid(Native.Api fsApi, string profileName, int maxPolls = 50, int pollIntervalMs = 100)
        {
            for (int i = 0; i < maxPolls; i++)
            {
                if (IsProfileInvalid(fsApi, profileName)) { return true; }
                if (i == 0) { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, $"Waiting up to {(maxPolls * pollIntervalMs / 1000.0):0.#}s for profile {profileName} to stop (become invalid)..."); }
                System.Threading.Thread.Sleep(pollIntervalMs);
            }
            return false;
        }

        // Decides whether starting is safe: true once nothing still holds the profile's SIP port.
        // Waits for the teardown tail when the profile ran before or its port was still in use.
        private static bool WaitForPreviousInstanceGone(string profileName, string sipIp, int sipPort, bool hadPreviousInstance)
        {
            // With no configured port there is nothing to probe. The only wait is then the fixed
            // teardown settle, for a profile started earlier in this process.
            if (sipPort <= 0)
            {
                if (hadPreviousInstance) { WaitForTeardownTailToSettle(profileName); }
                return true;
            }

            // If sip-ip is missing or not an IP literal, l_bindAddress stays null.
            // ListenerBlocksBind then treats a listener on any address at this port as a conflict.
            IPAddress.TryParse(sipIp, out IPAddress l_bindAddress);

            // Examples: a first start with the port free skips both waits and returns true at
            // once. A restart with the port free still waits the 2 s settle. A held port that is
            // not freed within 10 s returns false.
            bool l_portWasInUse = IsPortInUse(l_bindAddress, sipPort);
            if (l_portWasInUse && !WaitForPortReleased(l_bindAddress, sipPort))
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING,
                    $"Profile {profileName}: SIP port {sipPort} (sip-ip {sipIp}) not released within the wait budget");
                return false;
            }

            if (hadPreviousInstance | l_portWasInUse) { WaitForTeardownTailToSettle(profileName); }
            return true;
        }

        // Time given to mod_sofia to remove the profile after it has released the socket.
        private const int TeardownTailSettleMs = 2000;

        /// <summary>
        /// Blocks the caller for the full 2 s whatever the profile's state; it does not poll.
        /// </summary>
        private static void WaitForTeardownTailToSettle(string profileName)
        {
            CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO,
                $"Waiting {(TeardownTailSettleMs / 1000.0):0.#}s for profile {profileName} teardown to finish " +
                "(mod_sofia removes the profile from its hash shortly after releasing the socket)...");
            System.Threading.Thread.Sleep(TeardownTailSettleMs);
        }

        /// <summary>
        /// Polls the OS listener tables; the defaults allow 100 × 100 ms = 10 s before giving up
        /// with false.
        /// </summary>
        internal static bool WaitForPortReleased(IPAddress bindIp, int port, int maxPolls = 100, int pollIntervalMs = 100)
        {
            for (int i = 0; i < maxPolls; i++)
            {
                if (!IsPortInUse(bindIp, port)) { return true; }
                if (i == 0) { CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.INFO, $"Waiting up to {(maxPolls * pollIntervalMs / 1000.0):0.#}s for SIP port {port} to be released..."); }
                System.Threading.Thread.Sleep(pollIntervalMs);
            }
            return false;
        }

        /// <summary>
        /// Checks UDP listeners first, then TCP, since a SIP profile can listen on both. If the OS
        /// query throws, the warning is logged and the port is reported free, so the caller
        /// proceeds as if nothing holds it.
        /// </summary>
        private static bool IsPortInUse(IPAddress bindIp, int port)
        {
            try
            {
                var l_properties = IPGlobalProperties.GetIPGlobalProperties();
                var l_udpListeners = l_properties.GetActiveUdpListeners();
                if (l_udpListeners.Any(ep => ListenerBlocksBind(ep, bindIp, port))) { return true; }

                var l_tcpListeners = l_properties.GetActiveTcpListeners();
                if (l_tcpListeners.Any(ep => ListenerBlocksBind(ep, bindIp, port))) { return true; }
            }
            catch (Exception ex)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING, $"IsPortInUse({port}) failed: {ex.Message}");
            }
            return false;
        }

        internal static bool ListenerBlocksBind(IPEndPoint listener, IPAddress bindIp, int port)
        {
            if (listener.Port != port) { return false; }
            if (bindIp == null) { return true; }
            return listener.Address.Equals(bindIp) || IsWildcard(listener.Address) || IsWildcard(bindIp);
        }

        /// <summary>
        /// Matches the IPv4 and the IPv6 any-address values.
        /// </summary>
        private static bool IsWildcard(IPAddress address) =>
            address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any);

        /// <summary>
        /// Reads the first param elements named sip-ip and sip-port from the profile's XML,
        /// matching local names so any namespace works. Returns true only for a positive port.
        /// sipIp is set whenever it is found, even if the port is missing. A negative port still
        /// comes out through sipPort, and WaitForPreviousInstanceGone treats it like 0.
        /// </summary>
        private static bool TryGetConfiguredSipEndpoint(Dictionary<string, KeyValuePair<string, XElement>> configurations,
            string profileName, out string sipIp, out int sipPort)
        {
            sipIp = null;
            sipPort = 0;
            if (!configurations.TryGetValue(profileName, out var cfg) || cfg.Value == null) { return false; }
            string param(string name) => cfg.Value.Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "param" && e.Attribute("name")?.Value == name)?
                .Attribute("value")?.Value;
            sipIp = param("sip-ip");
            return int.TryParse(param("sip-port"), out sipPort) && sipPort > 0;
        }

        // mod_sofia: "sofia profile %s stop — profile must be up for at least %ld seconds before it can be stopped — Please wait %ld seconds or use 'killgw'"
        internal static int ParseProfileUptimeWaitSeconds(string fsResult)
        {
            // Returns 0 when the reply is not the uptime rejection, so the caller does not retry.
            // For a rejection it takes N from "Please wait N seconds" when N is 1 to 15, so 7
            // gives 7. A missing number, or a value such as 30, falls back to 10.
            if (string.IsNullOrEmpty(fsResult)) { return 0; }
            if (fsResult.IndexOf("must be up for at least", StringComparison.OrdinalIgnoreCase) < 0) { return 0; }

            var l_match = Regex.Match(fsResult, @"Please wait (\d+) seconds?");
            if (l_match.Success && int.TryParse(l_match.Groups[1].Value, out var l_seconds) && l_seconds > 0 && l_seconds <= 15)
            {
                return l_seconds;
            }
            return 10;
        }

        /// <summary>
        /// Sends the stop once. If the reply is the uptime rejection, it sleeps the wait plus one
        /// second and sends the stop exactly once more; for example, a wait of 7 sleeps 8000 ms.
        /// The second reply is returned unchecked, and success is judged later by
        /// WaitForProfileInvalid.
        /// </summary>
        internal static string StopProfileWithUptimeRetry(Native.Api fsApi, string profileName, string stopCommand)
        {
            string l_result = fsApi.ExecuteString("sofia profile " + profileName + " " + stopCommand);
            int l_waitSeconds = ParseProfileUptimeWaitSeconds(l_result);
            if (l_waitSeconds > 0)
            {
                CALBEREL_Log.WriteLine(CALBEREL_Log.FileInfo(), LogLevel.WARNING,
                    $"Profile {profileName}: stop rejected by 10s-uptime rule, waiting {l_waitSeconds + 1}s then retrying");
                System.Threading.Thread.Sleep((l_waitSeconds + 1) * 1000);
                l_result = fsApi.ExecuteString("sofia profile " + profileName + " " + stopCommand);
            }
            return l_result;
        }
    }
}
