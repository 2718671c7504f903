/*
 * Provides an in-process HTTP server for client tests: each incoming request is recorded, handed
 * to a test-supplied function, and answered with the status and body that function returns. A
 * background loop started by the constructor serves requests one at a time until Dispose closes
 * the listener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Elvalio.CidClient.Tests
{
    /// <summary>
    /// Fields of one request, captured before the answer function runs.
    /// </summary>
    public sealed class RecordedRequest
    {
        public string Method { get; init; } = "";
        public string Path { get; init; } = "";
        public string Query { get; init; } = "";
        public WebHeaderCollection Headers { get; init; } = new WebHeaderCollection();
        public string Body { get; init; } = "";
    }

    /// <summary>
    /// HTTP listener on 127.0.0.1 that records every request and answers with the status and body
    /// the test gives for it. A negative status drops the connection before the body is complete.
    /// </summary>
    public sealed class TestBackend : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Called on the serving loop for each request, and a negative status selects the truncated
        /// reply.
        /// </summary>
        private readonly Func<RecordedRequest, (int Status, string Body)> _answer;

        /// <summary>
        /// Appended from the background loop under a lock on this list.
        /// </summary>
        public List<RecordedRequest> Requests { get; } = new List<RecordedRequest>();
        public string BaseUrl { get; }

        public TestBackend(Func<RecordedRequest, (int Status, string Body)> answer)
        {
            _answer = answer;
            BaseUrl = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            _ = Task.Run(ServeAsync);
        }

        /// <summary>The client as the program builds it, from its settings.</summary>
        public static CidBackendClient Client(string baseUrl, string token = "") =>
            new CidBackendClient(new CidSettings { ApiBaseUrl = baseUrl, DeviceToken = token });

        /// <summary>
        /// Binding port 0 lets the operating system pick an unused port, which is read and then
        /// released for the listener.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            // Close makes GetContextAsync throw, and the catch ends the loop.
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch
                {
                    return;
                }

                using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var request = new RecordedRequest
                {
                    Method = ctx.Request.HttpMethod,
                    Path = ctx.Request.Url!.AbsolutePath,
                    Query = ctx.Request.Url.Query,
                    Headers = (WebHeaderCollection)ctx.Request.Headers,
                    Body = await reader.ReadToEndAsync()
                };
                lock (Requests)
                    Requests.Add(request);

                var (status, body) = _answer(request);
                var bytes = Encoding.UTF8.GetBytes(body);
                // A status of -500 sends 500 with a cut-off body.
                ctx.Response.StatusCode = Math.Abs(status);
                ctx.Response.ContentType = "application/json";
                if (status < 0)
                {
                    // Announcing one byte more than is written leaves the response incomplete, and
                    // Abort then drops the connection so the client sees a broken body.
                    ctx.Response.ContentLength64 = bytes.Length + 1;
                }
                await ctx.Response.OutputStream.WriteAsync(bytes);
                if (status < 0)
                {
                    ctx.Response.Abort();
                    // Skips Close, since the connection is already aborted.
                    continue;
                }
                ctx.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
