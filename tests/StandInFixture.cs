using System;
using System.Net;
using System.Net.Sockets;
using ScanServiceStandIn;

namespace JottiQ.Tests
{
    /// <summary>
    /// Runs the scanning service's stand-in on a free port of this machine. Its scans finish at
    /// once, and it names 99.0.0 as the latest version.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public readonly string Address;
        private readonly StandInService service;

        public StandInFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Address = "http://127.0.0.1:" + port + "/api/xml/";
            service = new StandInService(Address, TimeSpan.Zero, "99.0.0");
            service.Start();
        }

        public void Dispose()
        {
            service.Stop();
        }
    }
}
