using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;
using ZeroDrag.Core;
using ZeroDrag.Licensing;

namespace ZeroDrag.Tests
{
    // Against the website stand-in that stubs/env.sh starts (ZERODRAG_API on 127.0.0.1).
    public class WebsiteTests
    {
        const string Class = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        public WebsiteTests() { Assert.StartsWith("http://127.0.0.1:", AppConfig.Website); }

        static void Card(string sub, string name, string raw, string dev)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Class + "\\" + sub))
            {
                k.SetValue("DriverDesc", name); k.SetValue("DriverVersion", raw);
                k.SetValue("DriverDate", "11-19-2024"); k.SetValue("MatchingDeviceId", dev);
            }
        }

        static async Task Api(string url, Func<Task> a)
        {
            string was = Environment.GetEnvironmentVariable("ZERODRAG_API");
            Environment.SetEnvironmentVariable("ZERODRAG_API", url);
            try { await a(); } finally { Environment.SetEnvironmentVariable("ZERODRAG_API", was); }
        }

        [Fact]
        public async Task DriverCheck_takes_the_nvidia_card_before_another_and_finds_its_driver_up_to_date()
        {
            try
            {
                Card("0000", "Intel(R) UHD Graphics", "31.0.101.4502", @"PCI\VEN_8086&DEV_9A49");
                Card("0001", "NVIDIA GeForce RTX 4060 Laptop GPU", "32.0.15.8180", @"PCI\VEN_10DE&DEV_28A0");
                DriverStatus now = await DriverCheck.CheckAsync();
                Assert.False(now.Outdated);
                Assert.Equal("NVIDIA GeForce RTX 4060 Laptop GPU: driver 581.80 from 19 Nov 2024. NVIDIA's newest is 581.80 from 4 Nov 2025.", now.Detail);
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Class, false); }
        }

        [Fact]
        public void NvidiaVersion_refuses_a_malformed_version_and_GTX_16_cards_are_current()
        {
            Assert.Null(DriverCheck.NvidiaVersion("not.a.version"));
            Assert.True(DriverCheck.IsCurrentNvidia("NVIDIA GeForce GTX 1660 SUPER"));
        }

        [Fact]
        public async Task DriverCheck_without_a_card_with_a_legacy_card_and_without_the_website()
        {
            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(Class, false);
                Assert.Null(await DriverCheck.CheckAsync());
                Card("0000", "NVIDIA GeForce GTX 970", "31.0.15.3742", @"PCI\VEN_10DE&DEV_13C2");
                Assert.True(DriverCheck.Gpus()[0].Legacy);
                Assert.False((await DriverCheck.CheckAsync()).Outdated);
                Card("0000", "NVIDIA GeForce RTX 3060", "31.0.15.3742", @"PCI\VEN_10DE&DEV_2504");
                await Api("http://127.0.0.1:1", async () =>
                {
                    Assert.Null((await DriverCheck.NewestNvidiaAsync()).version);
                    DriverStatus s = await DriverCheck.CheckAsync();
                    Assert.False(s.Outdated);
                    Assert.StartsWith("Couldn't check", s.Title);
                });
            }
            finally { Registry.LocalMachine.DeleteSubKeyTree(Class, false); }
        }

        [Fact]
        public async Task Activation_fails_without_the_server_and_saves_nothing()
        {
            string file = Path.Combine(Paths.Folder, "license.dat");
            File.Delete(file);
            await Api("http://127.0.0.1:1", async () =>
            {
                ActivationResult off = await new LicenseClient().ActivateAsync("ANYKEY1234");
                Assert.False(off.Ok || off.Definitive);
            });
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void IsValid_is_false_for_a_missing_or_tampered_licence()
        {
            string file = Path.Combine(Paths.Folder, "license.dat");
            var lc = new LicenseClient();
            try
            {
                File.Delete(file);
                Assert.False(lc.IsValid);
                string json = "{\"Key\":\"K\",\"MachineId\":\"" + MachineId.Compute() + "\",\"Plan\":\"lifetime\",\"Products\":[\"zerodrag\"],\"IssuedAt\":1,\"ExpiresAt\":0}";
                var sig = new byte[64];
                new Random(1).NextBytes(sig);
                File.WriteAllText(file, B64u(Encoding.UTF8.GetBytes(json)) + "\n" + B64u(sig) + "\n");
                Assert.False(lc.IsValid);
                Assert.Null(lc.Current);
            }
            finally { File.Delete(file); }
        }

        static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        [Fact]
        public async Task Update_check_finds_the_newer_version_and_downloads_verified_files()
        {
            UpdateInfo u = await Updater.CheckAsync();
            Assert.Equal("1.4.0", u.Version);
            string exe = await Updater.DownloadAsync(u), setup = await Updater.DownloadInstallerAsync(u);
            Assert.Equal(u.Size, new FileInfo(exe).Length);
            Assert.Equal(u.InstallerSize, new FileInfo(setup).Length);
            Assert.False(Updater.IsSetup(exe));
            Assert.True(Updater.IsSetup(setup));
        }

        [Fact]
        public async Task Downloads_refuse_a_wrong_hash_a_short_file_and_a_link_off_the_website()
        {
            UpdateInfo u = await Updater.CheckAsync();
            string url = u.Url, hash = u.Sha256;
            u.Sha256 = new string('0', 64);
            Assert.Contains("safety check", (await Assert.ThrowsAnyAsync<Exception>(() => Updater.DownloadAsync(u))).Message);
            u.Sha256 = hash;
            u.Size++;
            Assert.Contains("incomplete", (await Assert.ThrowsAnyAsync<Exception>(() => Updater.DownloadAsync(u))).Message);
            u.Url = "http://127.0.0.1:1" + url;
            Assert.Contains("isn't on", (await Assert.ThrowsAnyAsync<Exception>(() => Updater.DownloadAsync(u))).Message);
            u.InstallerUrl = u.Url;
            Assert.Contains("isn't on", (await Assert.ThrowsAnyAsync<Exception>(() => Updater.DownloadInstallerAsync(u))).Message);
        }

        [Fact]
        public void LaunchInstaller_and_LaunchSwap_hand_their_launchers_to_cmd()
        {
            string state = Path.Combine(Path.GetTempPath(), "zd-cmd-" + Guid.NewGuid().ToString("N")), was = Environment.GetEnvironmentVariable("ZD_STUBS_STATE");
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", state);
            try
            {
                Updater.LaunchInstaller("/tmp/ZeroDrag-Setup-1.4.0.exe", "/opt/zd/ZeroDrag.exe");
                Assert.Contains("\"/tmp/ZeroDrag-Setup-1.4.0.exe\" /SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /OLDEXE=\"/opt/zd/ZeroDrag.exe\"", Recorded(state, "zerodrag-install.cmd"));
                Updater.LaunchSwap("/tmp/ZeroDrag-1.4.0.exe", "/opt/zd/ZeroDrag.exe");
                Assert.Contains("copy /y \"/tmp/ZeroDrag-1.4.0.exe\" \"/opt/zd/ZeroDrag.exe\"", Recorded(state, "zerodrag-update.cmd"));
            }
            finally { Environment.SetEnvironmentVariable("ZD_STUBS_STATE", was); Directory.Delete(state, true); }
        }

        // What the cmd stand-in recorded once it has been handed the launcher.
        static string Recorded(string state, string launcher)
        {
            string log = Path.Combine(state, "cmd.log");
            for (int i = 0; i < 200; i++, Thread.Sleep(100))
                if (File.Exists(log) && File.ReadAllText(log).Contains(launcher + "\n")) return File.ReadAllText(log);
            return "";
        }

        [Fact]
        public void ShouldMove_asks_again_only_20_hours_after_MarkMoveAttempt()
        {
            string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZeroDrag", "move-attempt.txt");
            try
            {
                File.Delete(marker);
                Assert.True(Updater.ShouldMove);
                Updater.MarkMoveAttempt();
                Assert.False(Updater.ShouldMove);
                File.SetLastWriteTimeUtc(marker, DateTime.UtcNow.AddHours(-21));
                Assert.True(Updater.ShouldMove);
            }
            finally { File.Delete(marker); }
        }
    }
}
