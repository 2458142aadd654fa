// Stand-in for the paid Rebex library's Rebex.Net.WebSocketClient: only the members the SDK calls, handing on to
// System.Net.WebSockets.ClientWebSocket. Text messages only; Poll waits for the next message, Receive returns it.
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Rebex.Net
{
    public class WebSocketClientSettings
    {
        public bool SslAcceptAllCertificates { get; set; }
    }

    public class WebSocketClient
    {
        private readonly ClientWebSocket _socket = new ClientWebSocket();
        private Task<string> _pending;

        public WebSocketClientSettings Settings { get; } = new WebSocketClientSettings();

        public LogWriterBase LogWriter { get; set; }

        public void Connect(string uri)
        {
            // The callback is process-wide, so it accepts any certificate for every
            // ServicePointManager-based connection in the process, whereas Rebex applies this
            // setting to this client only.
            if (Settings.SslAcceptAllCertificates)
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            Log("Connecting to " + uri);
            _socket.ConnectAsync(new Uri(uri), CancellationToken.None).GetAwaiter().GetResult();
            Log("Connected");
        }

        public void Send(string text)
        {
            Log($"Sending a text message of {text.Length} characters");
            _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>Waits up to <paramref name="timeoutMs"/> milliseconds for a message; true when one can be received.</summary>
        public bool Poll(int timeoutMs)
        {
            if (_pending == null)
                _pending = ReceiveTextAsync();
            return ((IAsyncResult)_pending).AsyncWaitHandle.WaitOne(timeoutMs < 0 ? Timeout.Infinite : timeoutMs);
        }

        public T Receive<T>()
        {
            // Any type but string throws in this stub, while Rebex's Receive<T> also returns
            // binary messages, for example as byte[].
            if (typeof(T) != typeof(string))
                throw new NotSupportedException("Only text messages are received.");
            var pending = _pending ?? ReceiveTextAsync();
            _pending = null;
            var text = pending.GetAwaiter().GetResult();
            Log($"Received a text message of {text.Length} characters");
            return (T)(object)text;
        }

        public void Close()
        {
            Log("Closing");
            try
            {
                if (_socket.State == WebSocketState.Open)
                    _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            finally
            {
                _socket.Dispose();
            }
        }

        private async Task<string> ReceiveTextAsync()
        {
            var buffer = new byte[8192];
            var message = new System.IO.MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    throw new WebSocketException("The server closed the connection.");
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(message.ToArray());
        }

        private void Log(string message) => LogWriter?.Write(message);
    }
}
