/*
 * Lists junk folders by category, measures how many bytes they hold, formats byte counts, and
 * reads the sign-in Run entries of both registry hives. Items builds each folder from the local
 * app data, WINDIR and common app data roots, and Measure sums every folder through the recursive
 * Size, which skips reparse points and counts what it can't read as nothing. StartupApps pairs
 * each Run value with its StartupApproved flag and takes the publisher from the version info of
 * the exe its command line names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace ZeroDrag.Core
{
    // The junk folders a gaming PC gathers, and the apps Windows starts at sign-in.
    public static class Cleaner
    {
        /// <summary>
        /// A null or empty root gives null instead of a path, which Measure skips; e.g. an unset
        /// WINDIR makes both Windows folders null.
        /// </summary>
        static string In(string root, params string[] sub) => string.IsNullOrEmpty(root) ? null : Path.Combine(root, Path.Combine(sub));

        public static List<JunkItem> Items()
        {
            // GetFolderPath returns an empty string for a folder this PC lacks, and In treats that
            // like a null root.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string win = Environment.GetEnvironmentVariable("WINDIR");
            string data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return new List<JunkItem>
            {
                new JunkItem { Id = "temp", Folders = new[] { Path.GetTempPath() } },
                new JunkItem { Id = "wintemp", Folders = new[] { In(win, "Temp") } },
                new JunkItem { Id = "shaders", Folders = new[] { In(local, "D3DSCache"), In(local, "NVIDIA", "DXCache"), In(local, "NVIDIA", "GLCache"), In(local, "AMD", "DxCache") } },
                new JunkItem { Id = "dumps", Folders = new[] { In(local, "CrashDumps"), In(win, "Minidump") } },
                new JunkItem { Id = "wer", Folders = new[] { In(data, "Microsoft", "Windows", "WER", "ReportArchive"), In(data, "Microsoft", "Windows", "WER", "ReportQueue") } },
            };
        }

        // Bytes of the files under the item's folders; what can't be read counts 0.
        public static long Measure(JunkItem item)
        {
            long n = 0;
            // A folder that doesn't exist adds 0: its enumeration throws inside Size and the catch
            // keeps the count at 0.
            foreach (string f in item.Folders)
                if (f != null) n += Size(new DirectoryInfo(f));
            return n;
        }

        /// <summary>
        /// The outer catch keeps whatever was summed before a failure, so a folder that turns
        /// unreadable partway still counts the files read before it.
        /// </summary>
        static long Size(DirectoryInfo d)
        {
            long n = 0;
            try
            {
                foreach (FileInfo f in d.EnumerateFiles())
                    try { n += f.Length; } catch { }
                foreach (DirectoryInfo s in d.EnumerateDirectories())
                    if ((s.Attributes & FileAttributes.ReparsePoint) == 0) n += Size(s);
            }
            catch { }
            return n;
        }

        public static string Format(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double v = bytes;
            int u = 0;
            // Divides by 1024 until the value drops under 1024 or reaches GB; e.g. 1536 becomes
            // 1.5 KB and 1024 becomes 1 KB, while 5 stays "5 B" without decimals.
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return (u == 0 ? bytes.ToString() : v.ToString("0.#")) + " " + units[u];
        }

        // The Run entries of HKCU and HKLM. Explorer's StartupApproved\Run keeps a binary value
        // per entry whose first byte is even when enabled (02) and odd when disabled (03); an
        // entry without one is enabled.
        public static List<StartupItem> StartupApps()
        {
            List<StartupItem> list = new List<StartupItem>();
            // Each hive has its own try, so a hive that fails to open is logged and the other is
            // still listed.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey run = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    using (RegistryKey ok = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run"))
                    {
                        // The continue still disposes both keys through the using blocks.
                        if (run == null) continue;
                        foreach (string name in run.GetValueNames())
                        {
                            // A missing StartupApproved key or a value that isn't binary reads as
                            // null, which counts as enabled.
                            byte[] a = ok?.GetValue(name) as byte[];
                            list.Add(new StartupItem
                            {
                                Name = name,
                                Enabled = a == null || a.Length == 0 || (a[0] & 1) == 0,
                                Publisher = Publisher(run.GetValue(name) as string),
                                Location = (hive == Registry.CurrentUser ? "HKCU" : "HKLM") + " Run",
                            });
                        }
                    }
                }
                catch (Exception e) { Log.Error("Startup apps", e); }
            }
            return list;
        }

        // The company in the version info of the exe the command line starts, or "".
        static string Publisher(string cmd)
        {
            try
            {
                // A Run value that isn't a string becomes empty, reaches File.Exists with an empty
                // path and ends as "".
                cmd = Environment.ExpandEnvironmentVariables(cmd ?? "").Trim();
                int e = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // A quoted command gives the text between the first pair of quotes, else
                // everything up to and including the first ".exe", else the first word; e.g.
                // "C:\App\a.exe" --min gives C:\App\a.exe, and an opening quote without a closing
                // one throws into the catch.
                string exe = cmd.StartsWith("\"") ? cmd.Substring(1, cmd.IndexOf('"', 1) - 1) : e > 0 ? cmd.Substring(0, e + 4) : cmd.Split(' ')[0];
                // CompanyName can be null, which becomes "".
                return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "" : "";
            }
            catch { return ""; }
        }
    }
}
