using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace ZeroDrag.Core
{
    public static class RobRun
    {
        const string ExeName = "ROB RUN.exe";

        // The game's exe, from its uninstall entry's InstallLocation; null when not installed.
        public static string ExePath
        {
            get
            {
                foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                    foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    {
                        try
                        {
                            using (RegistryKey u = hive.OpenSubKey(root))
                            {
                                if (u == null) continue;
                                foreach (string sub in u.GetSubKeyNames())
                                    using (RegistryKey k = u.OpenSubKey(sub))
                                    {
                                        if (!string.Equals(k?.GetValue("DisplayName") as string, "ROB RUN", StringComparison.OrdinalIgnoreCase)) continue;
                                        string dir = k.GetValue("InstallLocation") as string;
                                        if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, ExeName))) return Path.Combine(dir, ExeName);
                                    }
                            }
                        }
                        catch { }
                    }
                return null;
            }
        }
        public static bool IsInstalled => throw new NotImplementedException();
        public static bool IsRunning => throw new NotImplementedException();
        public static string SettingsFile => throw new NotImplementedException();
        public static bool HasBackup => throw new NotImplementedException();
        public static string ReadValue(string key) => throw new NotImplementedException();
        public static string CurrentResolution() => throw new NotImplementedException();
        public static bool IsCompetitive() => throw new NotImplementedException();
        public static string ApplyCompetitive() => throw new NotImplementedException();
    }
}
