using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ZeroDrag.Licensing; // AppConfig.Website carries the whole website address

namespace ZeroDrag.Core
{
    /// <summary>
    /// Newer is worked out locally in FetchAsync, not read from the version file. Installer fields
    /// stay null/0 when the file doesn't list them.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version, Url, Sha256, Notes;
        public long Size;
        public string InstallerUrl, InstallerSha256; // optional, set when the Setup file is published
        public long InstallerSize;
        public bool Newer;
    }

    public static class Updater
    {
        /// <summary>
        /// One shared client for the whole process. The 3 minute timeout covers full exe and Setup
        /// downloads, not just the small version file.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
        static Updater()
        {
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZeroDrag/" + AppConfig.Version);
        }

        public static string CurrentExe
        { get { return Process.GetCurrentProcess().MainModule.FileName; } }

        // The tiny version file: what's out there and how big it is.
        public static async Task<UpdateInfo> FetchAsync()
        {
            try
            {
                // The tick count makes each URL unique, so no cache in between serves an old
                // version file.
                string json = await Http.GetStringAsync(AppConfig.Website + "/zerodrag/version.json?t=" + DateTime.UtcNow.Ticks);
                var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                var d = ser.Deserialize<Dictionary<string, object>>(json);
                var u = new UpdateInfo
                {
                    Version = d["version"] as string,
                    Url = d["url"] as string,
                    Sha256 = (d["sha256"] as string ?? "").ToLowerInvariant(),
                    Size = Convert.ToInt64(d["size"]),
                    Notes = d.TryGetValue("notes", out object n) ? n as string : "",
                    InstallerUrl = d.TryGetValue("installer", out object iu) ? iu as string : null,
                    InstallerSha256 = d.TryGetValue("installer_sha256", out object ish) ? (ish as string ?? "").ToLowerInvariant() : null,
                    InstallerSize = d.TryGetValue("installer_size", out object ins) && ins != null ? Convert.ToInt64(ins) : 0
                };
                Version have, now;
                // Only a strictly higher, parseable version counts as newer. "1.3" against "1.3.0"
                // is not newer, and an unparseable string is never newer.
                u.Newer = Version.TryParse(u.Version, out have) && Version.TryParse(AppConfig.Version, out now) && have > now;
                return u;
            }
            catch (Exception ex) { Log.Error("Update check failed", ex); return null; }
        }

        // Returns update info only when there is a newer build.
        public static async Task<UpdateInfo> CheckAsync()
        {
            UpdateInfo u = await FetchAsync();
            // A failed check (null) and "up to date" look the same to the caller.
            return u != null && u.Newer ? u : null;
        }

        // For power users on the manual install: download the new app, verify, hand back the temp file.
        public static async Task<string> DownloadAsync(UpdateInfo u)
        {
            // A path starting with "/" is made absolute against the website. Any other value must
            // already be a full address.
            string url = u.Url.StartsWith("/") ? AppConfig.Website + u.Url : u.Url;
            // The trailing "/" makes a host that merely starts with the same text fail this check.
            if (!url.StartsWith(AppConfig.Website + "/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Update link isn't on the Solbenor Tools website.");

            byte[] blob = await Http.GetByteArrayAsync(url);
            // A size of 0 or less skips the length check. The hash check below still runs.
            if (u.Size > 0 && blob.Length != u.Size) throw new InvalidOperationException("The download was incomplete. Try again.");
            using (var sha = SHA256.Create())
            {
                string got = BitConverter.ToString(sha.ComputeHash(blob)).Replace("-", "").ToLowerInvariant();
                // The expected hash was lowercased in FetchAsync, so comparing against the
                // lowercase hex digest is case-insensitive in effect.
                if (got != u.Sha256) throw new InvalidOperationException("The download didn't pass its safety check. Try again.");
            }
            // Always a full exe, so we can run it from anywhere; the Setup file is handled elsewhere.
            string tmp = Path.Combine(Path.GetTempPath(), "ZeroDrag-" + u.Version + ".exe");
            // Overwrites any earlier download of the same version in the temp folder.
            File.WriteAllBytes(tmp, blob);
            return tmp;
        }

        // ---- The automatic updater: download the Setup file, hand it to Inno Setup silently ----

        // True for an install done through the installer (Inno drops an uninstaller next to the app).
        public static bool IsInstalled
        { get { return File.Exists(Path.Combine(Path.GetDirectoryName(CurrentExe), "unins000.exe")); } }

        // True when we're running from the build folder, so nobody's copy gets replaced by accident.
        public static bool IsDevCopy
        {
            get
            {
                string p = CurrentExe.ToLowerInvariant();
                // Matched case-insensitively on the lowercased path. The backslashes on both sides
                // keep a folder merely named "debug" from matching.
                return p.Contains("\\bin\\release\\") || p.Contains("\\bin\\debug\\") || p.Contains("\\test-builds\\");
            }
        }

        /// <summary>
        /// Tells the two download kinds apart by file name only. DownloadInstallerAsync names its
        /// file with "-Setup-" for this.
        /// </summary>
        public static bool IsSetup(string path)
        { return Path.GetFileName(path).IndexOf("-Setup-", StringComparison.OrdinalIgnoreCase) >= 0; }

        public static async Task<string> DownloadInstallerAsync(UpdateInfo u)
        {
            string url = u.InstallerUrl.StartsWith("/") ? AppConfig.Website + u.InstallerUrl : u.InstallerUrl;
            if (!url.StartsWith(AppConfig.Website + "/", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Installer link isn't on the Solbenor Tools website.");

            byte[] blob = await Http.GetByteArrayAsync(url);
            if (u.InstallerSize > 0 && blob.Length != u.InstallerSize) throw new InvalidOperationException("The download was incomplete. Try again.");
            using (var sha = SHA256.Create())
            {
                string got = BitConverter.ToString(sha.ComputeHash(blob)).Replace("-", "").ToLowerInvariant();
                if (got != u.InstallerSha256) throw new InvalidOperationException("The download didn't pass its safety check. Try again.");
            }
            // The "-Setup-" in the name is what IsSetup looks for.
            string tmp = Path.Combine(Path.GetTempPath(), "ZeroDrag-Setup-" + u.Version + ".exe");
            File.WriteAllBytes(tmp, blob);
            return tmp;
        }

        // Installer waits until this app is fully closed (no more "close the app" alert), swaps the
        // files quietly, and reopens us. It keeps your settings and license untouched.
        public static void LaunchInstaller(string setup, string oldExe)
        {
            int pid = Process.GetCurrentProcess().Id;
            // /OLDEXE is only passed when a path is given. The quotes keep a path with spaces in
            // one argument.
            string args = "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS" + (oldExe != null ? " /OLDEXE=\"" + oldExe + "\"" : "");
            // A cmd launcher waits (guarded) until WE have actually exited, THEN runs the installer.
            // If the installer fails, the current copy is started again.
            string cmd =
                "@echo off\r\n" +
                "set n=0\r\n" +
                ":wait\r\n" +
                "set /a n+=1\r\n" +
                "if %n% gtr 60 goto run\r\n" +
                "tasklist /fi \"PID eq " + pid + "\" 2>nul | find \" " + pid + " \" >nul || goto run\r\n" +
                "ping -n 2 127.0.0.1 >nul\r\n" +
                "goto wait\r\n" +
                ":run\r\n" +
                "\"" + setup + "\" " + args + "\r\n" +
                "if errorlevel 1 start \"\" \"" + CurrentExe + "\"\r\n" +
                "del \"" + setup + "\" >nul 2>&1\r\n" +
                "del \"%~f0\"";
            // A fixed name: a second launch before this one runs overwrites the script.
            string launcher = Path.Combine(Path.GetTempPath(), "zerodrag-install.cmd");
            File.WriteAllText(launcher, cmd);
            // The script has no visible window. It outlives this process, which is expected to
            // exit right after this call.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + launcher + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        // ---- Moving Zero Drag into a permanent folder the first time it is run from Downloads ----

        static string MoveMarker
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZeroDrag", "move-attempt.txt"); } }

        // Only a copy that is neither installed nor a build-folder copy, and has not already
        // asked within the last 20 hours.
        public static bool ShouldMove
        {
            get
            {
                if (IsInstalled || IsDevCopy) return false;
                // If the marker can't be read, the prompt shows rather than staying silent
                // forever.
                try { return !File.Exists(MoveMarker) || DateTime.UtcNow - File.GetLastWriteTimeUtc(MoveMarker) > TimeSpan.FromHours(20); }
                catch { return true; }
            }
        }

        // Call this after every attempt, even a failed one, so a read-only drive cannot
        // turn into an endless re-prompt.
        public static void MarkMoveAttempt()
        {
            // The marker's write time, not its text, is what ShouldMove compares against the 20
            // hours.
            try { Directory.CreateDirectory(Path.GetDirectoryName(MoveMarker)); File.WriteAllText(MoveMarker, DateTime.UtcNow.ToString("o")); }
            catch { }
        }

        // Waits (guarded) for this process to fully exit, then copies the new exe over the target
        // and starts it. Same pattern as the installer swap: real exit, not a timeout, so it can't
        // rewrite the exe mid-run.
        public static void LaunchSwap(string newExe, string targetExe)
        {
            int pid = Process.GetCurrentProcess().Id;
            // The wait loop gives up after about 60 rounds of roughly 1 s each. The copy then gets
            // 20 more tries, about 1 s apart, in case the file is still locked. The target is
            // started even if every copy fails.
            string cmd =
                "@echo off\r\n" +
                "set n=0\r\n" +
                ":wait\r\n" +
                "set /a n+=1\r\n" +
                "if %n% gtr 60 goto copy\r\n" +
                "tasklist /fi \"PID eq " + pid + "\" 2>nul | find \" " + pid + " \" >nul || goto copy\r\n" +
                "ping -n 2 127.0.0.1 >nul\r\n" +
                "goto wait\r\n" +
                ":copy\r\n" +
                "set m=0\r\n" +
                ":retry\r\n" +
                "copy /y \"" + newExe + "\" \"" + targetExe + "\" >nul && goto run\r\n" +
                "set /a m+=1\r\n" +
                "if %m% gtr 20 goto run\r\n" +
                "ping -n 2 127.0.0.1 >nul\r\n" +
                "goto retry\r\n" +
                ":run\r\n" +
                "start \"\" \"" + targetExe + "\"\r\n" +
                "del \"" + newExe + "\" >nul 2>&1\r\n" +
                "del \"%~f0\"";
            // Differs from the installer script's name, so a swap and an install never overwrite
            // each other's launcher.
            string launcher = Path.Combine(Path.GetTempPath(), "zerodrag-update.cmd");
            File.WriteAllText(launcher, cmd);
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + launcher + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
    }
}
