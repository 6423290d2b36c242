// Stand-in for Windows' schtasks.exe: /Query /TN <name>, answered from the task list Windows keeps
// in the registry (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree, a
// key per task, folders as subkeys): exit code 0 when the task is there, 1 when not or on other
// arguments, as Windows' schtasks. It prints nothing; Autostart reads only the exit code.
using System;
using Microsoft.Win32;

namespace Stubs
{
    static class SchTasks
    {
        const string Tree = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree\";

        static int Run(string[] args)
        {
            int tn = Array.FindIndex(args, a => a.Equals("/TN", StringComparison.OrdinalIgnoreCase));
            if (args.Length == 0 || !args[0].Equals("/Query", StringComparison.OrdinalIgnoreCase) || tn < 0 || tn + 1 >= args.Length)
                return 1;
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Tree + args[tn + 1].Trim('\\')))
                return k == null ? 1 : 0;
        }
    }
}
