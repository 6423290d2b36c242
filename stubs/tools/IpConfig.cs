// Stand-in for Windows' ipconfig.exe, the part NetTest uses: /flushdns. There is no resolver
// cache here to empty; it prints what Windows prints.
using System;

namespace Stubs
{
    static class IpConfig
    {
        static int Run(string[] args)
        {
            if (args.Length != 1 || !string.Equals(args[0], "/flushdns", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Error: unrecognized or incomplete command line.");
                return 1;
            }
            Console.WriteLine();
            Console.WriteLine("Windows IP Configuration");
            Console.WriteLine();
            Console.WriteLine("Successfully flushed the DNS Resolver Cache.");
            return 0;
        }
    }
}
