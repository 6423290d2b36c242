// Stand-in for the game's server regions that NetTest pings (NetTest.Regions' hosts): a TCP
// listener on <address>:443 that accepts each connection and closes it.
// Usage: RegionServer <address>
using System;
using System.Net;
using System.Net.Sockets;

namespace Stubs
{
    static class RegionServer
    {
        static int Run(string[] args)
        {
            TcpListener l = new TcpListener(IPAddress.Parse(args[0]), 443);
            l.Start();
            Console.WriteLine("listening on " + l.LocalEndpoint);
            while (true)
                l.AcceptTcpClient().Close();
        }
    }
}
