/*
 * Binds port 0 so the system picks a free loopback port, reads it, and frees it for MyInvoisServer
 * to listen on. Setting EINVOICE_BASE_URL only after Start means no test can reach the address
 * before the server is listening.
 */
using MyInvois;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace eInvoice.Tests
{
    // Starts the MyInvois stand-in on a free loopback port and points the library at it.
    public class StandIn : IDisposable
    {
        private readonly MyInvoisServer server;

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new MyInvoisServer(string.Format("http://127.0.0.1:{0}/", port), Path.Combine(AppContext.BaseDirectory, "taxpayers.json"));
            server.Start();
            // The listener needs a trailing slash in its prefix, while the library is given the
            // base address without one.
            Environment.SetEnvironmentVariable("EINVOICE_BASE_URL", string.Format("http://127.0.0.1:{0}", port));
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
