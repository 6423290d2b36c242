using Microsoft.Win32;

namespace ZeroDrag.Native
{
    internal static class Win32
    {
        // The Windows build number, 0 when it can't be read.
        public static int WindowsBuild
        {
            get
            {
                try
                {
                    using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                        return int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out int b) ? b : 0;
                }
                catch { return 0; }
            }
        }
    }
}
