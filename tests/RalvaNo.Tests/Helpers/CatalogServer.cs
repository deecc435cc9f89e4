/*
 * Runs an HttpListener on a free loopback port and answers each request from a route table keyed
 * by method and path. It records every request first, so tests can inspect what the code under
 * test sent. Json, Reply and Open add or replace routes at any time. One background loop, started
 * by the constructor, serves requests one at a time while tests read Requests from their own
 * thread, so the route table and the request list are both guarded by locks. With LicenseKey set,
 * non-open routes need a matching x-license-key header, and unknown routes get a 404 JSON error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalvaNo.Tests.Helpers
{
    /// <summary>One request the helper saw.</summary>
    public sealed class SeenRequest
    {
        public string Method { get; set; } = "";
        public string Path { get; set; } = "";
        public string Query { get; set; } = "";
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string? ContentType { get; set; }
        public byte[] Body { get; set; } = new byte[0];
        /// <summary>
        /// Decodes the body as UTF-8 on every read; bytes that are not valid UTF-8 come out as
        /// replacement characters rather than an error.
        /// </summary>
        public string Text => Encoding.UTF8.GetString(Body);
        /// <summary>
        /// Headers use a case-insensitive comparer, so Header("X-License-Key") and
        /// Header("x-license-key") find the same entry; an absent header gives null.
        /// </summary>
        public string? Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>
    /// Serves the catalogue's routes on 127.0.0.1, snake_case JSON as the DTOs read it, and keeps
    /// the requests it saw. With LicenseKey set, the catalogue's routes answer only requests that
    /// carry that key, as the catalogue's licence check does; Open routes (a signed file, an
    /// update manifest) answer anyone.
    /// </summary>
    public sealed class CatalogServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keyed by the exact "METHOD /path", such as "GET /catalog-assets/a1"; the query string is
        /// not part of the key, so a route matches any query.
        /// </summary>
        private readonly Dictionary<string, Func<SeenRequest, Reply>> _routes = new Dictionary<string, Func<SeenRequest, Reply>>();
        /// <summary>
        /// Routes in this set skip the licence-key check in Answer.
        /// </summary>
        private readonly HashSet<string> _open = new HashSet<string>();
        private readonly List<SeenRequest> _requests = new List<SeenRequest>();

        public CatalogServer()
        {
            Port = FreePort();
            // BaseUrl ends with a slash, so callers append relative paths such as "update.json"
            // directly.
            BaseUrl = "http://127.0.0.1:" + Port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            // The serving loop is not awaited; it ends when Dispose closes the listener and
            // GetContextAsync throws.
            Task.Run(ServeAsync);
        }

        public int Port { get; }
        public string BaseUrl { get; }
        public string? LicenseKey { get; set; }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while the loop keeps
        /// adding.
        /// </summary>
        public IReadOnlyList<SeenRequest> Requests { get { lock (_requests) return _requests.ToList(); } }

        /// <summary>The requests to one route, such as "GET /catalog-assets".</summary>
        public List<SeenRequest> To(string route) => Requests.Where(r => r.Method + " " + r.Path == route).ToList();

        /// <summary>Answers route ("GET /path") with a JSON body.</summary>
        public void Json(string route, string json, int status = 200) => Reply(route, _ => new Reply(status, json));

        public void Reply(string route, Func<SeenRequest, Reply> reply)
        {
            lock (_routes) _routes[route] = reply;
        }

        /// <summary>Answers route with raw bytes, to anyone.</summary>
        public void Open(string route, byte[] bytes, int status = 200)
        {
            lock (_routes)
            {
                // The same byte array is served to every request on this route.
                _routes[route] = _ => new Reply(status, bytes);
                // A route stays open even if Json or Reply later replaces its handler, since
                // neither removes it from this set.
                _open.Add(route);
            }
        }

        public static string Sha256(byte[] bytes)
        {
            // Lower-case hex of the SHA-256 digest, 64 characters, the form the test catalogue
            // puts in a format's checksum.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the probe stops at once so the number can go
            // to an HttpListener, or serve as a port nothing answers on.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                try { Answer(context); }
                catch { context.Response.Abort(); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var seen = new SeenRequest
            {
                Method = request.HttpMethod,
                Path = request.Url.AbsolutePath,
                Query = request.Url.Query.TrimStart('?'),
                ContentType = request.ContentType,
            };
            foreach (string name in request.Headers.AllKeys) seen.Headers[name] = request.Headers[name];
            using (var body = new MemoryStream())
            {
                // The whole body is read before the request is recorded, so a recorded request
                // always carries its body.
                request.InputStream.CopyTo(body);
                seen.Body = body.ToArray();
            }
            // Recorded before routing, so refused (401) and unknown (404) requests also appear in
            // Requests.
            lock (_requests) _requests.Add(seen);

            string route = seen.Method + " " + seen.Path;
            Func<SeenRequest, Reply>? handler;
            bool open;
            lock (_routes)
            {
                _routes.TryGetValue(route, out handler);
                open = _open.Contains(route);
            }
            // The key check comes first. With LicenseKey "K", a request to a non-open route
            // without x-license-key: K gets 401 even when a handler exists. With LicenseKey null,
            // every route answers.
            Reply reply = !open && LicenseKey != null && seen.Header("x-license-key") != LicenseKey
                ? new Reply(401, "{\"error\":\"license_not_found\",\"message\":\"Unknown key.\"}")
                : handler?.Invoke(seen) ?? new Reply(404, "{\"error\":\"not_found\",\"message\":\"No such route.\"}");

            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            // The length is set before writing, so the listener sends a body of known length.
            context.Response.ContentLength64 = reply.Body.Length;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
        }
    }

    public sealed class Reply
    {
        /// <summary>
        /// String bodies are sent as UTF-8 with an application/json content type.
        /// </summary>
        public Reply(int status, string json)
            : this(status, Encoding.UTF8.GetBytes(json), "application/json")
        {
        }

        public Reply(int status, byte[] body, string contentType = "application/octet-stream")
        {
            Status = status;
            Body = body;
            ContentType = contentType;
        }

        public int Status { get; }
        public byte[] Body { get; }
        public string ContentType { get; }
    }
}
