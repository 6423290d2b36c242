using System;

namespace ZeroDrag.Core.Tweaks
{
    public static class RestorePoint
    {
        // Makes a System Restore point through PowerShell's Checkpoint-Computer. Null when it was
        // made, else why there's none, for a person.
        public static string Create(string description)
        {
            string cmd = "Checkpoint-Computer -Description '" + description
                + "' -RestorePointType MODIFY_SETTINGS";
            try
            {
                Shell.Result r = Shell.Run(Shell.Sys("powershell.exe"), "-NoProfile -NonInteractive -Command \"" + cmd + "\"", 180000);
                // Within its frequency window (a day by default) Windows makes none, says so in a
                // warning and still exits 0.
                if (r.Output.Contains("already been created within the past"))
                    return "Windows made a restore point less than a day ago and won't make another yet; that one is the newest safety net.";
                if (r.Ok) return null;
                Log.Info("Checkpoint-Computer failed (" + r.Code + "): " + r.Output.Trim());
                if (r.Output.Contains("Access is denied") || r.Output.Contains("administrator"))
                    return "A restore point needs the program to run as administrator.";
                return "Windows couldn't make a restore point (is System Protection on for drive C:?).";
            }
            catch (Exception ex)
            {
                Log.Error("Restore point", ex);
                return "Windows couldn't make a restore point: " + ex.Message;
            }
        }
    }
}
