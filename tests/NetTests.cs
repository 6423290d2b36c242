using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using ZeroDrag.Core;

namespace ZeroDrag.Tests
{
    // Runs under stubs/env.sh: netsh and ipconfig stand-ins on PATH, the DNS stand-in on ZERODRAG_DNS.
    public class NetTests : IDisposable
    {
        readonly string key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + NetTest.InternetAdapters().First().Id;
        readonly string backup = Path.Combine(Paths.Folder, "dns-backup.json");

        /// <summary>
        /// Clearing at construction removes whatever an earlier test or run left behind.
        /// </summary>
        public NetTests() { Dispose(); }
        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            File.Delete(backup);
        }

        /// <summary>
        /// Null when the key is missing or NameServer is not a string.
        /// </summary>
        string NameServer() { using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key)) return k?.GetValue("NameServer") as string; }

        [Fact]
        public void A_second_switch_keeps_the_first_backup_and_Undo_puts_back_the_adapters_own_list()
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue("NameServer", "192.0.2.53,192.0.2.54");
            Assert.Null(NetTest.Switch(NetTest.Providers[0]));
            Assert.Null(NetTest.Switch(NetTest.Providers[1]));
            Assert.Equal("8.8.8.8,8.8.4.4", NameServer());
            Assert.Equal("Google", NetTest.SwitchedTo);

            Assert.Null(NetTest.Undo());
            Assert.Equal("192.0.2.53,192.0.2.54", NameServer());
        }

        [Fact]
        public void A_failing_netsh_keeps_the_backup_for_another_Undo()
        {
            // A netsh script placed first on PATH prints an elevation error and exits 1. Undo
            // returns that text, keeps the backup and leaves Quad9's servers in place. Once PATH
            // is restored, a second Undo succeeds and drops the backup.
            Assert.Null(NetTest.Switch(NetTest.Providers[2]));
            string dir = Path.Combine(Path.GetTempPath(), "zd-netsh-" + Guid.NewGuid().ToString("N")), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "netsh.exe"), "#!/bin/sh\necho 'The requested operation requires elevation (Run as administrator).'\nexit 1\n");
            Shell.Run("chmod", "+x " + Path.Combine(dir, "netsh.exe"), 5000);
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try { Assert.Contains("requires elevation", NetTest.Undo()); }
            finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(dir, true); }
            Assert.True(NetTest.HasBackup);
            Assert.Equal("9.9.9.9,149.112.112.112", NameServer());

            Assert.Null(NetTest.Undo());
            Assert.False(NetTest.HasBackup);
        }

        [Fact]
        public async Task QueryAsync_counts_an_answer_and_NXDOMAIN_but_not_SERVFAIL()
        {
            IPAddress dns = IPAddress.Parse(Environment.GetEnvironmentVariable("ZERODRAG_DNS"));
            // An NXDOMAIN reply still counts as an answer, so only the SERVFAIL name gives null.
            Assert.NotNull(await NetTest.QueryAsync(dns, "google.com", 1000));
            Assert.NotNull(await NetTest.QueryAsync(dns, "nowhere.test", 1000));
            Assert.Null(await NetTest.QueryAsync(dns, "broken.test", 1000));
        }

        [Fact]
        public async Task TimeDnsAsync_asks_ZERODRAG_DNS_instead_of_the_provider()
        {
            string dns = Environment.GetEnvironmentVariable("ZERODRAG_DNS");
            Environment.SetEnvironmentVariable("ZERODRAG_DNS", "127.0.0.9"); // nothing listens there
            NetTest.DnsResult r;
            try { r = await NetTest.TimeDnsAsync("Test", IPAddress.Parse("127.0.0.1")); }
            finally { Environment.SetEnvironmentVariable("ZERODRAG_DNS", dns); }
            Assert.Equal(24, r.Asked);
            Assert.Equal(0, r.Answered);
            Assert.False(r.Works);
            Assert.Equal(0, r.Median);
        }

        [Fact]
        public async Task PingAsync_takes_the_best_and_the_mean_gap_between_samples_and_loses_a_region_where_nothing_listens()
        {
            NetTest.Region region = new NetTest.Region { Name = "Test", Host = "nowhere.invalid" }; // reached through ZERODRAG_PING
            // Connect times can't be shaped here, so ten timings run at once, as the screen runs the
            // regions: the mean gap between n samples never passes 2n/(n-1) x (avg - best), which
            // max - min passes whenever the samples are skewed.
            foreach (NetTest.PingResult r in await Task.WhenAll(Enumerable.Range(0, 10).Select(_ => NetTest.PingAsync(region, 8))))
            {
                // With n = 8, the bound 2n/(n-1) is 16/7, about 2.29. If Avg - Best is 1 ms, the
                // jitter may be at most about 2.29 ms. Best must also sit strictly below Avg.
                Assert.Equal(8, r.Got);
                Assert.InRange(r.Best, 0.0001, r.Avg - 1e-6);
                Assert.InRange(r.Jitter, 1e-6, 16.0 / 7 * (r.Avg - r.Best));
            }

            NetTest.PingResult p;
            string ping = Environment.GetEnvironmentVariable("ZERODRAG_PING");
            // All 4 pings are sent, none connect, and the region counts as 100% lost.
            Environment.SetEnvironmentVariable("ZERODRAG_PING", "127.0.0.9"); // nothing listens there
            try { p = await NetTest.PingAsync(region, 4); }
            finally { Environment.SetEnvironmentVariable("ZERODRAG_PING", ping); }
            Assert.Equal(4, p.Sent);
            Assert.False(p.Reached);
            Assert.Equal(100, p.LostPercent);
        }
    }
}
