using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using ZeroDrag.Core;

namespace ZeroDrag.Tests
{
    // Each typed command through the program's start, as Program.Main hands it on, on the state the
    // test seeds: Mono's registry, the game's files and a fresh stand-in state folder.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// HKLM keys the tests seed: the Windows build, the machine GUID, the SysMain service, an
        /// Uninstall entry for the game, the scheduled-task key, and the display class key, whose
        /// 0000 child holds the GPU driver values.
        /// </summary>
        const string Nt = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", Guid = @"SOFTWARE\Microsoft\Cryptography",
            SysMain = @"SYSTEM\CurrentControlSet\Services\SysMain", Game = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ZD Test",
            Task = Nt + @"\Schedule\TaskCache\Tree\ZeroDrag", Class = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        readonly string old = Environment.GetEnvironmentVariable("ZD_STUBS_STATE");
        readonly string dir = Path.Combine(Path.GetTempPath(), "zd-jobs-" + System.Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The game's studio folder; settings.json sits under its "ROB RUN" subfolder and the exe
        /// directly in it.
        /// </summary>
        readonly string studio = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "ZD Test Studio");
        string Settings => Path.Combine(studio, "ROB RUN", "settings.json");

        public JobTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", dir);
        }

        public void Dispose()
        {
            // Passing false makes a key that a test never seeded no error, since most tests seed
            // only a few.
            foreach (string k in new[] { Nt, Guid, SysMain, Game, Class }) Registry.LocalMachine.DeleteSubKeyTree(k, false);
            foreach (string f in new[] { "potato.json", "robrun-backup.json", "dns-backup.json" }) File.Delete(Path.Combine(Paths.Folder, f));
            if (Directory.Exists(studio)) Directory.Delete(studio, true);
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", old);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Main writes its report to the path that follows --selftest. A mode switch may come after
        /// that; with none, the full self-test runs. The file is read only once Main has returned.
        /// </summary>
        string Run(params string[] mode)
        {
            string report = Path.Combine(dir, "report.txt");
            Program.Main(new[] { "--selftest", report }.Concat(mode).ToArray());
            return File.ReadAllText(report);
        }

        /// <summary>
        /// CreateSubKey opens the key when it exists, so repeated Set calls add values to the same
        /// key.
        /// </summary>
        static void Set(string key, string name, object value) { using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue(name, value); }

        void SeedGame()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Settings));
            // A non-competitive start: hbao on and mipmap limit 0. The --robapply test expects
            // hbao False and mipmap limit 2 afterwards.
            File.WriteAllText(Settings, "{\"resolution_setting\":\"1920x1080\",\"hbao_setting\":true,\"screen_space_reflections_setting\":2,\"additional_cast_lights_setting\":1,\"global_texture_mipmap_limit\":0}");
            File.WriteAllText(Path.Combine(studio, "ROB RUN.exe"), "");
            // With this Uninstall entry pointing at the studio folder, the report shows
            // installed=True with the seeded settings.json path.
            Set(Game, "DisplayName", "ROB RUN");
            Set(Game, "InstallLocation", studio);
        }

        [Fact]
        public void The_full_self_test_reports_every_section_of_a_seeded_pc()
        {
            Set(Nt, "CurrentBuildNumber", "22631");
            Set(Guid, "MachineGuid", "6f0c1e1a-3b52-4c1e-9d55-1234567890ab");
            Set(SysMain, "Start", 2);
            SeedGame();
            using (Registry.LocalMachine.CreateSubKey(Task)) { } // under Nt: removed with it
            string r = Run();
            Assert.DoesNotContain("FAILED", r);
            Assert.Contains("Windows build 22631,", r);
            // MachineId.Compute runs in the test process on the same seeded registry, so its value
            // must match the report.
            Assert.Contains("Machine id " + MachineId.Compute(), r);
            Assert.Contains("One-click set now: 5 -> game-mode, game-dvr, sysmain, usb-suspend, telemetry-tasks", r);
            Assert.Contains("current 1920x1080 @ 144  saved 1920x1080 @ 144", r);
            Assert.Contains($"installed=True running=False file={Settings}", r);
            Assert.Contains("resolution=1920x1080 competitive=False backup=False", r);
            Assert.Contains("startup apps: 0", r);
            // The synthetic benchmark figures are compared as exact text, so that run must give
            // the same 1000 frames on every run.
            Assert.Contains("synthetic: 194.6 avg, 50.0 1% low, 50.0 0.1% low, 1000 frames", r);
            Assert.Contains("AUTOSTART task set: True", r);
        }

        [Fact]
        public void Robapply_makes_the_games_settings_competitive()
        {
            SeedGame();
            string r = Run("--robapply");
            // Removing \r lets the three-line expectation match whether the report ends lines with
            // \r\n or \n.
            Assert.Contains("competitive before: False\nApplyCompetitive -> OK\ncompetitive after: True", r.Replace("\r", ""));
            Assert.Contains("hbao_setting = False", r);
            Assert.Contains("global_texture_mipmap_limit = 2", r);
        }

        [Fact]
        public void Nettest_pings_every_region_times_every_provider_and_dry_runs_a_switch_and_Dnslive_switches_and_undoes()
        {
            // The user's real backup from an earlier switch outlives the dry-run undo.
            JsonFile.Save("dns-backup.json", new NetTest.DnsBackup { SwitchedTo = "Quad9", Adapters = { new NetTest.AdapterDns { Id = NetTest.InternetAdapters().First().Id, V4 = "192.0.2.53", V6 = "" } } });
            string r = Run("--nettest");
            Assert.Contains("address=192.0.2.53 register=primary", r);
            Assert.Equal("192.0.2.53", JsonFile.Load<NetTest.DnsBackup>("dns-backup.json").Adapters.Single().V4);
            // Deleting the backup lets --dnslive start with none, so its "after undo: saved
            // backup=False" line holds.
            File.Delete(Path.Combine(Paths.Folder, "dns-backup.json"));
            // Every region must answer all 8 pings, and every provider all 24 queries, with each
            // provider's first IPv4 address shown.
            foreach (NetTest.Region g in NetTest.Regions) Assert.Matches($@"ping {g.Name} +avg +\d+\.\d ms .* lost 0% \(8/8\)", r);
            foreach (NetTest.DnsChoice c in NetTest.Providers) Assert.Matches($@"dns  {c.Name} +{c.V4[0]} .*answered 24/24  works=True", r);
            Assert.Contains("switch to Cloudflare (dry run) -> OK", r);
            Assert.Contains("address=1.1.1.1 register=primary", r);
            Assert.Contains("undo (dry run) -> OK", r);

            r = Run("--dnslive");
            Assert.Contains("switch to Quad9 -> OK", r);
            Assert.Contains("switched: saved backup=True switchedTo=Quad9", r);
            Assert.Contains("undo -> OK", r);
            Assert.Contains("after undo: saved backup=False switchedTo=-", r);
        }

        [Fact]
        public void Drivertest_finds_an_outdated_nvidia_driver_and_Key_is_refused_without_a_licence_file()
        {
            Set(Class + @"\0000", "DriverDesc", "NVIDIA GeForce RTX 4060");
            Set(Class + @"\0000", "MatchingDeviceId", @"PCI\VEN_10DE&DEV_2882");
            Set(Class + @"\0000", "DriverVersion", "32.0.15.6614");
            string r = Run("--drivertest");
            Assert.Contains("gpu NVIDIA 'NVIDIA GeForce RTX 4060' raw=32.0.15.6614 version=566.14", r);
            Assert.Contains("-> 621.24, 32.0.15.6614 -> 566.14, 32.0.15.8180 -> 581.80, 30.0.14.7212 -> 472.12", r);
            Assert.Contains("current card? NVIDIA GeForce GTX 1080 Ti -> False", r);
            Assert.Contains(": 581.80 released 2025-11-04", r);
            Assert.Contains("status: outdated=True title='Graphics driver out of date'", r);

            string lic = Path.Combine(Paths.Folder, "license.dat");
            File.Delete(lic);
            r = Run("--key", "ABCD-EFGH-1234");
            Assert.Contains("activate **********1234 against http://127.0.0.1:", r);
            Assert.Contains("ok=False error=This licence key isn't valid for zerodrag.", r);
            Assert.False(File.Exists(lic));
        }

        [Fact]
        public void Nvpotato_writes_and_deletes_the_profile_and_Potatoset_Potatoprobe_and_Potatoclean_go_through_the_driver()
        {
            // The profile is named after the game. "off" deletes it, so the report then finds no
            // profile for rob run.exe.
            string r = Run("--nvpotato", "24", "1", "--nvfilter", "--nvcap", "60");
            Assert.Contains("profile: ROB RUN (ZeroDrag Potato)", r);
            Assert.Contains("vsync off -> 0", r);
            Assert.Contains("fps cap 60 -> 0", r);
            Assert.Contains("now: ROB RUN (ZeroDrag Potato): bias=24 auto=0 trss=8", r);
            r = Run("--nvpotato", "off");
            Assert.Contains("delete -> 0  save -> 0", r);
            Assert.Contains("now: no profile for rob run.exe", r);

            // Level 1 is Light, a texture LOD bias of +3 through the NVIDIA profile, and it is
            // kept as Level 1 in potato.json.
            r = Run("--potatoset", "1");
            Assert.Contains("before: Off", r);
            Assert.Contains("after: Light detail=NVIDIA profile \"ROB RUN (ZeroDrag Potato)\", texture LOD bias +3", r);
            Assert.Equal(1, JsonFile.Load<PotatoBackup>("potato.json").Level);

            // A snapshot of nvdrs before the probe. The probe sets a bias of 24, then resets it,
            // and must leave the file exactly as it was.
            string db = File.ReadAllText(Path.Combine(dir, "nvdrs"));
            r = Run("--potatoprobe");
            Assert.Contains("current: Light", r);
            Assert.Contains("after  0x00738E8F: found=True value=24", r);
            Assert.Contains("reset bias -> 0; now 0", r);
            Assert.Contains("after probe: Light", r);
            Assert.Equal(db, File.ReadAllText(Path.Combine(dir, "nvdrs")));

            // Cleaning resets the probed setting, brings potato.json back to level 0, and makes
            // Potato.Read report Off.
            r = Run("--potatoclean");
            Assert.Contains("  reset 0x00738E8F -> 0", r);
            Assert.Contains("TWEAKS (", r);
            Assert.Equal(0, JsonFile.Load<PotatoBackup>("potato.json").Level);
            Assert.Equal(PotatoLevel.Off, Potato.Read().Level);
        }

        [Fact]
        public void Stretchprobe_validates_sizes_and_Stretchtest_stretches_through_the_gpu_and_goes_back()
        {
            string r = Run("--stretchprobe");
            Assert.Contains("query=0 paths=1", r);
            Assert.Contains("validate 1280x960 stretched on current target: 0", r);
            Assert.Contains("validate 1440x1080 stretched on current target: 87", r);

            // During the test the desktop is 1440x1080 on the 1920x1080 signal, with scaling 3 and
            // GPU stretching. SetNative returns to 1920x1080 with scaling 1, and the saved mode
            // stays 1920x1080 @ 144.
            r = Run("--stretchtest", "1440", "1080");
            Assert.Contains("SetStretched(1440x1080) -> OK", r);
            Assert.Contains("during: desktop 1440x1080 signal 1920x1080 @ 144.00 scaling 3 gpuStretched=True", r);
            Assert.Contains("SetNative -> OK", r);
            Assert.Contains("after: desktop 1920x1080 signal 1920x1080 @ 144.00 scaling 1", r);
            Assert.Equal("1920x1080 @ 144", Display.Saved().ToString());
        }
    }
}
