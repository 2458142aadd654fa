// Stand-in for the composers, decomposers and communication interfaces of the mStart ECR_API library (vendor library,
// not served by any registry). The wire format is the stand-in's own, shared with stubs/Terminals/MstartTerminal.cs:
// a message body is its type name and then Name=Value fields (UTF-8, set fields only), separated by FS (0x1C);
// enums go by member name, dates as yyyyMMddHHmmss, booleans as 1/0.
// Over TCP a body is preceded by its length as two bytes, high byte first; over serial it is framed
// STX body ETX LRC, the LRC being the XOR of the body's bytes and ETX.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ECR_API.Message.Composer
{
    public abstract class MessageComposer
    {
        public const char FS = '\x1C';

        public byte[] Compose(E2PMessage message)
        {
            var fields = message.GetType().GetProperties()
                .Select(p => new { p.Name, Value = p.GetValue(message) })
                .Where(f => f.Value != null)
                .Select(f => f.Name + "=" + Format(f.Value));
            return Frame(Encoding.UTF8.GetBytes(string.Join(FS.ToString(), new[] { message.GetType().Name }.Concat(fields))));
        }

        private static string Format(object value)
        {
            if (value is DateTime dateTime) return dateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            if (value is bool flag) return flag ? "1" : "0";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        protected abstract byte[] Frame(byte[] body);
    }

    public class TCPMessageComposer : MessageComposer
    {
        protected override byte[] Frame(byte[] body)
        {
            return new[] { (byte)(body.Length >> 8), (byte)body.Length }.Concat(body).ToArray();
        }
    }

    public class SerialMessageComposer : MessageComposer
    {
        public const byte STX = 0x02, ETX = 0x03;

        protected override byte[] Frame(byte[] body)
        {
            var lrc = body.Aggregate(ETX, (x, b) => (byte)(x ^ b));
            return new[] { STX }.Concat(body).Concat(new[] { ETX, lrc }).ToArray();
        }
    }
}

namespace ECR_API.Message.Decomposer
{
    using ECR_API.Message.Composer;

    /// <summary>Collects received bytes and takes whole messages out of them.</summary>
    public abstract class MessageDecomposer
    {
        protected readonly List<byte> Buffer = new List<byte>();

        public void Add(byte[] data, int count)
        {
            Buffer.AddRange(data.Take(count));
        }

        /// <summary>Next whole message received, or null; throws FormatException for a damaged one.</summary>
        public P2EMessage Next()
        {
            var body = TakeBody();
            return body == null ? null : Decompose(Encoding.UTF8.GetString(body));
        }

        protected abstract byte[] TakeBody();

        private static P2EMessage Decompose(string body)
        {
            var parts = body.Split(MessageComposer.FS);
            var type = typeof(P2EMessage).Assembly.GetType("ECR_API.Message.P2E." + parts[0]);
            if (type == null) throw new FormatException("Unknown message " + parts[0]);
            var message = Activator.CreateInstance(type);
            foreach (var field in parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)))
            {
                var property = type.GetProperty(field[0]);
                if (property == null || field.Length < 2) throw new FormatException("Unknown field " + field[0] + " in " + parts[0]);
                var valueType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                property.SetValue(message, valueType.IsEnum ? Enum.Parse(valueType, field[1])
                    : valueType == typeof(DateTime) ? DateTime.ParseExact(field[1], "yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                    : valueType == typeof(bool) ? field[1] == "1"
                    : Convert.ChangeType(field[1], valueType, CultureInfo.InvariantCulture));
            }
            return (P2EMessage)message;
        }
    }

    public class TCPMessageDecomposer : MessageDecomposer
    {
        protected override byte[] TakeBody()
        {
            if (Buffer.Count < 2) return null;
            int length = Buffer[0] << 8 | Buffer[1];
            if (Buffer.Count < 2 + length) return null;
            var body = Buffer.Skip(2).Take(length).ToArray();
            Buffer.RemoveRange(0, 2 + length);
            return body;
        }
    }

    public class SerialMessageDecomposer : MessageDecomposer
    {
        protected override byte[] TakeBody()
        {
            int start = Buffer.IndexOf(SerialMessageComposer.STX);
            if (start < 0) { Buffer.Clear(); return null; }
            int end = Buffer.IndexOf(SerialMessageComposer.ETX, start);
            if (end < 0 || end + 1 >= Buffer.Count) return null;
            var body = Buffer.Skip(start + 1).Take(end - start - 1).ToArray();
            var lrc = Buffer[end + 1];
            Buffer.RemoveRange(0, end + 2);
            if (body.Aggregate(SerialMessageComposer.ETX, (x, b) => (byte)(x ^ b)) != lrc) throw new FormatException("LRC error");
            return body;
        }
    }
}

