/*
 * Gives tests a real HTTP endpoint on the loopback address. The constructor picks a free port,
 * starts the listener and runs the request loop in the background until Dispose closes the
 * listener. FreePort is also used on its own to pick ports for other servers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace WebSurge.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that echoes each request's method, path, X-Test header and body,
    /// or only the body with the X-Response-Type header as its content type
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public string BaseUrl { get; }

        public LocalServer()
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(Loop);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, which is read back and
            // released.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint) socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which is what ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }

                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string responseType = context.Request.Headers["X-Response-Type"];
                // With X-Response-Type only the body is echoed, so a test controls the exact
                // response; otherwise the method, path, X-Test value and body on one line let it
                // check what was sent.
                var bytes = Encoding.UTF8.GetBytes(responseType != null ? body :
                    $"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {context.Request.Headers["X-Test"]} {body}");
                // The /missing path gives tests a 404 to work with.
                context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                context.Response.ContentType = responseType ?? "text/plain; charset=utf-8";
                context.Response.AddHeader("X-Server", "local");
                context.Response.OutputStream.Write(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
