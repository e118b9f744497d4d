/*
 * xUnit fixture that runs two HTTPS servers on localhost for the download tests. The
 * CloudDataServer process serves the files that Serve writes into Folder. An in-process Kestrel
 * app answers the cases that process never produces: an echo of the user agent, a wrong hash, no
 * hash, and a 403. Each server gets a port found free during construction, and the constructor
 * returns only once both are listening. Dispose kills the process tree, stops the app and deletes
 * the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Intel.DSA.CommonCore.Controllers.Network;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace DSAServiceCore.Tests
{
    /// <summary>
    /// Starts the configuration data server stand-in on a folder the tests fill, and a server of the
    /// tests' own for the answers the stand-in never gives.
    /// </summary>
    public sealed class CloudDataServerFixture : IDisposable
    {
        private readonly Process _cloudDataServer;
        private readonly WebApplication _testServer;
        /// <summary>
        /// Both ports are picked as the fields initialise, before the constructor starts either
        /// server.
        /// </summary>
        private readonly int _cloudDataServerPort = FreePort();
        private readonly int _testServerPort = FreePort();

        public string Folder { get; } = Payloads.CreateTempDirectory();
        public string LastUserAgent { get; private set; }

        public CloudDataServerFixture()
        {
            // Runs the built server assembly through dotnet with the folder and port as its two
            // arguments; Process.Start returns at once, so readiness is awaited at the end.
            _cloudDataServer = Process.Start("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "CloudDataServer.dll"), Folder, _cloudDataServerPort.ToString() });

            var builder = WebApplication.CreateBuilder();
            // This is the same certificate pair the server process loads from beside its binary,
            // so a client that trusts it reaches both servers.
            var certificate = X509Certificate2.CreateFromPemFile(
                Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(_testServerPort, listen => listen.UseHttps(certificate)));
            _testServer = builder.Build();
            _testServer.MapGet("/user-agent", (HttpContext context) =>
            {
                // Stored for a test to read after its request. The hash is that of zero bytes,
                // matching the empty body this handler leaves.
                LastUserAgent = context.Request.Headers.UserAgent;
                context.Response.Headers["X-DSA-Hash"] = SecurityController.CalculateDsaHash(new byte[0]);
            });
            _testServer.MapGet("/wrong-hash", (HttpContext context) =>
            {
                // The hash is taken over other bytes than the body "content", so the two never
                // match.
                context.Response.Headers["X-DSA-Hash"] = SecurityController.CalculateDsaHash(Encoding.UTF8.GetBytes("other content"));
                return "content";
            });
            // Returns a body with no X-DSA-Hash header.
            _testServer.MapGet("/no-hash", () => "content");
            _testServer.MapGet("/forbidden", () => Results.StatusCode(StatusCodes.Status403Forbidden));
            // Blocks until Kestrel has bound its port, so this server is ready before the process
            // is polled.
            _testServer.StartAsync().GetAwaiter().GetResult();

            // The separate process gives no readiness signal, so its port is polled until a
            // connection succeeds.
            WaitUntilListening(_cloudDataServerPort);
        }

        public Uri CloudDataUri(string path) => new Uri($"https://localhost:{_cloudDataServerPort}/{path}");
        public Uri TestServerUri(string path) => new Uri($"https://localhost:{_testServerPort}/{path}");

        /// <summary>
        /// Writes a file the stand-in serves, with the write time it gives as Last-Modified.
        /// </summary>
        public void Serve(string path, byte[] content, DateTime lastWriteTimeUtc)
        {
            // The path is relative to Folder; a nested path such as data/en-US/p1 gets its folders
            // created first.
            var filePath = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllBytes(filePath, content);
            // Set after the write, because writing changes the time; the server truncates this
            // time to whole seconds for Last-Modified.
            File.SetLastWriteTimeUtc(filePath, lastWriteTimeUtc);
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree started through dotnet.
            _cloudDataServer.Kill(true);
            _testServer.DisposeAsync().AsTask().GetAwaiter().GetResult();
            // The recursive delete comes after both servers have stopped.
            Directory.Delete(Folder, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port, which is read back and then
            // released for a server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitUntilListening(int port)
        {
            // Makes up to 100 attempts, 200 ms apart (about 20 seconds), before giving up with
            // TimeoutException.
            for (var attempt = 0; attempt < 100; attempt++)
            {
                try
                {
                    // A successful connect shows the port is listening; the client is closed right
                    // away.
                    using var client = new TcpClient("localhost", port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            throw new TimeoutException($"The configuration data server did not listen on port {port}");
        }
    }
}
