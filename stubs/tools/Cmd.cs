// Stand-in for Windows' cmd.exe, as Updater's LaunchInstaller and LaunchSwap start it
// ("cmd.exe /c "<launcher>.cmd""): records the command and the launcher script it was given in
// cmd.log in the stand-ins' state, and runs nothing.
using System;
using System.IO;
using System.Linq;

namespace Stubs
{
    static class Cmd
    {
        static int Run(string[] args)
        {
            int c = Array.FindIndex(args, a => a.Equals("/c", StringComparison.OrdinalIgnoreCase));
            if (c < 0) { Console.Error.WriteLine("cmd stand-in: only /c is known"); return 1; }
            string command = string.Join(" ", args.Skip(c + 1)).Trim('"');
            string log = "cmd /c " + command + "\n";
            if (File.Exists(command)) log += File.ReadAllText(command).Replace("\r\n", "\n") + "\n";
            File.AppendAllText(Path.Combine(State.Dir, "cmd.log"), log + "--\n");
            return 0;
        }
    }
}
