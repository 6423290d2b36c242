// Stand-in for Windows' sc.exe: config <name> start= <mode>, stop <name>, start <name>. The start
// mode is written where Windows keeps it (HKLM\SYSTEM\CurrentControlSet\Services\<name>: Start,
// DelayedAutostart) in Mono's registry; whether a service runs is kept in $ZD_STUBS_STATE/sc-running.txt
// (a service not listed there runs when its start mode is auto, as after a boot). It prints nothing
// (ServiceOp reads none of sc's output) and exits with Windows' error code, 0 on success.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Stubs
{
    static class Sc
    {
        static readonly string[] Modes = { "boot", "system", "auto", "demand", "disabled" };

        public static int Run(string[] a)
        {
            if (a.Length < 2) return 1;
            string cmd = a[0].ToLowerInvariant(), name = a[1];
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, true))
            {
                if (k == null) return 1060; // the service does not exist
                string file = Path.Combine(State.Dir, "sc-running.txt");
                var run = File.Exists(file) ? File.ReadAllLines(file).Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => l.Split('=')[1] == "1", StringComparer.OrdinalIgnoreCase)
                                            : new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                int start = Convert.ToInt32(k.GetValue("Start", 3));
                bool running = run.TryGetValue(name, out bool r) ? r : start == 2;
                switch (cmd)
                {
                    case "config":
                        int i = Array.IndexOf(a, "start=");
                        string mode = i > 0 && i + 1 < a.Length ? a[i + 1].ToLowerInvariant() : null;
                        int m = mode == "delayed-auto" ? 2 : Array.IndexOf(Modes, mode);
                        if (m < 0) return 87; // the parameter is incorrect
                        k.SetValue("Start", m, RegistryValueKind.DWord);
                        if (m == 2) k.SetValue("DelayedAutostart", mode == "delayed-auto" ? 1 : 0, RegistryValueKind.DWord);
                        return 0;
                    case "stop":
                        if (!running) return 1062; // not started
                        run[name] = false;
                        break;
                    case "start":
                        if (start == 4) return 1058; // disabled
                        if (running) return 1056; // already running
                        run[name] = true;
                        break;
                    default: return 1;
                }
                File.WriteAllLines(file, run.Select(kv => kv.Key + "=" + (kv.Value ? "1" : "0")));
                return 0;
            }
        }
    }
}
