// Licence-server stand-in (not a real licence server). It listens on this machine only and answers
// every v1/leases/checkout, heartbeat and release request with 403 and a JSON message, so no key is
// ever accepted and no lease is ever issued. Point REVITOPS_LICENSE_URL at the address it prints.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RevitOps.StandInLicenseServer
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LicenseServerStandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://localhost:{port}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        public int RequestCount;

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Interlocked.Increment(ref RequestCount);
                var body = Encoding.UTF8.GetBytes(
                    "{\"code\":\"refused\",\"message\":\"Licence server stand-in refuses every licence key.\"}");
                context.Response.StatusCode = 403;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main()
        {
            using var server = new LicenseServerStandIn();
            Console.WriteLine($"REVITOPS_LICENSE_URL={server.BaseUrl}");
            Console.WriteLine("Refusing every lease request; press Enter to stop.");
            Console.ReadLine();
        }
    }
}
