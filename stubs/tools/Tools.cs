// Stand-in for Windows' command-line tools and for the program's servers: one program, the tool
// picked by its first argument (a class of this folder with a static int Run(string[] args)).
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Stubs
{
    static class Tools
    {
        static int Main(string[] args)
        {
            Type t = args.Length == 0 ? null : typeof(Tools).Assembly.GetTypes()
                .FirstOrDefault(x => x.Namespace == "Stubs" && string.Equals(x.Name, args[0], StringComparison.OrdinalIgnoreCase));
            MethodInfo run = t?.GetMethod("Run", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (run == null) { Console.Error.WriteLine("'" + (args.Length > 0 ? args[0] : "") + "' is not recognized as a command."); return 1; }
            return (int)run.Invoke(null, new object[] { args.Skip(1).ToArray() });
        }
    }

    // The folder where the stand-ins keep their state: $ZD_STUBS_STATE, else /tmp/zerodrag-stubs.
    static class State
    {
        public static string Dir
        {
            get
            {
                string d = Environment.GetEnvironmentVariable("ZD_STUBS_STATE");
                if (string.IsNullOrEmpty(d)) d = "/tmp/zerodrag-stubs";
                Directory.CreateDirectory(d);
                return d;
            }
        }
    }
}
