// A plain HTTP/1.1 server over TcpListener (optionally TLS through SslStream) for the stand-in payment services
// (handpoint, keks, vne, settle, mzaba): reads one request per connection and answers with the handler's status and JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Terminals
{
    public class HttpRequestData
    {
        public string Method;
        public string Path;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body;
        public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : null;
    }

    public class HttpStandIn : IDisposable
    {
        readonly TcpListener _listener;
        readonly Func<HttpRequestData, Tuple<int, string>> _handler;
        readonly X509Certificate2 _certificate;
        readonly object _lock = new object();
        volatile bool _stopped;

        public HttpStandIn(int port, Func<HttpRequestData, Tuple<int, string>> handler, X509Certificate2 certificate = null)
        {
            _handler = handler;
            _certificate = certificate;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static Tuple<int, string> Reply(int status, object body) => Tuple.Create(status, body == null ? "" : Newtonsoft.Json.JsonConvert.SerializeObject(body));

        void Accept()
        {
            while (!_stopped)
            {
                TcpClient client;
                try { client = _listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream, false);
                        ssl.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                        stream = ssl;
                    }
                    var request = Read(stream);
                    if (request == null) return;
                    Tuple<int, string> reply;
                    lock (_lock) reply = _handler(request);
                    var body = Encoding.UTF8.GetBytes(reply.Item2);
                    var head = $"HTTP/1.1 {reply.Item1} {((HttpStatusCode)reply.Item1)}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
                    var headBytes = Encoding.ASCII.GetBytes(head);
                    stream.Write(headBytes, 0, headBytes.Length);
                    stream.Write(body, 0, body.Length);
                    stream.Flush();
                }
                catch (Exception ex)
                {
                    if (!_stopped) Console.Error.WriteLine("stand-in: " + ex.Message);
                }
            }
        }

        static HttpRequestData Read(Stream stream)
        {
            var line = ReadLine(stream);
            if (string.IsNullOrEmpty(line)) return null;
            var parts = line.Split(' ');
            var request = new HttpRequestData { Method = parts[0], Path = parts[1] };
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                var i = line.IndexOf(':');
                request.Headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            var length = int.TryParse(request.Header("Content-Length"), out var n) ? n : 0;
            var body = new byte[length];
            for (int read = 0; read < length;)
            {
                var r = stream.Read(body, read, length - read);
                if (r <= 0) break;
                read += r;
            }
            request.Body = Encoding.UTF8.GetString(body);
            Console.WriteLine($"{request.Method} {request.Path} {request.Body}");
            return request;
        }

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') if (b != '\r') bytes.Add((byte)b);
            return b < 0 && bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }
    }
}
