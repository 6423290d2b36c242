// Stand-in for the public DNS resolvers NetTest times (Cloudflare, Google, Quad9): a DNS server
// on UDP <address>:53 answering A queries from a hosts list, one
// "name address" or "name RCODE" (e.g. SERVFAIL, REFUSED) a line, NXDOMAIN for other names.
// Usage: DnsServer <hosts file> <address>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    static class DnsServer
    {
        static readonly string[] Rcodes = { "NOERROR", "FORMERR", "SERVFAIL", "NXDOMAIN", "NOTIMP", "REFUSED" };

        static int Run(string[] args)
        {
            Dictionary<string, List<string>> hosts = File.ReadAllLines(args[0])
                .Select(l => l.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f.Length == 2).GroupBy(f => f[0].TrimEnd('.').ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.Select(f => f[1]).ToList());
            IPEndPoint at = new IPEndPoint(IPAddress.Parse(args[1]), 53);
            using (UdpClient u = new UdpClient(at))
            {
                Console.WriteLine("listening on " + at);
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] q = u.Receive(ref from);
                    if (q.Length < 12 || (q[2] & 0x80) != 0) continue; // not a query
                    byte[] r = Answer(q, hosts, out string what);
                    Console.WriteLine(from + " " + what);
                    u.Send(r, r.Length, from);
                }
            }
        }

        // The reply: the query's id, question and RD bit, QR and RA set, the rcode, and one A record
        // for each listed address.
        static byte[] Answer(byte[] q, Dictionary<string, List<string>> hosts, out string what)
        {
            List<string> labels = new List<string>();
            int p = 12;
            while (p < q.Length && q[p] != 0 && q[p] < 64 && p + 1 + q[p] <= q.Length)
            {
                labels.Add(Encoding.ASCII.GetString(q, p + 1, q[p]));
                p += 1 + q[p];
            }
            string name = string.Join(".", labels).ToLowerInvariant();
            bool whole = q[4] == 0 && q[5] == 1 && p + 5 <= q.Length && q[p] == 0;
            int type = whole ? q[p + 1] << 8 | q[p + 2] : 0, cls = whole ? q[p + 3] << 8 | q[p + 4] : 0;
            List<IPAddress> addrs = new List<IPAddress>();
            int rcode = !whole ? 1 : (q[2] & 0x78) != 0 ? 4 : !hosts.TryGetValue(name, out List<string> vals) ? 3
                : vals.Select(v => Array.IndexOf(Rcodes, v.ToUpperInvariant())).FirstOrDefault(i => i > 0);
            if (rcode == 0 && type == 1 && cls == 1)
                addrs = hosts[name].Select(v => IPAddress.TryParse(v, out IPAddress a) ? a : null)
                    .Where(a => a != null && a.AddressFamily == AddressFamily.InterNetwork).ToList();
            what = name + " type " + type + " -> " + Rcodes[rcode] + " " + string.Join(",", addrs);

            int qEnd = whole ? p + 5 : 12;
            List<byte> r = new List<byte> { q[0], q[1], (byte)(0x80 | (q[2] & 0x79)), (byte)(0x80 | rcode),
                0, (byte)(whole ? 1 : 0), 0, (byte)addrs.Count, 0, 0, 0, 0 };
            r.AddRange(q.Skip(12).Take(qEnd - 12));
            foreach (IPAddress a in addrs)
            {
                r.AddRange(new byte[] { 0xC0, 12, 0, 1, 0, 1, 0, 0, 0x01, 0x2C, 0, 4 }); // name at 12, A, IN, TTL 300
                r.AddRange(a.GetAddressBytes());
            }
            return r.ToArray();
        }
    }
}
