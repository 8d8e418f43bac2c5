// Base de los stand-ins (portal y terminal): no es un servidor real. Un HTTP/1.1 minimo sobre TcpListener en
// 127.0.0.1, una peticion por conexion y una a la vez, cada una impresa en una linea con su cuerpo y su codigo.
// No usa HttpListener: el de Mono responde 411 a un POST sin Content-Length, que es lo que envia el
// HttpWebRequest de Mono en el primer POST (sin cuerpo) de HikvisionClient.UploadFaceAsync.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FaceAgent.Stubs
{
    /// <summary>Una peticion recibida y la respuesta que se le da.</summary>
    public class Context
    {
        public string Method, Path, PathAndQuery;
        public int Port;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> ResponseHeaders = new List<string>();
        public int Status;
        internal Stream Stream;

        public string Header(string name) => Headers.TryGetValue(name, out var value) ? value : null;

        public string Query(string name) =>
            PathAndQuery.Split('?').Skip(1).SelectMany(q => q.Split('&')).Select(p => p.Split('='))
                .Where(p => p[0] == name).Select(p => Uri.UnescapeDataString(p.Last())).FirstOrDefault();
    }

    public abstract class StubServer
    {
        private TcpListener _listener;

        public Action<string> Log = Console.WriteLine;

        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Stop();

        private void Loop()
        {
            while (true)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                {
                    // Each connection gets exactly one request before the next connection is
                    // accepted, and every reply carries Connection: close, so this stub has no
                    // keep-alive or concurrent clients, unlike a full HTTP/1.1 server.
                    try { Serve(client.GetStream()); }
                    catch (IOException) { /* el cliente cerro la conexion */ }
                }
            }
        }

        private void Serve(Stream stream)
        {
            var head = new StringBuilder();
            while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0) return;
                head.Append((char)b);
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            var first = lines[0].Split(' ');
            var ctx = new Context { Method = first[0], PathAndQuery = first[1], Stream = stream, Port = ((IPEndPoint)_listener.LocalEndpoint).Port };
            ctx.Path = ctx.PathAndQuery.Split('?')[0];
            foreach (var line in lines.Skip(1))
                ctx.Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();

            if (ctx.Header("Expect") == "100-continue")
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
            // Only a Content-Length body is read. A chunked request body, which an HTTP/1.1 server
            // must accept, is not decoded here and is treated as empty.
            var body = new byte[int.Parse(ctx.Header("Content-Length") ?? "0")];
            for (int read = 0, n; read < body.Length; read += n)
                if ((n = stream.Read(body, read, body.Length - read)) == 0) return;

            try
            {
                Handle(ctx, body);
            }
            catch (Exception ex)
            {
                if (ctx.Status == 0) Reply(ctx, 500, ex.Message, "text/plain");
            }
            Log($"{ctx.Method} {ctx.PathAndQuery} {Printable(ctx.Header("Content-Type"), body)} -> {ctx.Status}");
        }

        protected abstract void Handle(Context ctx, byte[] body);

        /// <summary>JSON sin convertir fechas: los textos de hora quedan como llegaron.</summary>
        protected static JToken Parse(string json) =>
            JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        protected static void Reply(Context ctx, int status, byte[] body, string contentType)
        {
            ctx.Status = status;
            var head = $"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: {contentType}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n"
                       + string.Concat(ctx.ResponseHeaders.Select(h => h + "\r\n")) + "\r\n";
            ctx.Stream.Write(Encoding.ASCII.GetBytes(head), 0, head.Length);
            ctx.Stream.Write(body, 0, body.Length);
        }

        protected static void Reply(Context ctx, int status, string body, string contentType) =>
            Reply(ctx, status, Encoding.UTF8.GetBytes(body), contentType);

        protected static void Json(Context ctx, JToken json, int status = 200) =>
            Reply(ctx, status, json.ToString(), "application/json");

        private static string Printable(string contentType, byte[] body)
        {
            if (body.Length == 0) return "";
            if (contentType != null && contentType.StartsWith("multipart"))
                return $"[multipart, {body.Length} bytes]";
            var text = Encoding.UTF8.GetString(body);
            try { return Parse(text).ToString(Formatting.None); }
            catch (JsonException) { return Regex.Replace(text, @"\s*\n\s*", " "); }
        }
    }
}
