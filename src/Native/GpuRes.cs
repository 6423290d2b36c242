/*
 * Adds a custom resolution through the GPU vendor's driver library and returns null on success or
 * a message for the user on failure. The NVIDIA path resolves NvAPI functions at run time through
 * nvapi_QueryInterface and reads the timing of the native mode on the GDI primary display. It then
 * submits the requested size with that timing as a trial before saving it. The AMD path opens an
 * ADL context, finds adapters whose display name matches the given GDI name, and adds the mode on
 * the first connected, mapped display. HasNvidia and HasAmd only probe whether each library
 * initializes.
 */
using System;
using System.Runtime.InteropServices;
using ZeroDrag.Core;

namespace ZeroDrag.Native
{
    // Custom-resolution escape hatch for GPUs where Windows' display config refuses.
    internal static class GpuRes
    {
        // ---------------------------------------------------------------- NVIDIA NvAPI

        [StructLayout(LayoutKind.Sequential)]
        private struct NV_TIMINGEXT
        {
            public uint flag;
            public ushort rr;
            public uint rrx1k;
            public uint aspect;
            public ushort rep;
            public uint status;
            /// <summary>
            /// Callers create this as a 40-byte array, matching SizeConst; each NV_TIMING below is
            /// built with name = new byte[40].
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] name;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct NV_TIMING
        {
            public ushort HVisible;
            public ushort HBorder;
            public ushort HFrontPorch;
            public ushort HSyncWidth;
            public ushort HTotal;
            public byte HSyncPol;
            public ushort VVisible;
            public ushort VBorder;
            public ushort VFrontPorch;
            public ushort VSyncWidth;
            public ushort VTotal;
            public byte VSyncPol;
            public ushort interlaced;
            public uint pclk;
            public NV_TIMINGEXT etc;
        }

        /// <summary>
        /// Request for the timing call: the native mode's size and refresh rate plus a type
        /// selector. version is built with Ver, so it carries this struct's marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NV_TIMING_INPUT
        {
            public uint version;
            public uint width;
            public uint height;
            public float rr;
            public uint flag0;
            public uint flag1;
            public uint flag2;
            public int type; // NV_TIMING_OVERRIDE
        }

        /// <summary>
        /// width and height carry the requested desktop size, while timing is filled with the
        /// timing read for the native mode.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NV_CUSTOM_DISPLAY
        {
            public uint version;
            public uint width;
            public uint height;
            public uint depth;
            public int colorFormat; // NV_FORMAT
            public float srcX, srcY, srcW, srcH;
            public float xRatio, yRatio;
            public NV_TIMING timing;
            public uint hwModeSetOnly;
        }

        /// <summary>
        /// Delegate signatures for the functions fetched by Fn. Each ids argument is passed by ref,
        /// so native code receives a pointer to the first display id, and count says how many ids
        /// there are (1 in every call here).
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int PrimaryIdFn(out uint displayId);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetTimingFn(uint displayId, ref NV_TIMING_INPUT input, ref NV_TIMING timing);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int TryCustomFn(ref uint displayIds, uint count, ref NV_CUSTOM_DISPLAY cd);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SaveCustomFn(ref uint displayIds, uint count, uint outputOnly, uint monitorOnly);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int RevertFn(ref uint displayIds, uint count);

