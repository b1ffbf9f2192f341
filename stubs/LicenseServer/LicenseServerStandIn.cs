// Licence-server stand-in (not a real licence server). It listens on this machine only and answers
// every v1/leases/checkout, heartbeat and release request with 403 and a JSON message, so no key is
// ever accepted and no lease is ever issued. It also stands in for the app-store entitlement check
// and answers every request to EntitlementUrl with "not entitled". Point REVITOPS_LICENSE_URL and
// REVITOPS_ENTITLEMENT_URL at the addresses it prints.
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RevitOps.StandInLicenseServer
{
    public sealed class LicenseServerStandIn : IDisposable
    {
        // A plain socket rather than HttpListener: Mono's HttpListener stops answering once the
        // add-in registers the code pages encoding provider in the same process.
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        public LicenseServerStandIn()
        {
            _listener.Start();
            BaseUrl = $"http://localhost:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; }

        public string EntitlementUrl => BaseUrl + "checkentitlement";

        public int RequestCount;

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // Dispose stopped the listener.
                    return;
                }

                try
                {
                    using (client)
                    {
                        Refuse(client.GetStream());
                    }
                }
                catch (IOException)
                {
                    // A client that hangs up early does not stop the server.
                }
            }
        }

        private void Refuse(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            int contentLength = 0;
            var requestLine = reader.ReadLine() ?? string.Empty;
            for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
            {
                if (line!.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                {
                    contentLength = int.Parse(line.Substring(15).Trim());
                }
            }
            reader.Read(new char[contentLength], 0, contentLength);
            Interlocked.Increment(ref RequestCount);

            var entitlement = requestLine.Contains("/checkentitlement");
            var body = entitlement
                ? "{\"IsValid\":false,\"Message\":\"App-store stand-in: this user is not entitled.\"}"
                : "{\"code\":\"refused\",\"message\":\"Licence server stand-in refuses every licence key.\"}";
            var response = Encoding.ASCII.GetBytes(
                (entitlement ? "HTTP/1.1 200 OK" : "HTTP/1.1 403 Forbidden") + "\r\nContent-Type: application/json\r\nContent-Length: " + body.Length +
                "\r\nConnection: close\r\n\r\n" + body);
            stream.Write(response, 0, response.Length);
        }

        public void Dispose() => _listener.Stop();

        public static void Main()
        {
            using var server = new LicenseServerStandIn();
            Console.WriteLine($"REVITOPS_LICENSE_URL={server.BaseUrl}");
            Console.WriteLine($"REVITOPS_ENTITLEMENT_URL={server.EntitlementUrl}");
            Console.WriteLine("Refusing every lease and entitlement request; press Enter to stop.");
            Console.ReadLine();
        }
    }
}
