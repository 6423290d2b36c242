/*
 * Finds the ROB RUN game and its settings file, and switches the game to competitive settings:
 * three effects off and a higher texture mipmap limit. ExePath searches the uninstall entries of
 * both hives and both registry views, and SettingsFile searches the LocalLow studio folders. Load
 * parses the settings JSON into a dictionary, which IsCompetitive checks and ApplyCompetitive
 * rewrites in place after saving the original values once to a backup in the data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ZeroDrag.Core
{
    public static class RobRun
    {
        /// <summary>
        /// ExePath looks for this file name under InstallLocation; IsRunning uses the name without
        /// .exe, since process names carry no extension.
        /// </summary>
        const string ExeName = "ROB RUN.exe";

        // The game's exe, from its uninstall entry's InstallLocation; null when not installed.
        public static string ExePath
        {
            get
            {
                // HKLM is searched before HKCU, each in its native and WOW6432Node lists, and the
                // first entry whose exe exists wins.
                foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                    foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
                    {
                        // Each list has its own try, so a key that can't be read moves the search
                        // on to the next list.
                        try
                        {
                            using (RegistryKey u = hive.OpenSubKey(root))
                            {
                                if (u == null) continue;
                                foreach (string sub in u.GetSubKeyNames())
                                    using (RegistryKey k = u.OpenSubKey(sub))
                                    {
                                        // The name must match exactly, ignoring case; k?. skips a
                                        // subkey that couldn't be opened.
                                        if (!string.Equals(k?.GetValue("DisplayName") as string, "ROB RUN", StringComparison.OrdinalIgnoreCase)) continue;
                                        string dir = k.GetValue("InstallLocation") as string;
                                        // An entry whose folder lacks the exe is passed over and
                                        // the search goes on.
                                        if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, ExeName))) return Path.Combine(dir, ExeName);
                                    }
                            }
                        }
                        catch { }
                    }
                return null;
            }
        }
        public static bool IsInstalled => ExePath != null;
        /// <summary>
        /// Any process with that name counts, and ApplyCompetitive refuses to run while one exists.
        /// </summary>
        public static bool IsRunning => Process.GetProcessesByName("ROB RUN").Length > 0;

        // The game's save folder is AppData\LocalLow\<studio>\ROB RUN: the first such folder
        // holding settings.json, or null.
        public static string SettingsFile
        {
            get
            {
                try
                {
                    // The path is built from the user profile, since SpecialFolder has no value
                    // for LocalLow.
                    string low = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow");
                    if (Directory.Exists(low))
                        foreach (string studio in Directory.GetDirectories(low))
                        {
                            // When more than one studio folder holds the file, directory listing
                            // order decides which one is used.
                            string f = Path.Combine(studio, "ROB RUN", "settings.json");
                            if (File.Exists(f)) return f;
                        }
                }
                catch (Exception e) { Log.Error("ROB RUN settings file", e); }
                return null;
            }
        }

        const string BackupName = "robrun-backup.json";
        /// <summary>
        /// All three must read 0 for IsCompetitive, and ApplyCompetitive sets each to 0.
        /// </summary>
        static readonly string[] OffKeys = { "hbao_setting", "screen_space_reflections_setting", "additional_cast_lights_setting" };
        /// <summary>
        /// The texture mipmap setting, which must be at least MipLimit.
        /// </summary>
        const string MipKey = "global_texture_mipmap_limit";
        // A higher mipmap limit is a lower texture resolution: 2 is a quarter.
        const int MipLimit = 2;

        public static bool HasBackup => File.Exists(Path.Combine(Paths.Folder, BackupName));

        /// <summary>
        /// Null when there's no settings file, when the JSON doesn't parse, or when its top level
        /// isn't an object.
        /// </summary>
        static Dictionary<string, object> Load()
        {
            string f = SettingsFile;
            if (f == null) return null;
            try { return new JavaScriptSerializer().DeserializeObject(File.ReadAllText(f)) as Dictionary<string, object>; }
            catch (Exception e) { Log.Error("Read " + f, e); return null; }
        }

        // The value as the file keeps it, in text; null when the file or the key is missing.
        public static string ReadValue(string key)
        {
            object v = null;
            // With no file, ?. skips the lookup and v stays null.
            Load()?.TryGetValue(key, out v);
            // Invariant text, e.g. 0.5 as "0.5" and true as "True".
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static string CurrentResolution() => ReadValue("resolution_setting");

        public static bool IsCompetitive()
        {
            try
            {
                Dictionary<string, object> s = Load();
                // A missing key gives false, and a value Convert can't make an int throws into the
                // catch, which also gives false.
                return s != null && OffKeys.All(k => s.ContainsKey(k) && Convert.ToInt32(s[k], CultureInfo.InvariantCulture) == 0)
                    && s.ContainsKey(MipKey) && Convert.ToInt32(s[MipKey], CultureInfo.InvariantCulture) >= MipLimit;
            }
            catch { return false; }
        }

        // n in the type the file keeps for the setting (false for 0 in a true/false one).
        static object As(object cur, int n) => cur is bool ? (object)(n != 0) : cur is string ? n.ToString(CultureInfo.InvariantCulture)
            : Convert.ChangeType(n, cur?.GetType() ?? typeof(int), CultureInfo.InvariantCulture);

        public static string ApplyCompetitive()
        {
            if (IsRunning) return "Close ROB RUN first: the game writes its settings again when it quits.";
            Dictionary<string, object> s = Load();
            if (s == null) return "ROB RUN's settings file wasn't found. Start the game once so it creates it, then try again.";
            try
            {
                object cur;
                // The backup is written only when none exists, so a second apply keeps the first
                // original values instead of overwriting them with the competitive ones.
                if (!HasBackup)
                {
                    Dictionary<string, object> orig = new Dictionary<string, object>();
                    // Only keys the file already has are backed up, so a key this apply adds has
                    // no original value.
                    foreach (string k in OffKeys.Concat(new[] { MipKey }))
                        if (s.TryGetValue(k, out cur)) orig[k] = cur;
                    // If the backup can't be written, the catch returns an error before the
                    // settings are touched.
                    JsonFile.Save(BackupName, orig);
                }
                foreach (string k in OffKeys)
                    s[k] = As(s.TryGetValue(k, out cur) ? cur : null, 0);
                s.TryGetValue(MipKey, out cur);
                // The limit is only ever raised: 3 stays 3, while 1 or a missing key becomes 2.
                if (cur == null || Convert.ToInt32(cur, CultureInfo.InvariantCulture) < MipLimit) s[MipKey] = As(cur, MipLimit);
                // The whole dictionary is written back, so keys this code doesn't set keep their
                // parsed values; SettingsFile is looked up again for the path.
                File.WriteAllText(SettingsFile, new JavaScriptSerializer().Serialize(s));
                Log.Info("ROB RUN competitive settings applied");
                return null;
            }
            catch (Exception e) { Log.Error("ROB RUN apply", e); return "Couldn't change ROB RUN's settings: " + e.Message; }
        }
    }
}
