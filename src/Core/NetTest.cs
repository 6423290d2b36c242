/*
 * Measures how quickly this machine reaches the game's server regions and several public DNS
 * resolvers, and can point the internet-carrying adapters' DNS at a chosen resolver and back
 * again. PingAsync resolves a region host once, then times repeated TCP connects through
 * ConnectTimeAsync. TimeDnsAsync sends hand-built queries through QueryAsync over a fixed list of
 * names, twice, and reports the median. Switch picks adapters with InternetAdapters, saves each
 * adapter's registry NameServer values to a JSON backup, then runs netsh through SetStatic; Undo
 * restores from that backup. A non-null DryRun turns netsh and the DNS flush into recorded
 * strings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZeroDrag.Core
{
    // Game-connection checks: connect time to the game's server regions, the speed
    // of public DNS providers, and switching the adapters' DNS to one of them with
    // a backup that Undo puts back.
    public static class NetTest
    {
        public sealed class Region
        {
            /// <summary>
            /// Only Host is used by the code here. PingAsync resolves it unless ZERODRAG_PING
            /// supplies an address; Name and Where are display text.
            /// </summary>
            public string Name, Where, Host;
        }
        public static readonly Region[] Regions = {
            new Region { Name = "Sydney", Where = "Australia & NZ servers", Host = "dynamodb.ap-southeast-2.amazonaws.com" },
            new Region { Name = "Singapore", Where = "Asia servers", Host = "dynamodb.ap-southeast-1.amazonaws.com" },
            new Region { Name = "US West", Where = "California", Host = "dynamodb.us-west-1.amazonaws.com" },
            new Region { Name = "US East", Where = "Virginia", Host = "dynamodb.us-east-1.amazonaws.com" },
            new Region { Name = "Europe", Where = "Frankfurt", Host = "dynamodb.eu-central-1.amazonaws.com" },
        };

        public sealed class PingResult
        {
            public Region Region;
            /// <summary>
            /// Sent counts the timed attempts, leaving out the warm-up. Got counts the attempts
            /// that connected within the timeout.
            /// </summary>
            public int Sent, Got;
            public double Avg, Best, Jitter; // ms
            public bool Reached => Got > 0;
            /// <summary>
            /// Example: Sent 10 and Got 8 gives 20 percent. A result with nothing sent, such as
            /// after a failed lookup, reports 0 instead of dividing by zero.
            /// </summary>
            public double LostPercent => Sent == 0 ? 0 : 100.0 * (Sent - Got) / Sent;
        }

        // Connection setup time to the HTTPS port, not ICMP.
        public static async Task<PingResult> PingAsync(Region r, int count, CancellationToken ct = default)
        {
            // If the lookup fails or yields no address, this result goes back with zero counts, so
            // Reached is false.
            PingResult res = new PingResult { Region = r };
            IPAddress ip;
            try
            {
                // An override address replaces the lookup entirely, so r.Host is ignored in that
                // case.
                IPAddress[] all = PingOverride is IPAddress o ? new[] { o } : await Dns.GetHostAddressesAsync(r.Host);
                // Prefers an IPv4 address and falls back to the first address of any family. An
                // empty array leaves null, which the next check handles.
                ip = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault();
            }
            catch { return res; }
            if (ip == null) return res;

            List<double> times = new List<double>();
            // Makes count + 1 connects and discards the time of the first (i == 0). For example,
            // count 5 gives 6 connects and Sent 5.
            for (int i = 0; i <= count; i++) // one extra for a warm path
            {
                ct.ThrowIfCancellationRequested();
                // Each attempt waits at most 1000 ms. A null result means a timeout or a refused
                // connection, and counts as lost.
                double? t = await ConnectTimeAsync(ip, 1000, ct);
                if (i > 0)
                {
                    res.Sent++;
                    if (t != null) times.Add(t.Value);
                }
                // Pauses 120 ms between attempts, including after the last one. A cancellation
                // during the pause throws out of PingAsync.
                await Task.Delay(120, ct);
            }
            res.Got = times.Count;
            if (times.Count > 0)
            {
                res.Avg = times.Average();
                res.Best = times.Min();
                // Jitter is the mean absolute difference between consecutive successful times,
                // taken in order. For example, 20, 24 and 21 give (4 + 3) / 2 = 3.5 ms. A single
                // sample gives 0.
                res.Jitter = times.Count < 2 ? 0 : Enumerable.Range(1, times.Count - 1).Average(k => Math.Abs(times[k] - times[k - 1]));
            }
            return res;
        }

        static async Task<double?> ConnectTimeAsync(IPAddress ip, int timeoutMs, CancellationToken ct)
        {
            // The client is built for the target's address family, so IPv6 targets work. Disposal
            // closes the socket once the time is taken.
            using (TcpClient c = new TcpClient(ip.AddressFamily))
            {
                c.NoDelay = true;
                Stopwatch sw = Stopwatch.StartNew();
                Task connect = c.ConnectAsync(ip, 443);
                // The delay also carries the token, so a cancellation completes the delay instead
                // of the connect. The method then returns null rather than throwing.
                Task done = await Task.WhenAny(connect, Task.Delay(timeoutMs, ct));
                sw.Stop();
                if (done != connect)
                {
                    // The abandoned connect is observed so that its fault, once the client is
                    // disposed, does not surface as an unobserved task exception.
                    connect.ContinueWith(t => { var _ = t.Exception; }, TaskScheduler.Default);
                    return null;
                }
                // A refused or failed connect returns quickly but is counted as lost, not as a
                // fast time.
                return connect.IsFaulted ? (double?)null : sw.Elapsed.TotalMilliseconds;
            }
        }

        public sealed class DnsChoice
        {
            public string Name;
            /// <summary>
            /// Plain address strings. ProviderOf parses them, and SetStatic passes them to netsh in
            /// order, the first becoming the primary.
            /// </summary>
            public string[] V4, V6;
        }
        public static readonly DnsChoice[] Providers = {
            new DnsChoice { Name = "Cloudflare", V4 = new[] { "1.1.1.1", "1.0.0.1" }, V6 = new[] { "2606:4700:4700::1111", "2606:4700:4700::1001" } },
            new DnsChoice { Name = "Google", V4 = new[] { "8.8.8.8", "8.8.4.4" }, V6 = new[] { "2001:4860:4860::8888", "2001:4860:4860::8844" } },
            new DnsChoice { Name = "Quad9", V4 = new[] { "9.9.9.9", "149.112.112.112" }, V6 = new[] { "2620:fe::fe", "2620:fe::9" } },
        };

        public sealed class DnsResult
        {
            public string Name, Server;
            public DnsChoice Choice;
            public int Asked, Answered;
            public double Median; // ms
            /// <summary>
            /// At least half the queries must be answered. With Asked 24, Answered 12 works and 11
            /// does not.
            /// </summary>
            public bool Works => Answered > 0 && Answered * 2 >= Asked;
        }

        /// <summary>
        /// Twelve names asked in each of two rounds, so each TimeDnsAsync call makes 24 queries.
        /// </summary>
        static readonly string[] TestNames = {
            "google.com", "youtube.com", "discord.com", "roblox.com", "epicgames.com", "steampowered.com",
            "twitch.tv", "tiktok.com", "riotgames.com", "ea.com", "microsoft.com", "xbox.com",
        };
        /// <summary>
        /// Shared by every QueryAsync call, which locks it because Random is not safe for
        /// concurrent use.
        /// </summary>
        static readonly Random Rng = new Random();
        // The server the timing asks instead of the provider's: set with the ZERODRAG_DNS environment variable (an address).
        static IPAddress DnsOverride => IPAddress.TryParse(Environment.GetEnvironmentVariable("ZERODRAG_DNS")?.Trim(), out IPAddress a) ? a : null;
        // The address PingAsync connects to instead of the region's looked-up host: set with the ZERODRAG_PING environment variable (an address).
        static IPAddress PingOverride => IPAddress.TryParse(Environment.GetEnvironmentVariable("ZERODRAG_PING")?.Trim(), out IPAddress a) ? a : null;

        public static async Task<DnsResult> TimeDnsAsync(string name, IPAddress server, DnsChoice choice = null, CancellationToken ct = default)
        {
            // Server records the address the caller passed, even when DnsOverride redirects the
            // actual queries.
            DnsResult res = new DnsResult { Name = name, Server = server.ToString(), Choice = choice };
            List<double> times = new List<double>();
            for (int round = 0; round < 2; round++) // second pass finds the cached queries
                foreach (string h in TestNames)
                {
                    ct.ThrowIfCancellationRequested();
                    res.Asked++;
                    // The query itself gets no token; cancellation takes effect at the check
                    // before each query and during the delay.
                    double? t = await QueryAsync(DnsOverride ?? server, h, 1000);
                    if (t != null) times.Add(t.Value);
                    await Task.Delay(40, ct);
                }
            res.Answered = times.Count;
            if (times.Count > 0)
            {
                times.Sort();
                // With 24 answers, the sorted values at positions 11 and 12 are averaged; with 23
                // answers, position 11 is taken alone.
                res.Median = times.Count % 2 == 1 ? times[times.Count / 2] : (times[times.Count / 2 - 1] + times[times.Count / 2]) / 2.0;
            }
            return res;
        }

        // A bare A-record query. Any matching answer that is NOERROR or NXDOMAIN
        // counts as the provider responding; it is the speed being measured.
        public static async Task<double?> QueryAsync(IPAddress server, string host, int timeoutMs)
        {
            ushort id;
            // Next's upper bound is exclusive, so IDs run from 1 to 65534 and zero is never sent.
            lock (Rng) id = (ushort)Rng.Next(1, 65535);
            // The 12-byte DNS header: the ID in big-endian order, flags 0x0100 with recursion
            // desired, one question, and zero answer, authority and additional records.
            List<byte> packet = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0 };
            // Each label is written with its length as a prefix. For example, "ea.com" becomes 2
            // 'e' 'a' 3 'c' 'o' 'm'.
            foreach (string label in host.Split('.'))
            {
                packet.Add((byte)label.Length);
                packet.AddRange(Encoding.ASCII.GetBytes(label));
            }
            // The leading zero is the root label that ends the name.
            packet.AddRange(new byte[] { 0, 0, 0x01, 0, 0x01 }); // QTYPE=A QCLASS=IN
            byte[] q = packet.ToArray();
            try
            {
                using (UdpClient u = new UdpClient(server.AddressFamily))
                {
                    // Connecting the UDP socket means only datagrams from that server and port are
                    // received.
                    u.Connect(server, 53);
                    Stopwatch sw = Stopwatch.StartNew();
                    await u.SendAsync(q, q.Length);
                    while (true)
                    {
                        // The remaining budget is recomputed on each pass, so skipped foreign
                        // replies never stretch the total wait past timeoutMs.
                        int left = timeoutMs - (int)sw.ElapsedMilliseconds;
                        if (left <= 0) return null;
                        Task<UdpReceiveResult> recv = u.ReceiveAsync();
                        if (await Task.WhenAny(recv, Task.Delay(left)) != recv)
                        {
                            // The pending receive is observed, because disposing the client faults
                            // it.
                            recv.ContinueWith(t => { var _ = t.Exception; }, TaskScheduler.Default);
                            return null;
                        }
                        byte[] b = recv.Result.Buffer;
                        // A reply must have at least 4 bytes, the same ID and the response bit
                        // set. Anything else is ignored and the wait continues.
                        if (b.Length < 4 || b[0] != q[0] || b[1] != q[1] || (b[2] & 0x80) == 0) continue; // foreign reply
                        int rcode = b[3] & 0x0F;
                        // Any other response code, such as 2 (SERVFAIL) or 5 (REFUSED), gives null
                        // and counts as unanswered.
                        return rcode == 0 || rcode == 3 ? (double?)sw.Elapsed.TotalMilliseconds : null;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Lowercase substrings checked against the adapter's description and name joined together.
        /// Any match excludes the adapter.
        /// </summary>
        static readonly string[] NotReal = { "vpn", "tap-", "tap ", "virtual", "hyper-v", "vmware", "virtualbox", "wireguard", "tailscale", "zerotier", "hamachi", "loopback", "bluetooth" };

        // The adapters that carry internet traffic: up, not virtual or tunnelled,
        // and with a real gateway.
        public sealed class Adapter
        {
            /// <summary>
            /// Id is the key for both the adapter's Tcpip registry subkey and its backup entry.
            /// </summary>
            public string Id, Name;
            /// <summary>
            /// -1 means that address family's properties were missing or threw. Switch skips
            /// adapters without an IPv4 index.
            /// </summary>
            public int Index4 = -1, Index6 = -1;
            public List<IPAddress> Dns = new List<IPAddress>();
            public bool HasIPv6Internet;
        }

        /// <summary>
        /// Results keep the order of GetAllNetworkInterfaces, and CurrentDns takes the first. A
        /// failure on one interface skips only that interface.
        /// </summary>
        public static List<Adapter> InternetAdapters()
        {
            List<Adapter> found = new List<Adapter>();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    string d = (n.Description + " " + n.Name).ToLowerInvariant();
                    if (NotReal.Any(d.Contains)) continue;
                    IPInterfaceProperties ip = n.GetIPProperties();
                    if (!ip.GatewayAddresses.Any(g => g.Address != null && !g.Address.Equals(IPAddress.Any) && !g.Address.Equals(IPAddress.IPv6Any))) continue;
                    Adapter a = new Adapter { Id = n.Id, Name = n.Name };
                    try { a.Index4 = ip.GetIPv4Properties()?.Index ?? -1; } catch { }
                    try { a.Index6 = ip.GetIPv6Properties()?.Index ?? -1; } catch { }
                    // True only with a global IPv6 address (not link-local, site-local or
                    // unique-local) and an IPv6 gateway. Only then does Switch set IPv6 DNS
                    // servers.
                    a.HasIPv6Internet = ip.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6 &&
                        !u.Address.IsIPv6LinkLocal && !u.Address.IsIPv6SiteLocal && !IsUniqueLocal(u.Address))
                        && ip.GatewayAddresses.Any(g => g.Address?.AddressFamily == AddressFamily.InterNetworkV6);
                    // Site-local IPv6 DNS entries are dropped; IPv4 entries and other IPv6 entries
                    // are kept.
                    a.Dns = ip.DnsAddresses.Where(d6 => d6.AddressFamily != AddressFamily.InterNetworkV6 || !d6.IsIPv6SiteLocal).ToList();
                    found.Add(a);
                }
                catch { }
            }
            return found;
        }

        /// <summary>
        /// Unique-local addresses are fc00::/7. Masking the low bit of the first byte matches both
        /// fc and fd.
        /// </summary>
        static bool IsUniqueLocal(IPAddress a) { byte[] b = a.GetAddressBytes(); return (b[0] & 0xFE) == 0xFC; }

        public static IPAddress CurrentDns()
        {
            Adapter a = InternetAdapters().FirstOrDefault();
            // Prefers the first adapter's IPv4 server. Returns null when no adapter qualifies.
            return a == null ? null : a.Dns.FirstOrDefault(d => d.AddressFamily == AddressFamily.InterNetwork) ?? a.Dns.FirstOrDefault();
        }

        public static DnsChoice ProviderOf(IPAddress ip)
        {
            if (ip == null) return null;
            // Compares parsed addresses, so differently written forms of the same IPv6 address
            // still match. Returns null when no provider matches.
            return Providers.FirstOrDefault(p => p.V4.Concat(p.V6).Any(s => IPAddress.Parse(s).Equals(ip)));
        }

        // What Undo puts back: each adapter's own DNS list from before the switch.
        public class DnsBackup
        {
            public string SwitchedTo { get; set; }
            public List<AdapterDns> Adapters { get; set; } = new List<AdapterDns>();
        }
        /// <summary>
        /// V4 and V6 hold the raw NameServer strings. Empty means the adapter got its servers
        /// automatically, and Undo restores DHCP for it.
        /// </summary>
        public class AdapterDns { public string Id { get; set; } public string Name { get; set; } public string V4 { get; set; } public string V6 { get; set; } }
        const string BackupFile = "dns-backup.json";

        public static bool HasBackup => JsonFile.Load<DnsBackup>(BackupFile).Adapters.Count > 0;
        public static string SwitchedTo => JsonFile.Load<DnsBackup>(BackupFile).SwitchedTo;

        // The adapter's manually set DNS list from its Tcpip parameters; empty
        // when the servers come automatically.
        static string ReadNameServer(string stack, string id)
        {
            try
            {
                // The stack is "Tcpip" or "Tcpip6". A missing key or value yields "".
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + stack + "\\Parameters\\Interfaces\\" + id))
                    return (k?.GetValue("NameServer") as string ?? "").Trim();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Splits on commas, spaces and semicolons. Null or blank gives an empty array.
        /// </summary>
        static string[] Split(string s) => (s ?? "").Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);

        public static string Switch(DnsChoice p)
        {
            // Adapters without an IPv4 index are left out, so they are neither backed up nor
            // switched.
            List<Adapter> adapters = InternetAdapters().Where(a => a.Index4 >= 0).ToList();
            if (adapters.Count == 0) return "Couldn't find your internet connection.";

            DnsBackup b = JsonFile.Load<DnsBackup>(BackupFile);
            foreach (Adapter a in adapters)
            {
                // The first backup is the user's real settings; switching a second time
                // (from Cloudflare to Google, say) must not overwrite it with our own addresses.
                if (!b.Adapters.Any(x => x.Id == a.Id))
                    b.Adapters.Add(new AdapterDns
                    {
                        Id = a.Id, Name = a.Name,
                        V4 = ReadNameServer("Tcpip", a.Id),
                        V6 = ReadNameServer("Tcpip6", a.Id),
                    });
            }
            // SwitchedTo changes on every switch, while each adapter entry stays as first
            // recorded.
            b.SwitchedTo = p.Name;
            if (DryRun == null) JsonFile.Save(BackupFile, b);
            else foreach (AdapterDns d in b.Adapters) DryRun.Add("backup " + d.Name + ": v4=[" + d.V4 + "] v6=[" + d.V6 + "]");

            string err = null;
            foreach (Adapter a in adapters)
            {
                // Once one netsh call fails, later calls are skipped by err ??. Each adapter is
                // still logged, carrying that first error.
                err = err ?? SetStatic("ipv4", a.Index4, p.V4);
                if (a.HasIPv6Internet && a.Index6 >= 0) err = err ?? SetStatic("ipv6", a.Index6, p.V6);
                Log.Info("DNS: " + a.Name + " -> " + p.Name + " " + (err ?? "OK"));
            }
            // The DNS cache is flushed even when a change failed.
            Flush();
            return err;
        }

        public static string Undo()
        {
            DnsBackup b = JsonFile.Load<DnsBackup>(BackupFile);
            // Returns null when there is no backup, the same value as success.
            if (b.Adapters.Count == 0) return null;

            Dictionary<string, NetworkInterface> now = NetworkInterface.GetAllNetworkInterfaces().ToDictionary(n => n.Id, n => n);
            string err = null;
            foreach (AdapterDns d in b.Adapters)
            {
                if (!now.TryGetValue(d.Id, out NetworkInterface n)) continue; // adapter no longer exists
                int i4, i6;
                // Interface indexes are looked up again rather than taken from the backup, which
                // stores only Id, Name and the server strings.
                try { i4 = n.GetIPProperties().GetIPv4Properties()?.Index ?? -1; } catch { i4 = -1; }
                try { i6 = n.GetIPProperties().GetIPv6Properties()?.Index ?? -1; } catch { i6 = -1; }

                if (i4 >= 0)
                    err = err ?? (Split(d.V4).Length == 0 ? Automatic("ipv4", i4) : SetStatic("ipv4", i4, Split(d.V4)));
                if (i6 >= 0)
                    err = err ?? (Split(d.V6).Length == 0 ? Automatic("ipv6", i6) : SetStatic("ipv6", i6, Split(d.V6)));
                Log.Info("DNS undo: " + d.Name + " -> " + (d.V4 == "" ? "automatic" : d.V4) + " " + (err ?? "OK"));
            }
            Flush();
            // On any failure the backup is kept so Undo can be tried again; a dry run keeps it too,
            // as in Switch.
            if (err == null && DryRun == null) JsonFile.Save(BackupFile, new DnsBackup()); // only once it actually worked
            return err;
        }

        static string SetStatic(string stack, int index, string[] servers)
        {
            for (int i = 0; i < servers.Length; i++)
            {
                // The first server uses "set", which replaces the list and marks it primary. Later
                // ones are appended with "add" at positions 2, 3 and so on. validate=no tells
                // netsh not to test the server.
                Shell.Result r = i == 0
                    ? Netsh("interface " + stack + " set dnsservers name=" + index + " source=static address=" + servers[0] + " register=primary validate=no")
                    : Netsh("interface " + stack + " add dnsservers name=" + index + " address=" + servers[i] + " index=" + (i + 1) + " validate=no");
                // Only a failure of the first command is reported. A failed add leaves the primary
                // in place and still returns null.
                if (!r.Ok && i == 0) return "Windows wouldn't change the DNS (" + r.Output.Trim() + ").";
            }
            return null;
        }

        static string Automatic(string stack, int index)
        {
            Shell.Result r = Netsh("interface " + stack + " set dnsservers name=" + index + " source=dhcp");
            // A failing exit code still counts as success when netsh's output mentions DHCP,
            // matched without regard to case.
            return r.Ok || r.Output.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) >= 0
                ? null : "Windows wouldn't change the DNS back (" + r.Output.Trim() + ").";
        }

        // Recorded rather than applied when a self-test runs it: the real switch
        // changes a machine-wide network setting, and the tests should exercise
        // the whole path without doing that.
        public static List<string> DryRun;
        static Shell.Result Netsh(string args)
        {
            // In a dry run every command reports success with empty output, so Switch and Undo
            // follow their success paths.
            if (DryRun != null) { DryRun.Add("netsh " + args); return new Shell.Result { Code = 0, Output = "" }; }
            // Every real netsh call waits up to 20 seconds.
            return Shell.Run(Shell.Sys("netsh.exe"), args, 20000);
        }
        static void Flush()
        {
            // A real flush waits up to 15 seconds.
            if (DryRun != null) DryRun.Add("ipconfig /flushdns");
            else Shell.Run(Shell.Sys("ipconfig.exe"), "/flushdns", 15000);
        }
    }
}
