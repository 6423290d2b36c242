using System;
using System.IO;
using Xunit;
using ZeroDrag.Core;
using ZeroDrag.Native;

namespace ZeroDrag.Tests
{
    // Each test runs on a fresh stand-in state folder and without potato.json.
    public class PotatoTests : IDisposable
    {
        const uint Bias = 0x00738E8F, Quality = 0x00CE2691, Vsync = 0x00A879CF, Auto = 0x00638E8F;
        readonly string _old = Environment.GetEnvironmentVariable("ZD_STUBS_STATE");
        readonly string _dir = Path.Combine(Path.GetTempPath(), "zd-potato-" + Guid.NewGuid().ToString("N"));
        static string Backup => Path.Combine(Paths.Folder, "potato.json");

        public PotatoTests()
        {
            Directory.CreateDirectory(_dir);
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", _dir);
            File.Delete(Backup);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", _old);
            File.Delete(Backup);
            Directory.Delete(_dir, true);
        }

        void State(string file, string text) { File.WriteAllText(Path.Combine(_dir, file), text); }

        // A user profile for the game: quality and an FPS cap of its own, vsync at the driver's value.
        void SeedProfile(string bias)
        {
            State("nvdrs", "P\tROB RUN\nA\tROB RUN.exe\tROB RUN\nS\t0x00CE2691\t10\t1\t-\nS\t0x00A879CF\t5\t0\t5\nS\t0x10835002\t60\t1\t-\n"
                + (bias == null ? "" : "S\t0x00738E8F\t" + bias + "\t1\t-\n"));
        }

        static NvDrs.Dword Get(string exe, uint id, out string profile)
        {
            using (var d = new NvDrs())
            {
                IntPtr p = d.FindProfileForApp(exe, out profile);
                return p == IntPtr.Zero ? default(NvDrs.Dword) : d.GetDword(p, id);
            }
        }

        [Fact]
        public void Off_deletes_the_profile_Potato_created_and_puts_the_originals_back_on_an_existing_one()
        {
            Assert.Null(Potato.Apply(PotatoLevel.Light));
            Assert.Null(Potato.Apply(PotatoLevel.Off));
            Get("rob run.exe", Bias, out string name);
            Assert.Null(name);

            SeedProfile("0xFFFFFFF8");
            Assert.Null(Potato.Apply(PotatoLevel.Light));
            Assert.Null(Potato.Apply(PotatoLevel.Full)); // a second level keeps the first originals
            Assert.Equal(20u, Get("rob run.exe", Quality, out name).Value);
            Assert.Null(Potato.Apply(PotatoLevel.Off));
            Assert.Equal(PotatoLevel.Off, Potato.Read().Level);
            NvDrs.Dword q = Get("rob run.exe", Quality, out _), v = Get("rob run.exe", Vsync, out _), b = Get("rob run.exe", Bias, out _);
            Assert.True(q.UserSetHere);
            Assert.Equal(10u, q.Value);
            Assert.Equal(0xFFFFFFF8u, b.Value);
            Assert.True(v.Found && v.IsPredefined && v.Value == 5);
            Assert.False(Get("rob run.exe", Auto, out _).Found);
            Assert.Equal(0, JsonFile.Load<PotatoBackup>("potato.json").Level);
        }

        [Fact]
        public void Read_maps_the_profiles_own_bias_to_a_level_and_a_negative_or_inherited_bias_to_Off()
        {
            foreach (var c in new[] { ("8", PotatoLevel.Light), ("40", PotatoLevel.Medium), ("96", PotatoLevel.Full), ("0", PotatoLevel.Off), ("0xFFFFFFF8", PotatoLevel.Off) })
            {
                SeedProfile(c.Item1);
                Assert.Equal(c.Item2, Potato.Read().Level);
            }
            SeedProfile("8");
            Assert.Contains("\"ROB RUN\", texture LOD bias +1", Potato.Read().Detail);
            State("nvdrs", "P\tROB RUN\nA\trob run.exe\t\nS\t0x00738E8F\t120\t0\t120\n"); // the driver's own value
            Assert.Equal(PotatoLevel.Off, Potato.Read().Level);
        }

        [Fact]
        public void Apply_reports_no_card_and_the_drivers_refusals_with_the_driver_tip()
        {
            State("gpus", "amd\n");
            Assert.StartsWith("Potato mode needs an NVIDIA graphics card", Potato.Apply(PotatoLevel.Light));
            File.Delete(Path.Combine(_dir, "gpus"));

            // A profile with our name but without the game: the driver refuses a second one.
            State("nvdrs", "P\tROB RUN (ZeroDrag Potato)\n");
            string e = Potato.Apply(PotatoLevel.Medium);
            Assert.Contains("Couldn't create the NVIDIA profile (-164)", e);
            Assert.Contains("out-of-date NVIDIA driver", e);

            // The driver can't write its database: nothing is saved and the backup stays empty.
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", Path.Combine(_dir, "nvdrs", "sub"));
            e = Potato.Apply(PotatoLevel.Light);
            Assert.StartsWith("Couldn't save the NVIDIA settings (-1).", e);
            Assert.Contains("out-of-date NVIDIA driver", e);
            Assert.Equal(0, JsonFile.Load<PotatoBackup>("potato.json").Level);
        }

        [Fact]
        public void GpuRes_reports_each_drivers_refusals_and_the_AMD_display_not_showing_the_desktop()
        {
            var native = new DisplayMode { Width = 1920, Height = 1080, Hz = 144 };
            State("gpus", "nvidia\namd\n");
            Assert.Equal("Your NVIDIA driver refused 2560x1440 (NVAPI -5).", GpuRes.NvidiaAddScaledMode(2560, 1440, native));
            Assert.Equal("Couldn't find the AMD display showing your desktop.", GpuRes.AmdAddScaledMode(1440, 1080, native, @"\\.\DISPLAY2"));
            Assert.Equal("Your AMD driver refused 3840x2160 (ADL -3).", GpuRes.AmdAddScaledMode(3840, 2160, native, @"\\.\DISPLAY1"));
            Assert.False(File.Exists(Path.Combine(_dir, "custom-modes")));
        }
    }
}
