// Stand-in for Windows' netsh.exe, the part NetTest uses: `interface ipv4|ipv6 set dnsservers`
// (source=static address=… or source=dhcp) and `add dnsservers … index=N`. Like Windows it finds
// the interface by its index (name=N) and keeps the list in the NameServer value of
// HKLM\SYSTEM\CurrentControlSet\Services\Tcpip|Tcpip6\Parameters\Interfaces\<interface id>.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Stubs
{
    static class Netsh
    {
        static int Fail(string message) { Console.WriteLine(message); Console.WriteLine(); return 1; }

        static int Run(string[] args)
        {
            if (args.Length < 4 || args[0] != "interface"
                || (args[1] != "ipv4" && args[1] != "ipv6") || (args[2] != "set" && args[2] != "add") || args[3] != "dnsservers")
                return Fail("The following command was not found: " + string.Join(" ", args) + ".");
            Dictionary<string, string> a = args.Skip(4).Select(x => x.Split(new[] { '=' }, 2))
                .ToDictionary(x => x[0].ToLowerInvariant(), x => x.Length > 1 ? x[1].Trim('"') : "");
            a.TryGetValue("name", out string name);
            // Linux has one ifindex for both stacks; Mono gives it through the IPv4 properties.
            NetworkInterface n = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(i => Index(i) == name);
            if (n == null) return Fail("The filename, directory name, or volume label syntax is incorrect.");

            string path = @"SYSTEM\CurrentControlSet\Services\" + (args[1] == "ipv4" ? "Tcpip" : "Tcpip6") + @"\Parameters\Interfaces\" + n.Id;
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(path))
            {
                List<string> list = ((k.GetValue("NameServer") as string) ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                a.TryGetValue("source", out string source);
                if (args[2] == "set" && source == "dhcp")
                {
                    if (list.Count == 0) return Fail("DHCP is already enabled on this interface.");
                    list.Clear();
                }
                else
                {
                    if (!a.TryGetValue("address", out string addr) || !IPAddress.TryParse(addr, out IPAddress ip)
                        || (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) != (args[1] == "ipv4"))
                        return Fail("The parameter is incorrect.");
                    if (args[2] == "set" && source != "static") return Fail("The parameter is incorrect.");
                    if (args[2] == "set") list.Clear();
                    else if (list.Contains(addr)) return Fail("The object already exists.");
                    int at = a.TryGetValue("index", out string ix) && int.TryParse(ix, out int i) ? i - 1 : list.Count;
                    list.Insert(Math.Max(0, Math.Min(at, list.Count)), addr);
                }
                k.SetValue("NameServer", string.Join(",", list));
            }
            Console.WriteLine();
            return 0;
        }

        static string Index(NetworkInterface n)
        {
            try { return n.GetIPProperties().GetIPv4Properties()?.Index.ToString(); } catch { return null; }
        }
    }
}
