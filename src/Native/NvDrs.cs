/*
 * Wraps a session on the NVIDIA driver settings database through nvapi64.dll. The constructor
 * initializes NVAPI, opens a session and loads the settings; profile lookup, creation and DWORD
 * get, set and reset calls then act on that session. Save writes the session back through the
 * SaveSettings entry, and Dispose destroys the session. Each native entry point is looked up by
 * numeric interface ID through nvapi_QueryInterface and wrapped as a delegate. Struct arguments
 * are built in zero-filled unmanaged buffers at fixed byte offsets, carrying a version word at
 * offset 0, and each buffer is freed in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZeroDrag.Native
{
    /// <summary>The NVIDIA driver's settings database (NVAPI DRS).</summary>
    internal sealed class NvDrs : IDisposable
    {
        /// <summary>
        /// Interface IDs handed to nvapi_QueryInterface to look up each driver function; they are
        /// private and only used through Fn.
        /// </summary>
        const uint ID_Initialize = 0x0150E828, ID_CreateSession = 0x0694D52E, ID_DestroySession = 0xDAD9CFF8;
        const uint ID_LoadSettings = 0x375DBD6B, ID_SaveSettings = 0xFCBC7E14;
        const uint ID_CreateProfile = 0xCC176068, ID_DeleteProfile = 0x17093206, ID_GetProfileInfo = 0x61CD6FD6, ID_FindProfileByName = 0x7E4A9A0B;
        const uint ID_CreateApplication = 0x4347A9DE, ID_FindApplicationByName = 0xEEE566B2;
        const uint ID_SetSetting = 0x577DD202, ID_GetSetting = 0x73BF8338, ID_DeleteProfileSetting = 0xE4A26362;

        /// <summary>
        /// Setting IDs and one value that callers pass to GetDword, SetDword and ResetSetting.
        /// </summary>
        public const uint LODBIASADJUST_ID = 0x00738E8F;
        public const uint AUTO_LODBIASADJUST_ID = 0x00638E8F;
        public const uint AA_MODE_REPLAY_ID = 0x10D48A85;
        public const uint AA_MODE_REPLAY_MODE_ALL = 8;
        public const uint ANISO_MODE_SELECTOR_ID = 0x10D2BB16;
        public const uint ANISO_MODE_LEVEL_ID = 0x101E61A9;
        public const uint QUALITY_ENHANCEMENTS_ID = 0x00CE2691;
        public const uint PREFERRED_PSTATE_ID = 0x1057EB71;
        public const uint VSYNCMODE_ID = 0x00A879CF;
        /// <summary>
        /// Byte size of each string buffer; also the cap PutString enforces, including the
        /// terminator.
        /// </summary>
        const int Str = 4096;
        /// <summary>
        /// Byte sizes of the native setting, profile-info and application structs, plus the offsets
        /// of the fields this class reads or writes in them.
        /// </summary>
        const int SettingSize = 12320, SettingName = 4, SettingId = 4100, SettingType = 4104, SettingLocation = 4108, SettingIsCurrentPredefined = 4112, SettingPredefined = 4120, SettingCurrent = 8220;
        const int ProfileSize = 4116, AppSize = 12296, AppName = 8, AppFriendly = 4104;
        public const int OK = 0;

        [DllImport("nvapi64.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern nint nvapi_QueryInterface(uint id);

        /// <summary>
        /// Session handle; IntPtr.Zero means no session is open, which is how Dispose knows to do
        /// nothing.
        /// </summary>
        nint _session;
        /// <summary>
        /// Packs the struct's byte size into the low 16 bits and the version above them. For
        /// example, Ver(4116, 1) = 4116 | 65536 = 69652.
        /// </summary>
        static uint Ver(int size, int v) { return (uint)size | ((uint)v << 16); }

        /// <summary>
        /// Resolves the entry point on every call instead of caching it; a zero pointer becomes an
        /// exception that names the missing ID.
        /// </summary>
        static T Fn<T>(uint id) where T : class
        {
            var ptr = nvapi_QueryInterface(id);
            if (ptr == IntPtr.Zero) throw new InvalidOperationException($"NVAPI function 0x{id:X8} isn't available in this driver.");
            return Marshal.GetDelegateForFunctionPointer(ptr, typeof(T)) as T;
        }

        public static bool Available
        {
            // Any exception, such as the DLL failing to load, is reported as false rather than
            // thrown.
            get { try { return nvapi_QueryInterface(ID_Initialize) != IntPtr.Zero && Fn<InitFn>(ID_Initialize)() == OK; } catch { return false; } }
        }

        /// <summary>
        /// Result of GetDword. Found is false when the driver call failed, and the other fields are
        /// then zero. UserSetHere is true only for a found value at location 0 that isn't flagged
        /// as predefined.
        /// </summary>
        public struct Dword { public bool Found; public uint Value; public int Location; public bool IsPredefined; public bool UserSetHere { get { return Found && Location == 0 && !IsPredefined; } } }

        /// <summary>Connects and loads the driver's settings database. Throws when the driver didn't start NVAPI.</summary>
        public NvDrs()
        {
            int r = Fn<InitFn>(ID_Initialize)();
            if (r != OK) throw new InvalidOperationException("NVIDIA driver didn't start NVAPI (" + r + ").");
            r = Fn<CreateSessionFn>(ID_CreateSession)(out _session);
            if (r != OK) throw new InvalidOperationException("NVIDIA driver session failed (" + r + ").");
            // The session already exists at this point, so a load failure destroys it before
            // throwing. A CreateSession failure throws without calling Dispose.
            r = Fn<SessionFn>(ID_LoadSettings)(_session);
            if (r != OK) { Dispose(); throw new InvalidOperationException("Couldn't load NVIDIA driver settings (" + r + ")."); }
        }

        public void Dispose()
        {
            // Makes repeated Dispose calls harmless. Errors from DestroySession are swallowed, and
            // the handle is cleared either way.
            if (_session == IntPtr.Zero) return;
            try { Fn<SessionFn>(ID_DestroySession)(_session); } catch { }
            _session = IntPtr.Zero;
        }

        /// <summary>
        /// Returns the raw NVAPI status; 0 (OK) means success, and no exception is thrown here.
        /// </summary>
        public int Save() { return Fn<SessionFn>(ID_SaveSettings)(_session); }

        static IntPtr Alloc(int size)
        {
            var p = Marshal.AllocHGlobal(size);
            // Copying a fresh zeroed array clears the memory AllocHGlobal returns, so every struct
            // field the code doesn't set reads as zero.
            Marshal.Copy(new byte[size], 0, p, size);
            return p;
        }

        static void PutString(IntPtr buf, int offset, string s)
        {
            // Writes UTF-16 plus a terminator. 2047 characters take 4096 bytes and fit; 2048
            // characters take 4098 bytes and throw.
            var bytes = Encoding.Unicode.GetBytes(s + "\0");
            if (bytes.Length > Str) throw new ArgumentException("Name too long.");
            Marshal.Copy(bytes, 0, buf + offset, bytes.Length);
        }

        static string GetString(IntPtr buf, int offset) { return Marshal.PtrToStringUni(buf + offset); }

        /// <summary>The profile the exe is registered in, or IntPtr.Zero.</summary>
        public IntPtr FindProfileForApp(string exe, out string profileName)
        {
            profileName = null;
            var name = Alloc(Str); var app = Alloc(AppSize);
            try
            {
                PutString(name, 0, exe);
                // The driver checks the version word, so the application struct must be stamped
                // before the lookup.
                Marshal.WriteInt32(app, 0, (int)Ver(AppSize, 1));
                IntPtr profile;
                // A non-OK status and a zero profile both end up as IntPtr.Zero, leaving
                // profileName null.
                if (Fn<FindAppFn>(ID_FindApplicationByName)(_session, name, out profile, app) != OK || profile == IntPtr.Zero) return IntPtr.Zero;
                profileName = ProfileName(profile);
                return profile;
            }
            finally { Marshal.FreeHGlobal(name); Marshal.FreeHGlobal(app); }
        }

        /// <summary>The profile with this name, or IntPtr.Zero.</summary>
        public IntPtr FindProfile(string profileName)
        {
            var name = Alloc(Str);
            try
            {
                PutString(name, 0, profileName);
                IntPtr profile;
                return Fn<FindProfileFn>(ID_FindProfileByName)(_session, name, out profile) == OK ? profile : IntPtr.Zero;
            }
            finally { Marshal.FreeHGlobal(name); }
        }

        public string ProfileName(IntPtr profile)
        {
            var info = Alloc(ProfileSize);
            try
            {
                Marshal.WriteInt32(info, 0, (int)Ver(ProfileSize, 1));
                // The profile name sits at offset 4, right after the version word; on any failure
                // the method returns null.
                return Fn<ProfileInfoFn>(ID_GetProfileInfo)(_session, profile, info) == OK ? GetString(info, 4) : null;
            }
            finally { Marshal.FreeHGlobal(info); }
        }

        public IntPtr CreateProfileForApp(string profileName, string exe, string friendly)
        {
            var info = Alloc(ProfileSize);
            var app = Alloc(AppSize);
            try
            {
                Marshal.WriteInt32(info, 0, (int)Ver(ProfileSize, 1));
                // The same offset 4 is where the name goes when creating a profile.
                PutString(info, 4, profileName);
                int r; IntPtr profile;
                r = Fn<CreateProfileFn>(ID_CreateProfile)(_session, info, out profile);
                if (r != OK) throw new InvalidOperationException("Couldn't create the NVIDIA profile (" + r + ").");
                Marshal.WriteInt32(app, 0, (int)Ver(AppSize, 1));
                PutString(app, AppName, exe);
                PutString(app, AppFriendly, friendly);
                r = Fn<CreateAppFn>(ID_CreateApplication)(_session, profile, app);
                // If adding the exe fails, the new profile is deleted again before throwing, so
                // the session isn't left holding an empty profile.
                if (r != OK) { Fn<ProfileFn>(ID_DeleteProfile)(_session, profile); throw new InvalidOperationException("Couldn't add the game to the NVIDIA profile (" + r + ")."); }
                return profile;
            }
            finally { Marshal.FreeHGlobal(info); Marshal.FreeHGlobal(app); }
        }

        public int DeleteProfile(IntPtr profile) { return Fn<ProfileFn>(ID_DeleteProfile)(_session, profile); }

        public Dword GetDword(IntPtr profile, uint id)
        {
            var setting = Alloc(SettingSize);
            try
            {
                Marshal.WriteInt32(setting, 0, (int)Ver(SettingSize, 1));
                // Any failure status yields a default Dword with Found false; the caller can't
                // tell not-found apart from other errors.
                if (Fn<GetSettingFn>(ID_GetSetting)(_session, profile, id, setting) != OK) return default(Dword);
                // Value comes from the current-value field; the offset for the predefined value is
                // declared but never read here.
                return new Dword { Found = true, Value = (uint)Marshal.ReadInt32(setting, SettingCurrent), Location = Marshal.ReadInt32(setting, SettingLocation), IsPredefined = Marshal.ReadInt32(setting, SettingIsCurrentPredefined) != 0 };
            }
            finally { Marshal.FreeHGlobal(setting); }
        }

        public int SetDword(IntPtr profile, uint id, uint value)
        {
            var setting = Alloc(SettingSize);
            try
            {
                Marshal.WriteInt32(setting, 0, (int)Ver(SettingSize, 1));
                Marshal.WriteInt32(setting, SettingId, (int)id);
                // Type 0 together with the single value at the current-value offset makes this a
                // DWORD setting write. The status code is returned, not thrown.
                Marshal.WriteInt32(setting, SettingType, 0);
                Marshal.WriteInt32(setting, SettingCurrent, (int)value);
                return Fn<SetSettingFn>(ID_SetSetting)(_session, profile, setting);
            }
            finally { Marshal.FreeHGlobal(setting); }
        }

        /// <summary>
        /// Removes the setting from this profile; the status code is returned to the caller
        /// unchanged.
        /// </summary>
        public int ResetSetting(IntPtr profile, uint id) { return Fn<DeleteSettingFn>(ID_DeleteProfileSetting)(_session, profile, id); }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int InitFn();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateSessionFn(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SessionFn(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ProfileFn(IntPtr session, IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateProfileFn(IntPtr session, IntPtr profileInfo, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int CreateAppFn(IntPtr session, IntPtr profile, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindProfileFn(IntPtr session, IntPtr name, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int FindAppFn(IntPtr session, IntPtr name, out IntPtr profile, IntPtr app);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int ProfileInfoFn(IntPtr session, IntPtr profile, IntPtr profileInfo);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int GetSettingFn(IntPtr session, IntPtr profile, uint id, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetSettingFn(IntPtr session, IntPtr profile, IntPtr setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int DeleteSettingFn(IntPtr session, IntPtr profile, uint id);
    }
}
