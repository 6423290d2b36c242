using System;
using System.Linq;

namespace ZeroDrag
{
    // The start. It touches no WPF type, so the typed-command self-test runs where WPF doesn't.
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Contains("--selftest")) { SelfTest.Run(args); return; }
            Gui.Run();
        }
    }
}
