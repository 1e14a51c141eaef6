/*
 * Serves the tests' HTTP requests on a loopback port the system picks. Each accepted connection is
 * read on its own task, recorded as a Call, answered from the handler registered for its route,
 * and then closed. Tests register handlers with On before acting and read the calls afterwards
 * through Calls or To. Both return copies taken under a lock, because requests are recorded on
 * pool threads while the test reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DaldaRia.Tests
{
    // One request as the loopback server read it.
    sealed class Call
    {
        public string Method = "", Path = "", Body = "";
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GET /v1/characters/detail?name=Red gives the route "GET /v1/characters/detail".
        /// </summary>
        public string Route { get { int query = Path.IndexOf('?'); return Method + " " + (query < 0 ? Path : Path.Substring(0, query)); } }
    }

    sealed class Reply
    {
        public int Status = 200;
        public byte[] Body = new byte[0];
        public string Type = "application/json; charset=utf-8";
        /// <summary>
        /// Raw header lines, each ending in CRLF, written as-is before the blank line.
        /// </summary>
        public string Headers = "";
        /// <summary>
        /// Milliseconds slept on the serving thread before anything is written back.
        /// </summary>
        public int Delay;

        // JSON written with ' for ", so the tests stay readable.
        public static Reply Json(string json, int status = 200)
        {
            // Every ' becomes ", so this JSON cannot carry a literal apostrophe.
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.Replace('\'', '"')) };
        }
    }

    // Stands in for the account service and the CDN on 127.0.0.1: HTTP/1.1, one request per
    // connection, answers found by "METHOD /path" (query left out).
    sealed class Loopback : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port, which the constructor reads back into Url.
        /// </summary>
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Dictionary<string, Func<Call, Reply>> routes = new Dictionary<string, Func<Call, Reply>>();
        readonly List<Call> calls = new List<Call>();
        public readonly string Url;

        public Loopback()
        {
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>
        /// A later On for the same route replaces the earlier handler, which is how tests change an
        /// answer mid-test.
        /// </summary>
        public void On(string route, Func<Call, Reply> answer) { lock (routes) routes[route] = answer; }
        public void On(string route, string json, int status = 200) { On(route, call => Reply.Json(json, status)); }
        public void On(string route, byte[] body, string headers = "") { On(route, call => new Reply { Body = body, Type = "application/octet-stream", Headers = headers }); }

        public List<Call> Calls { get { lock (calls) return calls.ToList(); } }
        public List<Call> To(string route) { return Calls.Where(call => call.Route == route).ToList(); }

        async Task Accept()
        {
            for (;;)
            {
                TcpClient client;
                // The accept throws once Dispose stops the listener, and that ends the loop.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // Not awaited, so a delayed reply never holds up accepting the next connection.
                var serve = Task.Run(() => Serve(client));
            }
        }

        static string Line(Stream stream)
        {
            var bytes = new List<byte>();
            // Reads byte by byte up to LF and drops CR, so no body bytes past the blank line are
            // consumed.
            for (int b; (b = stream.ReadByte()) >= 0 && b != '\n';) if (b != '\r') bytes.Add((byte)b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    var call = new Call();
                    string[] first = Line(stream).Split(' ');
                    // A request line with fewer than two parts is dropped without a reply.
                    if (first.Length < 2) return;
                    call.Method = first[0];
                    call.Path = first[1];
                    for (string header; (header = Line(stream)).Length > 0;)
                    {
                        int colon = header.IndexOf(':');
                        if (colon > 0) call.Headers[header.Substring(0, colon).Trim()] = header.Substring(colon + 1).Trim();
                    }
                    string expect;
                    if (call.Headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                        Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    string length;
                    // Only Content-Length sizes the body, and without it the body is empty. An
                    // unparsable value throws into the catch, and the connection closes
                    // unanswered.
                    int size = call.Headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0;
                    var body = new byte[size];
                    // Stops early if the stream ends, leaving the rest of the body as zero bytes.
                    for (int read = 0, got; read < size && (got = stream.Read(body, read, size - read)) > 0;) read += got;
                    call.Body = Encoding.UTF8.GetString(body);
                    // The call is recorded before its handler runs, so it appears in Calls even if
                    // the handler throws.
                    lock (calls) calls.Add(call);
                    Func<Call, Reply> answer;
                    lock (routes) routes.TryGetValue(call.Route, out answer);
                    // Unknown routes get a 404 with an empty JSON-typed body.
                    Reply reply = answer == null ? new Reply { Status = 404 } : answer(call);
                    if (reply.Delay > 0) Thread.Sleep(reply.Delay);
                    // The reason phrase is fixed. "Connection: close" matches the
                    // one-request-per-connection rule.
                    string head = "HTTP/1.1 " + reply.Status + " X\r\nContent-Type: " + reply.Type + "\r\nContent-Length: " + reply.Body.Length +
                        "\r\nConnection: close\r\n" + reply.Headers + "\r\n";
                    Write(stream, Encoding.ASCII.GetBytes(head));
                    Write(stream, reply.Body);
                }
                // A client that gave up (a cancelled or closed launcher) ends its request here.
                catch (Exception) { }
            }
        }

        static void Write(Stream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }

        public void Dispose() { listener.Stop(); }
    }
}
