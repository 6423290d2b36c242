using System;
using System.Runtime.InteropServices;

namespace ZeroDrag
{
    /// <summary>
    /// Strips the WS_SYSMENU window style so even an <c>alt+space</c> keystroke can't
    /// open the system-menu’s Move command.
    /// </summary>
    internal static class NoSystemMenu
    {
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern IntPtr Get(IntPtr h, int i);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern IntPtr Set(IntPtr h, int i, IntPtr v);
        public static void Apply(IntPtr hwnd)
        {
            // Read-modify-write keeps every other style bit and clears only 0x00080000, the
            // WS_SYSMENU bit; the 64-bit mask and pointer-sized calls keep the upper half of the
            // style intact.
            Set(hwnd, NativeMethods.GWL_STYLE, new IntPtr(Get(hwnd, NativeMethods.GWL_STYLE).ToInt64() & ~0x00080000L));
        }
    }
}
