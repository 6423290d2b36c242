using System;
using System.IO;
using System.Linq;
using Xunit;
using ZeroDrag.Core;
using ZeroDrag.Native;

namespace ZeroDrag.Tests
{
    // Each test on a fresh stand-in state: one monitor at 1920x1080 @ 144 without 1440x1080 or 1600x1080.
    public class DisplayTests : IDisposable
    {
        /// <summary>
        /// The caller's ZD_STUBS_STATE, which Dispose puts back. A null value here clears the
        /// variable again.
        /// </summary>
        readonly string old = Environment.GetEnvironmentVariable("ZD_STUBS_STATE");
        /// <summary>
        /// A GUID-named folder, so each test instance gets its own empty state.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zd-display-" + Guid.NewGuid().ToString("N"));

        public DisplayTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", dir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("ZD_STUBS_STATE", old);
            Directory.Delete(dir, true);
        }

        string Custom => Path.Combine(dir, "custom-modes");

        [Fact]
        public void The_gpu_custom_mode_is_added_only_when_Windows_refuses_the_size()
        {
            // With "nvidia" in gpus, 1280x960 is a size Windows takes, so no custom mode is
            // written. 1440x1080 first gives MaxHz 0, meaning no mode of that size. After
            // SetStretched it gets a custom mode at the current 144 Hz.
            File.WriteAllText(Path.Combine(dir, "gpus"), "nvidia\n");
            Assert.Null(Display.SetStretched(1280, 960));
            Assert.False(File.Exists(Custom));

            Assert.Equal(0, Display.MaxHz(1440, 1080));
            Assert.Null(Display.SetStretched(1440, 1080));
            Assert.Equal(new[] { "1440 1080 144" }, File.ReadAllLines(Custom));
            Assert.Equal("1440x1080", Display.State().Desktop);
            Assert.Equal(144, Display.MaxHz(1440, 1080));

            // AMD finds its display by the desktop's GDI name.
            File.WriteAllText(Path.Combine(dir, "gpus"), "amd\n");
            Assert.Null(Display.SetStretched(1600, 1080));
            Assert.Equal("1600 1080 144", File.ReadAllLines(Custom).Last());

            // Neither card: a message saying why, and the desktop left as it was.
            File.WriteAllText(Path.Combine(dir, "gpus"), "");
            // With an empty gpus file no vendor route is left. SetStretched returns an error
            // naming the size instead of null, the desktop stays at the 1600x1080 set above, and
            // custom-modes keeps its two lines.
            string err = Display.SetStretched(1280, 1080);
            Assert.Contains("1280x1080", err);
            Assert.Contains("custom resolution", err);
            Assert.Equal("1600x1080", Display.State().Desktop);
            Assert.Equal(2, File.ReadAllLines(Custom).Length);
        }

        // Desktop w x h on the current signal at a scaling, applied through Ccd as Windows' display settings would.
        static void Apply(uint w, uint h, uint scaling)
        {
            // Query fills the path and mode arrays, and the path's source modeInfoIdx picks the
            // mode entry that holds the desktop size. Set with SDC_USE_SUPPLIED_DISPLAY_CONFIG |
            // SDC_APPLY commits those edited arrays. 0 is success.
            Assert.Equal(0, Ccd.Query(out Ccd.PATH_INFO[] paths, out Ccd.MODE_INFO[] modes));
            modes[paths[0].source.modeInfoIdx].sourceMode.width = w;
            modes[paths[0].source.modeInfoIdx].sourceMode.height = h;
            paths[0].target.scaling = scaling;
            Assert.Equal(0, Ccd.Set(paths, modes, Ccd.SDC_USE_SUPPLIED_DISPLAY_CONFIG | Ccd.SDC_APPLY));
        }

        [Fact]
        public void MaxHz_takes_the_highest_refresh_of_distinct_modes_and_GpuStretched_needs_a_smaller_stretched_desktop()
        {
            // 144 appears twice, so MaxHz gives 144 and Modes lists 1440x1080 only at 60, 120 and
            // 144: three entries. 1440x1050 has no line, so MaxHz gives 0.
            File.WriteAllText(Custom, "1440 1080 60\n1440 1080 144\n1440 1080 120\n1440 1080 144\n");
            Assert.Equal(144, Display.MaxHz(1440, 1080));
            Assert.Equal(0, Display.MaxHz(1440, 1050));
            var modes = Display.Modes();
            Assert.Equal(modes.Count, modes.Select(m => (m.Width, m.Height, m.Hz)).Distinct().Count());
            Assert.Equal(3, modes.Count(m => m.Width == 1440 && m.Height == 1080));

            // A smaller desktop under aspect scaling is not GPU-stretched. A stretched desktop
            // that equals the 1920x1080 signal is not either, because it is not smaller.
            Apply(1440, 1080, Ccd.SCALING_ASPECT);
            StretchState s = Display.State();
            Assert.Equal("1440x1080", s.Desktop);
            // Hz is a double, compared to 2 decimal places.
            Assert.Equal(144, s.Hz, 2);
            Assert.False(s.GpuStretched);
            Apply(1920, 1080, Ccd.SCALING_STRETCHED);
            Assert.False(Display.State().GpuStretched);
        }
    }
}
