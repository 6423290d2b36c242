// Stand-in for Windows' sc.exe: config <name> start= <mode>, stop <name>, start <name>. The start
// mode is written where Windows keeps it (HKLM\SYSTEM\CurrentControlSet\Services\<name>: Start,
// DelayedAutostart) in Mono's registry; whether a service runs is kept in $ZD_STUBS_STATE/sc-running.txt
// (a service not listed there runs when its start mode is auto, as after a boot).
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

        static int Fail(string call, int code, string text)
        {
            Console.WriteLine("[SC] " + call + " FAILED " + code + ":\n\n" + text + "\n");
            return code;
        }

        static int Usage()
        {
            Console.WriteLine("DESCRIPTION:\n        SC is a command line program used for communicating with the\n        Service Control Manager and services.");
            return 1;
        }

        static void Status(string name, string state, string flags, string more)
        {
            Console.WriteLine("\nSERVICE_NAME: " + name + "\n        TYPE               : 20  WIN32_SHARE_PROCESS\n"
                + "        STATE              : " + state + "\n                                (" + flags + ")\n"
                + "        WIN32_EXIT_CODE    : 0  (0x0)\n        SERVICE_EXIT_CODE  : 0  (0x0)\n"
                + "        CHECKPOINT         : 0x0\n        WAIT_HINT          : 0x0" + more);
        }

        public static int Run(string[] a)
        {
            if (a.Length < 2) return Usage();
            string cmd = a[0].ToLowerInvariant(), name = a[1];
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + name, true))
            {
                if (k == null) return Fail("OpenService", 1060, "The specified service does not exist as an installed service.");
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
                        if (m < 0) return Fail("ChangeServiceConfig", 87, "The parameter is incorrect.");
                        k.SetValue("Start", m, RegistryValueKind.DWord);
                        if (m == 2) k.SetValue("DelayedAutostart", mode == "delayed-auto" ? 1 : 0, RegistryValueKind.DWord);
                        Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                        return 0;
                    case "stop":
                        if (!running) return Fail("ControlService", 1062, "The service has not been started.");
                        run[name] = false;
                        Status(name, "3  STOP_PENDING", "STOPPABLE, NOT_PAUSABLE, ACCEPTS_SHUTDOWN", "");
                        break;
                    case "start":
                        if (start == 4) return Fail("StartService", 1058, "The service cannot be started, either because it is disabled or because it has no enabled devices associated with it.");
                        if (running) return Fail("StartService", 1056, "An instance of the service is already running.");
                        run[name] = true;
                        Status(name, "2  START_PENDING", "NOT_STOPPABLE, NOT_PAUSABLE, IGNORES_SHUTDOWN", "\n        PID                : " + (1000 + Math.Abs(name.GetHashCode() % 9000)) + "\n        FLAGS              :");
                        break;
                    default: return Usage();
                }
                File.WriteAllLines(file, run.Select(kv => kv.Key + "=" + (kv.Value ? "1" : "0")));
                return 0;
            }
        }
    }
}
