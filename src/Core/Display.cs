/*
 * Reads and changes the primary display: its mode list through EnumDisplaySettingsW, and its
 * desktop size, refresh and scaling through the Ccd display-config calls. State reports whether a
 * desktop smaller than the signal is being stretched by the GPU. SetStretched and SetNative
 * rewrite the primary path's source mode and scaling through Set, which validates the
 * configuration before it applies and saves it. When validation refuses a stretched size,
 * SetStretched has GpuRes add it as a custom mode and then tries once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZeroDrag.Native;

namespace ZeroDrag.Core
{
    // The primary display: its modes (EnumDisplaySettingsW), and its desktop size and scaling
    // through Windows' display config (Ccd), with GpuRes' custom modes where Windows refuses a size.
    public static class Display
    {
        /// <summary>
        /// Mode numbers for EnumDisplaySettingsW: -1 reads the mode in use, -2 the one saved in the
        /// registry, and 0 upward walks the list.
        /// </summary>
        private const int ENUM_CURRENT_SETTINGS = -1;
        private const int ENUM_REGISTRY_SETTINGS = -2;
        /// <summary>
        /// The StateFlags bit that marks the output showing the primary desktop.
        /// </summary>
        private const int DISPLAY_DEVICE_PRIMARY_DEVICE = 4;

        /// <summary>
        /// Field order and sizes follow the Win32 DEVMODEW layout so it marshals in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DISPLAY_DEVICE
        {
            public int cb;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
            public int StateFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettingsW(string deviceName, int modeNum, ref DEVMODE dm);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplayDevicesW(string device, uint devNum, ref DISPLAY_DEVICE dd, uint flags);

        // A null device name is the primary display.
        private static DisplayMode Mode(int modeNum)
        {
            // dmSize has to be filled in before the call so Windows knows how large a structure it
            // was given.
            var dm = new DEVMODE { dmSize = (short)Marshal.SizeOf(typeof(DEVMODE)) };
            // False past the end of the list gives null, which is what ends the loop in Modes.
            if (!EnumDisplaySettingsW(null, modeNum, ref dm)) return null;
            return new DisplayMode { Width = dm.dmPelsWidth, Height = dm.dmPelsHeight, Hz = dm.dmDisplayFrequency };
        }

        public static DisplayMode Current() => Mode(ENUM_CURRENT_SETTINGS);

        public static DisplayMode Saved() => Mode(ENUM_REGISTRY_SETTINGS);

        // Windows lists a mode once per colour depth and output; each size and refresh counts once.
        public static List<DisplayMode> Modes()
        {
            var list = new List<DisplayMode>();
            // Mode numbers are tried from 0 until Mode returns null, and every new mode is checked
            // against all the modes already kept.
            for (int i = 0; Mode(i) is DisplayMode m; i++)
                if (!list.Any(x => x.Width == m.Width && x.Height == m.Height && x.Hz == m.Hz)) list.Add(m);
            return list;
        }

        /// <summary>
        /// Highest refresh listed for exactly w x h, or 0 when the size isn't listed; e.g.
        /// 1920x1080 listed at 60 and 144 gives 144. Each call lists every mode again.
        /// </summary>
        public static int MaxHz(int w, int h) =>
            Modes().Where(m => m.Width == w && m.Height == h).Select(m => m.Hz).DefaultIfEmpty(0).Max();

        // The GDI name (\\.\DISPLAYn) of the adapter output showing the desktop, or null.
        private static string GdiName()
        {
            // Adapters are walked from 0 until the call fails, and the first output flagged
            // primary is used.
            for (uint i = 0; ; i++)
            {
                // cb carries the structure size, as the call requires.
                var dd = new DISPLAY_DEVICE { cb = Marshal.SizeOf(typeof(DISPLAY_DEVICE)) };
                if (!EnumDisplayDevicesW(null, i, ref dd, 0)) return null;
                if ((dd.StateFlags & DISPLAY_DEVICE_PRIMARY_DEVICE) != 0) return dd.DeviceName;
            }
        }

        // The active configuration and its primary path, with both its mode indexes in range; -1 when unreadable.
        private static int Primary(out Ccd.PATH_INFO[] paths, out Ccd.MODE_INFO[] modes)
        {
            // Any nonzero result from Ccd.Query is treated as unreadable.
            if (Ccd.Query(out paths, out modes) != 0) return -1;
            int p = Ccd.PrimaryPath(paths, modes);
            // Both mode indexes are checked against the array so State and Set never read past
            // modes with an index Windows returned.
            return p >= 0 && paths[p].source.modeInfoIdx < modes.Length && paths[p].target.modeInfoIdx < modes.Length ? p : -1;
        }

        /// <summary>
        /// Refresh from the vertical sync fraction, e.g. 59940/1000 gives 59.94; a zero denominator
        /// gives 0 instead of a division by zero.
        /// </summary>
        private static double Hz(Ccd.VIDEO_SIGNAL_INFO t) => t.vSyncFreq.Den == 0 ? 0 : (double)t.vSyncFreq.Num / t.vSyncFreq.Den;

        public static StretchState State()
        {
            // Null when the configuration or its primary path can't be read.
            int p = Primary(out Ccd.PATH_INFO[] paths, out Ccd.MODE_INFO[] modes);
            if (p < 0) return null;
            Ccd.SOURCE_MODE s = modes[paths[p].source.modeInfoIdx].sourceMode;
            Ccd.VIDEO_SIGNAL_INFO t = modes[paths[p].target.modeInfoIdx].targetMode;
            uint scaling = paths[p].target.scaling;
            // Smaller means not larger on either side and smaller on at least one, e.g. 1440x1080
            // on a 1920x1080 signal; an equal or wider desktop doesn't count as stretched.
            bool smaller = s.width <= t.activeSize.cx && s.height <= t.activeSize.cy &&
                (s.width < t.activeSize.cx || s.height < t.activeSize.cy);
            return new StretchState
            {
                Desktop = $"{s.width}x{s.height}",
                TargetW = (int)t.activeSize.cx,
                TargetH = (int)t.activeSize.cy,
                Hz = Hz(t),
                Scaling = scaling,
                GpuStretched = smaller && scaling == Ccd.SCALING_STRETCHED
            };
        }

        // The primary path's desktop to w x h (0 x 0: the signal's own size) at the given scaling,
        // validated, then applied and saved. refused: Windows' validation turned it down.
        private static string Set(int w, int h, uint scaling, out DisplayMode signal, out bool refused)
        {
            // With an unreadable configuration, signal stays null and refused stays false, so
            // SetStretched returns the error without trying GpuRes.
            signal = null;
            refused = false;
            int p = Primary(out Ccd.PATH_INFO[] paths, out Ccd.MODE_INFO[] modes);
            if (p < 0) return "Couldn't read your display configuration.";
            uint si = paths[p].source.modeInfoIdx;
            Ccd.VIDEO_SIGNAL_INFO t = modes[paths[p].target.modeInfoIdx].targetMode;
            // The signal is the target's active size, with its refresh rounded to whole hertz,
            // e.g. 59.94 becomes 60.
            signal = new DisplayMode { Width = (int)t.activeSize.cx, Height = (int)t.activeSize.cy, Hz = (int)Math.Round(Hz(t)) };
            // A width of 0 means native size, as SetNative asks: the desktop takes the signal's
            // size.
            if (w == 0) { w = signal.Width; h = signal.Height; }
            // The edits stay in the local arrays until they are passed to Ccd.Set.
            modes[si].sourceMode.width = (uint)w;
            modes[si].sourceMode.height = (uint)h;
            paths[p].target.scaling = scaling;
            // This pass only validates, so a refused size is reported as refused before anything
            // is applied.
            int r = Ccd.Set(paths, modes, Ccd.SDC_USE_SUPPLIED_DISPLAY_CONFIG | Ccd.SDC_VALIDATE);
            if (r != 0)
            {
                refused = true;
                return $"Windows refused {w}x{h} on this display (error {r}).";
            }
            // Apply and save to the database; a failure here isn't marked refused, so SetStretched
            // doesn't try a custom mode for it.
            r = Ccd.Set(paths, modes, Ccd.SDC_USE_SUPPLIED_DISPLAY_CONFIG | Ccd.SDC_APPLY | Ccd.SDC_SAVE_TO_DATABASE);
            // The log records the size, the scaling, the signal and the raw result code.
            Log.Info($"Display {w}x{h} scaling {scaling} on {signal}: {r}");
            return r == 0 ? null : $"Windows couldn't switch to {w}x{h} (error {r}).";
        }

        public static string SetStretched(int w, int h)
        {
            // Zero or negative sizes are turned away here, since Set reads a zero width as native.
            if (w <= 0 || h <= 0) return "Pick a width and height above zero.";
            string err = Set(w, h, Ccd.SCALING_STRETCHED, out DisplayMode signal, out bool refused);
            // Only a validation refusal moves on to the custom-mode route; success or any other
            // error is returned as it is.
            if (!refused) return err;
            bool nv = GpuRes.HasNvidia;
            // With an NVIDIA driver the NVIDIA route is used, otherwise the AMD one, which also
            // gets the primary output's GDI name, and that name may be null.
            string gpu = nv ? GpuRes.NvidiaAddScaledMode(w, h, signal) : GpuRes.AmdAddScaledMode(w, h, signal, GdiName());
            // A null result from GpuRes means the mode was added.
            if (gpu != null)
                return $"Windows doesn't offer {w}x{h} on this display, and {(nv ? "" : "with no NVIDIA driver here ")}it couldn't be added as a custom resolution: {gpu}";
            // Set reads the configuration again, so the second attempt validates against the
            // configuration as it stands after the custom mode was added.
            err = Set(w, h, Ccd.SCALING_STRETCHED, out signal, out refused);
            return refused ? $"{w}x{h} was added as a custom resolution, but {err}" : err;
        }

        /// <summary>
        /// The native desktop size with the preferred scaling; an error comes back as the message,
        /// and both out values are dropped.
        /// </summary>
        public static string SetNative() => Set(0, 0, Ccd.SCALING_PREFERRED, out _, out _);
    }
}
