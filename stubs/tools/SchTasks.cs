// Stand-in for Windows' schtasks.exe: /Query /TN <name>, answered from the task list Windows keeps
// in the registry (HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Schedule\TaskCache\Tree, a
// key per task, folders as subkeys), printed and exited as Windows' schtasks does.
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
            {
                Console.Error.WriteLine("ERROR: Invalid syntax.\nType \"SCHTASKS /?\" for usage.");
                return 1;
            }
            string name = args[tn + 1].Trim('\\');
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Tree + name))
            {
                if (k == null)
                {
                    Console.Error.WriteLine("ERROR: The system cannot find the file specified.");
                    return 1;
                }
            }
            int slash = name.LastIndexOf('\\');
            Console.WriteLine();
            Console.WriteLine("Folder: \\" + (slash < 0 ? "" : name.Substring(0, slash)));
            Console.WriteLine("{0,-40} {1,-22} {2,-15}", "TaskName", "Next Run Time", "Status");
            Console.WriteLine(new string('=', 40) + " " + new string('=', 22) + " " + new string('=', 15));
            Console.WriteLine("{0,-40} {1,-22} {2,-15}", name.Substring(slash + 1), "N/A", "Ready");
            return 0;
        }
    }
}
