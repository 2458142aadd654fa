/*
 * The constructor connects at once with send and receive timeouts in milliseconds, so a failed
 * connect throws before SendRequest can be called. SendRequest writes the whole request, then
 * gathers the reply and decodes it only after the peer has closed its side. An instance serves one
 * exchange, and Dispose closes the client.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Tenzor.Helpers
{
    /// <summary>One request over one TCP connection: the request is written as UTF-8, the reply is read until the reader closes the connection.</summary>
    public class TcpCommunication : IDisposable
    {
        private readonly TcpClient _client;
        private readonly EcrSdkLogFactory _logger;

        public TcpCommunication(string ipAddress, int port, int sendTimeout, int receiveTimeout, EcrSdkLogFactory logger)
        {
            _logger = logger;
            _client = new TcpClient { SendTimeout = sendTimeout, ReceiveTimeout = receiveTimeout };
            _client.Connect(ipAddress, port);
        }

        public string SendRequest(string request)
        {
            _logger?.Invoke(EcrSdkLogLevel.Debug, $"TcpCommunication.SendRequest to {_client.Client.RemoteEndPoint}");
            var stream = _client.GetStream();
            var bytes = Encoding.UTF8.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            using (var response = new MemoryStream())
            {
                var buffer = new byte[4096];
                int read;
                // The loop ends only when Read returns 0, that is, when the peer closes the
                // connection. If the peer keeps the connection open, a read waits up to
                // ReceiveTimeout and then throws IOException.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    response.Write(buffer, 0, read);
                }
                // The bytes are decoded once, after all reads are done, so a multibyte UTF-8
                // character split across two 4096-byte reads is still decoded correctly.
                return Encoding.UTF8.GetString(response.ToArray());
            }
        }

        public void Dispose()
        {
            _client.Close();
        }
    }
}
