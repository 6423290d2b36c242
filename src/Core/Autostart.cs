/*
 * Reports whether the ZeroDrag scheduled task exists by running schtasks /Query with a 15-second
 * limit; a timeout or exception counts as not set.
 */
using System;

namespace ZeroDrag.Core
{
    public static class Autostart
    {
        const string TaskName = "ZeroDrag";

        // schtasks /Query exits 0 only when the task exists.
        public static bool IsSet
        {
            get
            {
                try { return Shell.Run(Shell.Sys("schtasks.exe"), "/Query /TN \"" + TaskName + "\"", 15000).Ok; }
                catch (Exception e) { Log.Error("Autostart", e); return false; }
            }
        }
    }
}
