/*
 * Sends a STUN Binding Request from the call's local media ports to each ICE candidate in the
 * remote SDP, so UDP traffic leaves from those ports toward every candidate address. Run checks
 * the single local IP argument, takes the a=candidate lines from switch_r_sdp and splits them into
 * IPv4 and IPv6 lists via GatherRemoteCandidates and ParseCandidate. PerformHolePunching then runs
 * for the audio port and, if one is set, the video port. For each candidate ProcessCandidate binds
 * a fresh UDP socket to the local endpoint and sends one packet built by GetStunRequest; no reply
 * is read. Errors are logged and do not escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FreeSWITCH;
using FreeSWITCH.Native;
using static FsCALBEREL_Modules.Helper.CALBEREL_Log;
using System.Net;
using System.Net.Sockets;

namespace FsCALBEREL_Modules
{
    public class CALBEREL_UdpHolePuncher : IAppPlugin
    {
        public void Run(FreeSWITCH.AppContext a_context)
        {
            WriteLine(FileInfo(@"Run"), LogLevel.Info, @"CALBEREL_UdpHolePuncher is running - patch version");

            if (string.IsNullOrEmpty(a_context.Arguments))
            {
                WriteLine(FileInfo(@"Run"), LogLevel.Error, @"""Arguments"" may not be null or empty!");
                return;
            }

            string[] parameters = a_context.Arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parameters.Length != 1)
            {
                WriteLine(FileInfo(@"Run"), LogLevel.Error, @"""Arguments"" must have a length of one!");
                return;
            }

            string localIpAddress = parameters[0].Trim();
            IPAddress localIp;
            if (!IPAddress.TryParse(localIpAddress, out localIp))
            {
                WriteLine(FileInfo(@"Run"), LogLevel.Error, @"ERR - local IP (" + localIpAddress + ") is unavailable");
                return;
            }

            // iterate r_sdp.txt
            // a=candidate:540312582 1 udp 1677722111 192.168.169.1 59996 typ host generation 0
            var ipLines = a_context.Session.GetVariable(@"switch_r_sdp").Split(Environment.NewLine.ToCharArray()).Where(x => x.StartsWith(@"a=candidate")).ToList();
            // The split above cuts at each newline character, so CRLF text yields empty entries
            // that the a=candidate filter drops; the candidate lists are gathered once and reused
            // for audio and video.
            GatherRemoteCandidates(ipLines, out var ipv4Candidates, out var ipv6Candidates);
       
            var audioPort = a_context.Session.GetVariable(@"local_media_port");
            // A missing or non-numeric audio port is an error and also skips the video step.
            if (!int.TryParse(audioPort, out int iaudioPort))
            {
                WriteLine(FileInfo(@"Run"), LogLevel.Error, $@"CALBEREL_UdpHolePuncher unavailable for {nameof(audioPort)} '{audioPort}'");
                return;
            }
            PerformHolePunching(localIp, iaudioPort, ipv4Candidates, ipv6Candidates);

            var videoPort = a_context.Session.GetVariable(@"local_video_port");
            // Logged only at Info; audio punching has already run by this point.
            if (!int.TryParse(videoPort, out int iVideoPort))
            {
                WriteLine(FileInfo(@"Run"), LogLevel.Info, $@"CALBEREL_UdpHolePuncher unavailable for {nameof(videoPort)} '{videoPort}'");
                return;
            }
            PerformHolePunching(localIp, iVideoPort, ipv4Candidates, ipv6Candidates);
        }

        // hole Punching
        private void PerformHolePunching(IPAddress localIp, int localPort, List<IceCandidate> ipv4Candidates, List<IceCandidate> ipv6Candidates)
        {
            WriteLine(FileInfo(@"PerformHolePunching"), LogLevel.Info, $@"Executing CALBEREL_UdpHolePuncher on {localIp}:{localPort}");
            // IPv4 candidates are sent from the given address itself on the media port.
            if (ipv4Candidates.Count > 0)
            {
                var ipv4EndPoint = new IPEndPoint(localIp, localPort);
                foreach (var candidate in ipv4Candidates)
                {
                    ProcessCandidate(candidate, ipv4EndPoint);
                }
            }

            if (ipv6Candidates.Count > 0)
            {
                // The IPv6 source is looked up through DNS from the given IPv4 address; the first
                // non link local IPv6 result is used. An address without a DNS entry has none.
                IPHostEntry localIpHostEntry = null;
                try { localIpHostEntry = Dns.GetHostEntry(localIp); }
                catch (SocketException) { }
                var localIpv6Address = localIpHostEntry?.AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6 && !a.IsIPv6LinkLocal);
    
                if(localIpv6Address == null)
                {
                    WriteLine(FileInfo(@"PerformHolePunching"), LogLevel.Warning, @"IPv6 address is not configured. CALBEREL_UdpHolePuncher for IPv6 candidates cannot be performed");
                    // Returning here skips only the IPv6 candidates; the IPv4 ones were already
                    // handled above.
                    return;
                }

                // Use local IPv6 address as the source
                var ipv6EndPoint = new IPEndPoint(localIpv6Address, localPort);
                foreach (var candidate in ipv6Candidates)
                {
                    ProcessCandidate(candidate, ipv6EndPoint);
                }
            }
        }

        // Candidates gathering from FreeSwitch sdp
        private void GatherRemoteCandidates(List<string> lines, out List<IceCandidate> ipv4Candidates, out List<IceCandidate> ipv6Candidates)
        {
            ipv4Candidates = new List<IceCandidate>();
            ipv6Candidates = new List<IceCandidate>();

            foreach (var line in lines)
            {
                var candidate = ParseCandidate(line);
                if (candidate == null)
                {
                    WriteLine(FileInfo(@"GatherRemoteCandidates"), LogLevel.Warning, $@"Skipping malformed candidate line '{line}'");
                    continue;
                }
                // Any address that is not IPv6 goes to the IPv4 list.
                if (candidate.IpAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ipv6Candidates.Add(candidate);
                }
                else
                {
                    ipv4Candidates.Add(candidate);
                }
            }
        }

        private IceCandidate ParseCandidate(string line)
        {
            var splitLine = line.Split(' ');
            if (splitLine.Length < 6)
                return null;

            var port = splitLine[5];
            var ipAddressString = splitLine[4];
            // The port must be numeric and within 0 to 65535 or the line is dropped as malformed.
            if (!IPAddress.TryParse(ipAddressString, out var ipAddress)
                    || !int.TryParse(port, out var portNumber)
                    || portNumber < IPEndPoint.MinPort
                    || portNumber > IPEndPoint.MaxPort)
                return null;
            // The port is kept as its original string; ProcessCandidate parses it again with
            // int.Parse, which cannot fail for a value checked here.
            return new IceCandidate { IpAddress = ipAddress, Port = port };
        }

        private void ProcessCandidate(IceCandidate candidate, IPEndPoint localEndPoint)
        {
            try
            {
                WriteLine(FileInfo(@"ProcessCandidate"), LogLevel.Info, $@"Processing candidate. STUN Request -> {candidate.IpAddress}:{candidate.Port}");

                var stunRequestBytes = GetStunRequest();
                using (var socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
                {
                    // Non-exclusive use and ReuseAddress ask the OS to allow binding to an address
                    // already in use, as the media port may be.
                    socket.ExclusiveAddressUse = false;
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.Bind(localEndPoint);
                    // One datagram per candidate; the socket is disposed right after sending, so
                    // nothing is received.
                    socket.SendTo(stunRequestBytes, 0, stunRequestBytes.Length, SocketFlags.None, new IPEndPoint(candidate.IpAddress, int.Parse(candidate.Port)));
                }
            }
            catch (Exception ex)
            {
                // Failures are caught per candidate, so the caller's loop goes on with the
                // remaining candidates.
                WriteLine(FileInfo(@"ProcessCandidate"), LogLevel.Error, $@"Error Executing CALBEREL_UdpHolePuncher: {ex}");
            }
        }

        // STUN Request is a Binding Request with some Transaction ID
        private byte[] GetStunRequest()
        {
            // A 20-byte STUN header with no attributes; the message length in bytes 2 and 3 stays
            // zero.
            var bytes = new byte[20];
            for (int index = 0; index < bytes.Length; index++)
                bytes[index] = 0x0;

            // Binding Request 0x0001 https://tools.ietf.org/html/rfc5389#section-6
            bytes[1] = 0x1;
            // Magic cookie 0x2112A442 https://tools.ietf.org/html/rfc5389#section-6
            bytes[4] = 0x21;
            bytes[5] = 0x12;
            bytes[6] = 0xA4;
            bytes[7] = 0x42;
            // Transaction ID https://tools.ietf.org/html/rfc5389#section-6
            var transactionId = Guid.NewGuid().ToByteArray();
            for (int index = 8; index <= 12; index++)
                bytes[index] = transactionId[index - 8];

            return bytes;
        }
    }

    /// <summary>
    /// Holds one parsed candidate: its address and its port as text.
    /// </summary>
    public class IceCandidate
    {
        public System.Net.IPAddress IpAddress { get; set; }
        public string Port { get; set; }
    }
}