        // nvapi's interface table.
        private const uint ID_Initialize = 0x0150E828;
        private const uint ID_GetGDIPrimaryDisplayId = 0x1E9D8A31;
        private const uint ID_GetTiming = 0x175167E9;
        private const uint ID_TryCustomDisplay = 0x1F7DB630;
        private const uint ID_SaveCustomDisplay = 0x49882876;
        private const uint ID_RevertCustomDisplayTrial = 0xCBBD40F0;

        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "nvapi_QueryInterface")]
        private static extern IntPtr NvQuery(uint id);

        /// <summary>
        /// Resolves a function from its interface id. A zero pointer means the driver doesn't
        /// export that function, and it comes back as null, which callers check before invoking.
        /// </summary>
        private static T Fn<T>(uint id) where T : class
        {
            IntPtr p = NvQuery(id);
            return p == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(p, typeof(T)) as T;
        }

        // NVAPI structs carry their own version, encoded as sizeof | (version << 16).
        private static uint Ver<T>(uint v)
        {
            // Example: NV_TIMING_INPUT marshals as eight 4-byte fields, or 32 bytes, so
            // Ver<NV_TIMING_INPUT>(1) gives 32 | 0x10000 = 0x10020.
            return (uint)Marshal.SizeOf(typeof(T)) | (v << 16);
        }

        public static bool HasNvidia
        {
            get
            {
                // Initialization doubles as the probe. A missing nvapi64.dll throws
                // DllNotFoundException, which is caught here as false, and a nonzero status also
                // reads as false.
                try { var init = Fn<InitFn>(ID_Initialize); return init != null && init() == 0; }
                catch { return false; }
            }
        }

        public static string NvidiaAddScaledMode(int w, int h, DisplayMode native)
        {
            try
            {
                // Initialize runs on every call, so this method works whether or not HasNvidia was
                // read first.
                var init = Fn<InitFn>(ID_Initialize);
                if (init == null || init() != 0) return "NVIDIA driver not available.";

                var getPrimary = Fn<PrimaryIdFn>(ID_GetGDIPrimaryDisplayId);
                var getTiming = Fn<GetTimingFn>(ID_GetTiming);
                var tryCustom = Fn<TryCustomFn>(ID_TryCustomDisplay);
                var saveCustom = Fn<SaveCustomFn>(ID_SaveCustomDisplay);
                var revert = Fn<RevertFn>(ID_RevertCustomDisplayTrial);
                // revert is left out of this check because it is only used for cleanup and is
                // invoked with ?. below.
                if (getPrimary == null || getTiming == null || tryCustom == null || saveCustom == null)
                    return "This NVIDIA driver doesn't support custom resolutions.";

                int r = getPrimary(out uint displayId);
                if (r != 0) return $"Couldn't find the main NVIDIA display (NVAPI {r}).";

                // A fresh timing struct with its name buffer allocated, so it can be marshalled in
                // both directions.
                var timing = new NV_TIMING { etc = new NV_TIMINGEXT { name = new byte[40] } };
                var input = new NV_TIMING_INPUT { version = Ver<NV_TIMING_INPUT>(1), width = (uint)native.Width, height = (uint)native.Height, rr = native.Hz, type = 0 };
                r = getTiming(displayId, ref input, ref timing); // NVAPI timing
                // The first request is accepted only if it succeeds and reports a visible width
                // equal to the native width. Otherwise the query is repeated with type 1 on a
                // fresh struct, and only a failure of that second call is reported.
                if (r != 0 || timing.HVisible != native.Width)
                {
                    input.type = 1; // fallback
                    timing = new NV_TIMING { etc = new NV_TIMINGEXT { name = new byte[40] } };
                    r = getTiming(displayId, ref input, ref timing);
                    if (r != 0) return $"Couldn't read your monitor's timing (NVAPI {r}).";
                }
                Log.Info($"NV timing {timing.HVisible}x{timing.VVisible} total {timing.HTotal}x{timing.VTotal} pclk {timing.pclk} rr {timing.etc.rr} rrx1k {timing.etc.rrx1k}");

                // The timing, including its visible size, stays that of the native mode. Only
                // width and height take the requested size; for example, w=1440 and h=1080 on a
                // 1920x1080 native mode keep HVisible at 1920.
                var cd = new NV_CUSTOM_DISPLAY
                {
                    version = Ver<NV_CUSTOM_DISPLAY>(1),
                    width = (uint)w,
                    height = (uint)h,
                    depth = 32,
                    colorFormat = 0, // NV_FORMAT_UNKNOWN — keep the desktop's own format
                    srcX = 0, srcY = 0, srcW = 1, srcH = 1,
                    xRatio = 1, yRatio = 1,
                    timing = timing,
                    hwModeSetOnly = 0
                };

                // ids is reset from displayId before each by-ref call, so every call receives the
                // original id whatever an earlier call wrote back into it.
                uint ids = displayId;
                // The mode is tried first. On refusal a revert is attempted if the driver exported
                // one, and any exception from it is swallowed so the driver's status still reaches
                // the returned message.
                r = tryCustom(ref ids, 1, ref cd);
                if (r != 0)
                {
                    try { ids = displayId; revert?.Invoke(ref ids, 1); } catch { }
                    return $"Your NVIDIA driver refused {w}x{h} (NVAPI {r}).";
                }

                ids = displayId;
                r = saveCustom(ref ids, 1, 1, 1); // save for output and monitor
                // A failed save also attempts the revert before reporting the status.
                if (r != 0)
                {
                    try { ids = displayId; revert?.Invoke(ref ids, 1); } catch { }
                    return $"Couldn't save {w}x{h} as a custom resolution (NVAPI {r}).";
                }

                Log.Info($"NVIDIA custom scaled mode {w}x{h} saved");
                // null signals success; every failure path returns text meant for display.
                return null;
            }
            catch (DllNotFoundException) { return "NVIDIA driver not available."; }
            catch (Exception ex) { Log.Error("NVIDIA custom res", ex); return "NVIDIA custom resolution failed: " + ex.Message; }
        }

        // ---------------------------------------------------------------- AMD ADL

        private const string Adl = "atiadlxx.dll";

        /// <summary>
        /// StdCall callback through which ADL allocates the buffers it hands back, such as the
        /// display list. Those buffers are released here with FreeHGlobal, matching the
        /// AllocHGlobal in Alloc.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr AllocCallback(int size);

        /// <summary>
        /// The adapter buffer is walked in steps of Marshal.SizeOf(AdapterInfo), so this layout
        /// must match ADL's record size for every entry after the first to be read at the right
        /// offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct AdapterInfo
        {
            public int iSize;
            public int iAdapterIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strUDID;
            public int iBusNumber;
            public int iDeviceNumber;
            public int iFunctionNumber;
            public int iVendorID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strAdapterName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strDisplayName;
            public int iPresent;
            public int iExist;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strDriverPath;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strDriverPathExt;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strPNPString;
            public int iOSDisplayIndex;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ADLDisplayID
        {
            public int iDisplayLogicalIndex;
            public int iDisplayPhysicalIndex;
            public int iDisplayLogicalAdapterIndex;
            public int iDisplayPhysicalAdapterIndex;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct ADLDisplayInfo
        {
            public ADLDisplayID displayID;
            public int iDisplayControllerIndex;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string strDisplayManufacturerName;
            public int iDisplayType;
            public int iDisplayOutputType;
            public int iDisplayConnector;
            public int iDisplayInfoMask;
            public int iDisplayInfoValue;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ADLCustomMode
        {
            public int iFlags;
            public int iModeWidth;
            public int iModeHeight;
            public int iBaseModeWidth;
            public int iBaseModeHeight;
            public int iRefreshRate;
        }

        [DllImport(Adl)] private static extern int ADL_Main_Control_Create(AllocCallback callback, int enumConnectedAdapters);
        [DllImport(Adl)] private static extern int ADL_Main_Control_Destroy();
        [DllImport(Adl)] private static extern int ADL_Adapter_NumberOfAdapters_Get(ref int count);
        [DllImport(Adl)] private static extern int ADL_Adapter_AdapterInfo_Get(IntPtr info, int size);
        [DllImport(Adl)] private static extern int ADL_Display_DisplayInfo_Get(int adapterIndex, ref int numDisplays, out IntPtr info, int forceDetect);
        [DllImport(Adl)] private static extern int ADL_Display_CustomizedMode_Validate(int adapterIndex, ADLDisplayID displayID, ADLCustomMode mode, ref int valid);
        [DllImport(Adl)] private static extern int ADL_Display_CustomizedMode_Add(int adapterIndex, ADLDisplayID displayID, ADLCustomMode mode);

        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays reachable and is not
        /// collected between calls.
        /// </summary>
        private static readonly AllocCallback Alloc = size => Marshal.AllocHGlobal(size);

        public static bool HasAmd
        {
            // Creates a context and destroys it straight away. Any exception, such as a missing
            // atiadlxx.dll, reads as false.
            get { try { if (ADL_Main_Control_Create(Alloc, 1) != 0) return false; ADL_Main_Control_Destroy(); return true; } catch { return false; } }
        }

        public static string AmdAddScaledMode(int w, int h, DisplayMode native, string gdiName)
        {
            // created records whether Create succeeded, so the outer finally destroys the context
            // only when one exists, including after early returns.
            bool created = false;
            try
            {
                // Creating the ADL context again on each call means the method does not depend on
                // HasAmd being read first; it is destroyed again on the way out.
                if (ADL_Main_Control_Create(Alloc, 1) != 0) return "AMD driver not available.";
                created = true;

                int count = 0;
                if (ADL_Adapter_NumberOfAdapters_Get(ref count) != 0 || count <= 0)
                    return "No AMD graphics found.";

                int size = Marshal.SizeOf(typeof(AdapterInfo));
                // One unmanaged block holds count adapter records back to back. It is zeroed
                // before the call and freed in the matching finally, however the method exits.
                IntPtr info = Marshal.AllocHGlobal(size * count);
                try
                {
                    for (int i = 0; i < size * count; i++) Marshal.WriteByte(info, i, 0);
                    if (ADL_Adapter_AdapterInfo_Get(info, size * count) != 0) return "Couldn't read AMD adapters.";

                    for (int i = 0; i < count; i++)
                    {
                        var a = (AdapterInfo)Marshal.PtrToStructure(IntPtr.Add(info, i * size), typeof(AdapterInfo));
                        // Adapters are matched to the caller's GDI device name without regard to
                        // case. Each matching entry is searched in turn, and non-matching ones are
                        // skipped.
                        if (!string.Equals(a.strDisplayName, gdiName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        int num = 0;
                        // ADL allocates di through Alloc. A failure or a null list skips this
                        // adapter instead of ending the search.
                        if (ADL_Display_DisplayInfo_Get(a.iAdapterIndex, ref num, out IntPtr di, 0) != 0 || di == IntPtr.Zero)
                            continue;
                        try
                        {
                            int dsize = Marshal.SizeOf(typeof(ADLDisplayInfo));
                            for (int d = 0; d < num; d++)
                            {
                                var disp = (ADLDisplayInfo)Marshal.PtrToStructure(IntPtr.Add(di, d * dsize), typeof(ADLDisplayInfo));
                                if ((disp.iDisplayInfoValue & 3) != 3) continue; // connected + mapped to an adapter

                                // The requested size is paired with the native mode's width,
                                // height and refresh rate as the base, and iFlags is 0.
                                var mode = new ADLCustomMode
                                {
                                    iFlags = 0,
                                    iModeWidth = w,
                                    iModeHeight = h,
                                    iBaseModeWidth = native.Width,
                                    iBaseModeHeight = native.Height,
                                    iRefreshRate = native.Hz
                                };

                                int valid = 0;
                                // valid is only logged; the add below runs whatever validation
                                // reports. An exception from Validate, such as a missing entry
                                // point, sets valid to 1.
                                try { ADL_Display_CustomizedMode_Validate(a.iAdapterIndex, disp.displayID, mode, ref valid); }
                                catch { valid = 1; }

                                int r = ADL_Display_CustomizedMode_Add(a.iAdapterIndex, disp.displayID, mode);
                                Log.Info($"AMD custom scaled mode {w}x{h}: validate={valid} add={r}");
                                // Statuses 0 and 1 both count as success, and any other status is
                                // reported. Either way the method stops at the first connected,
                                // mapped display, and the finally blocks still free di and info
                                // and destroy the context.
                                if (r == 0 || r == 1) return null;
                                return $"Your AMD driver refused {w}x{h} (ADL {r}).";
                            }
                        }
                        finally { Marshal.FreeHGlobal(di); }
                    }
                    // Reached when no adapter name matched, or no matching adapter had a
                    // connected, mapped display.
                    return "Couldn't find the AMD display showing your desktop.";
                }
                finally { Marshal.FreeHGlobal(info); }
            }
            catch (DllNotFoundException) { return "AMD driver not available."; }
            catch (EntryPointNotFoundException) { return "This AMD driver doesn't support custom resolutions."; }
            catch (Exception ex) { Log.Error("AMD custom res", ex); return "AMD custom resolution failed: " + ex.Message; }
            finally { if (created) ADL_Main_Control_Destroy(); }
        }
    }
}