namespace ECR_API.Communication
{
    /// <summary>The link to the terminal: opened as a stream, closed on disconnect.</summary>
    public abstract class CommunicationInterface
    {
        public abstract Stream Open();

        public abstract void Close();
    }

    public class TCPCommunicationInterface : CommunicationInterface
    {
        private readonly IPAddress _address;
        private readonly int _port;
        private TcpClient _client;

        public TCPCommunicationInterface(IPAddress address, int port)
        {
            _address = address;
            _port = port;
        }

        public override Stream Open()
        {
            _client = new TcpClient();
            _client.Connect(_address, _port);
            return _client.GetStream();
        }

        public override void Close()
        {
            _client?.Close();
        }
    }

    /// <summary>Opens the port as the path "\\.\COM{n}" with a plain stream (as the SDK's RJCP stand-in does), so a
    /// link of that name in the working folder to a socat pty reaches a stand-in terminal; a pty takes no line settings.
    /// The device stays open with one thread reading it into the port's input buffer, so a closed link leaves no read
    /// pending on the device that would take the next link's data.</summary>
    public class SerialCommunicationInterface : CommunicationInterface
    {
        private static readonly Dictionary<string, Port> Ports = new Dictionary<string, Port>();
        private readonly string _portName;
        private Stream _link;

        public SerialCommunicationInterface(int comPort, int baudRate, bool parity, int dataBits, bool stopBit, Handshake handshake)
        {
            _portName = $@"\\.\COM{comPort}";
        }

        public override Stream Open()
        {
            if (!File.Exists(_portName)) throw new IOException($"Port {_portName} does not exist");
            lock (Ports)
            {
                if (!Ports.TryGetValue(_portName, out var port) || port.Broken) Ports[_portName] = port = new Port(_portName);
                return _link = new PortLink(port);
            }
        }

        public override void Close()
        {
            _link?.Dispose();
        }

        private sealed class Port
        {
            public readonly FileStream Device;
            public readonly Queue<byte> Input = new Queue<byte>();
            public bool Broken;

            public Port(string portName)
            {
                Device = new FileStream(portName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                new System.Threading.Thread(ReadLoop) { IsBackground = true, Name = "ECR_API " + portName }.Start();
            }

            private void ReadLoop()
            {
                var buffer = new byte[4096];
                int count;
                try { while ((count = Device.Read(buffer, 0, buffer.Length)) > 0) lock (Input) { buffer.Take(count).ToList().ForEach(Input.Enqueue); System.Threading.Monitor.PulseAll(Input); } }
                catch (Exception) { }
                lock (Input) { Broken = true; System.Threading.Monitor.PulseAll(Input); }
            }
        }

        private sealed class PortLink : Stream
        {
            private readonly Port _port;
            private bool _closed;

            public PortLink(Port port) { _port = port; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (_port.Input)
                {
                    while (_port.Input.Count == 0 && !_closed && !_port.Broken) System.Threading.Monitor.Wait(_port.Input);
                    int read = 0;
                    while (!_closed && read < count && _port.Input.Count > 0) buffer[offset + read++] = _port.Input.Dequeue();
                    return read;
                }
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (_closed || _port.Broken) throw new IOException("Port is closed");
                _port.Device.Write(buffer, offset, count);
            }

            public override void Flush() { _port.Device.Flush(); }

            protected override void Dispose(bool disposing)
            {
                lock (_port.Input) { _closed = true; System.Threading.Monitor.PulseAll(_port.Input); }
                base.Dispose(disposing);
            }

            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
