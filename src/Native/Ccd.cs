/*
 * Wraps the Windows display-configuration API. Query reads the active paths and modes in two
 * steps: first the buffer sizes, then the contents. Set hands a pair of arrays, possibly edited,
 * back to SetDisplayConfig with SDC_ flags chosen by the caller. PrimaryPath picks the path whose
 * source mode sits at the desktop origin. A path refers to its modes by index into the modes array
 * through modeInfoIdx, so the two arrays from Query must be kept together and in the same order.
 */
using System;
using System.Runtime.InteropServices;

namespace ZeroDrag.Native
{
    // Display configuration (QueryDisplayConfig / SetDisplayConfig) — the public way to
    // change which resolutions, scaling mode and refresh rate Windows offers.
    internal static class Ccd
    {
        /// <summary>
        /// Limits queries to paths that are currently driving a display. Query uses it for both the
        /// size call and the read, so the counts describe the same set.
        /// </summary>
        public const uint QDC_ONLY_ACTIVE_PATHS = 0x00000002;

        /// <summary>
        /// SDC_ values are bits meant to be ORed together. For example, SDC_VALIDATE |
        /// SDC_USE_SUPPLIED_DISPLAY_CONFIG only checks the supplied arrays, SDC_APPLY in its place
        /// makes the change, and adding SDC_SAVE_TO_DATABASE persists it.
        /// </summary>
        public const uint SDC_USE_SUPPLIED_DISPLAY_CONFIG = 0x00000020;
        public const uint SDC_VALIDATE = 0x00000040;
        public const uint SDC_APPLY = 0x00000080;
        public const uint SDC_SAVE_TO_DATABASE = 0x00000200;
        public const uint SDC_ALLOW_CHANGES = 0x00000400;

        /// <summary>
        /// Values for PATH_TARGET_INFO.scaling.
        /// </summary>
        public const uint SCALING_IDENTITY = 1;
        public const uint SCALING_CENTERED = 2;
        public const uint SCALING_STRETCHED = 3;
        public const uint SCALING_ASPECT = 4;
        public const uint SCALING_PREFERRED = 128;

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint Low;
            public int High;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RATIONAL
        {
            public uint Num;
            public uint Den;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct REGION
        {
            public uint cx;
            public uint cy;
        }

        // Struct sizes are load-bearing — a wrong size makes SetDisplayConfig fail with
        // ERROR_INVALID_PARAMETER. These match the documented 64-byte MODE_INFO union.
        [StructLayout(LayoutKind.Sequential)]
        public struct VIDEO_SIGNAL_INFO
        {
            public ulong pixelRate;
            public RATIONAL hSyncFreq;
            public RATIONAL vSyncFreq;
            public REGION activeSize;
            public REGION totalSize;
            public uint videoStandard;
            public uint scanLineOrdering;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct SOURCE_MODE
        {
            public uint width;
            public uint height;
            public uint pixelFormat;
            public int x;
            public int y;
        }

        /// <summary>
        /// targetMode and sourceMode share offset 16, so only the member that matches infoType
        /// holds meaningful data. PrimaryPath reads sourceMode only after checking that infoType is
        /// 1.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 64)]
        public struct MODE_INFO
        {
            [FieldOffset(0)] public uint infoType;
            [FieldOffset(4)] public uint id;
            [FieldOffset(8)] public LUID adapterId;
            [FieldOffset(16)] public VIDEO_SIGNAL_INFO targetMode;
            [FieldOffset(16)] public SOURCE_MODE sourceMode;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PATH_SOURCE_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint statusFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PATH_TARGET_INFO
        {
            public LUID adapterId;
            public uint id;
            public uint modeInfoIdx;
            public uint outputTechnology;
            public uint rotation;
            public uint scaling;
            public RATIONAL refreshRate;
            public uint scanLineOrdering;
            public int targetAvailable; // BOOL
            public uint statusFlags;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct PATH_INFO
        {
            public PATH_SOURCE_INFO source;
            public PATH_TARGET_INFO target;
            public uint flags;
        }

        [DllImport("user32.dll")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint numPaths, out uint numModes);

        [DllImport("user32.dll")]
        private static extern int QueryDisplayConfig(uint flags, ref uint numPaths,
            [Out] PATH_INFO[] paths, ref uint numModes, [Out] MODE_INFO[] modes, IntPtr topology);

        [DllImport("user32.dll")]
        private static extern int SetDisplayConfig(uint numPaths, [In] PATH_INFO[] paths,
            uint numModes, [In] MODE_INFO[] modes, uint flags);

        /// <summary>Reads the active display configuration. User-mode path; no admin needed.</summary>
        public static int Query(out PATH_INFO[] paths, out MODE_INFO[] modes)
        {
            paths = null;
            modes = null;
            // This first call only reports how many entries to allocate. A nonzero Win32 error is
            // returned unchanged, with both out arrays left null.
            int err = GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint numPaths, out uint numModes);
            if (err != 0) return err;

            paths = new PATH_INFO[numPaths];
            modes = new MODE_INFO[numModes];
            // numPaths and numModes are in/out: they go in as the array lengths and come back as
            // the number of entries actually written, which can be smaller.
            err = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref numPaths, paths, ref numModes, modes, IntPtr.Zero);
            if (err == 0)
            {
                // Trimming to the returned counts keeps unused default entries out of the arrays,
                // so Set later submits exactly what Windows reported. On failure the arrays keep
                // their first sizes and the error code is returned.
                Array.Resize(ref paths, (int)numPaths);
                Array.Resize(ref modes, (int)numModes);
            }
            return err;
        }

        /// <summary>Applies a configuration. Flags pick validate vs apply vs save-to-database.</summary>
        public static int Set(PATH_INFO[] paths, MODE_INFO[] modes, uint flags)
        {
            // The counts come from the array lengths, so each array must hold exactly the entries
            // to submit. A null array throws before the native call is made.
            return SetDisplayConfig((uint)paths.Length, paths, (uint)modes.Length, modes, flags);
        }

        /// <summary>The path driving the display showing the desktop (GDI position 0,0).</summary>
        public static int PrimaryPath(PATH_INFO[] paths, MODE_INFO[] modes)
        {
            for (int i = 0; i < paths.Length; i++)
            {
                // modeInfoIdx indexes into modes. The bounds check skips any path whose index is
                // not inside the array.
                uint m = paths[i].source.modeInfoIdx;
                if (m < modes.Length && modes[m].infoType == 1 /* source */ &&
                    modes[m].sourceMode.x == 0 && modes[m].sourceMode.y == 0)
                    return i;
            }
            // When no source sits at 0,0 the first path is used; -1 means there are no active
            // paths.
            return paths.Length > 0 ? 0 : -1;
        }
    }
}
