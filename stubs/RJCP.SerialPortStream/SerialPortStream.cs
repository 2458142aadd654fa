// Stand-in for RJCP.IO.Ports.SerialPortStream (RJCP.SerialPortStream, not served by any registry): only the members the
// SDK calls. It opens the port name as a device path with a plain stream (no ioctl), so a link named like the port
// (e.g. "\\.\COM5" in the working folder) to a pty made by socat reaches a stand-in terminal. A reader thread fills
// an input buffer and raises DataReceived; Read blocks for data up to ReadTimeout. Close disposes the stream, as Stream.Close
// does, so a closed instance cannot be opened again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace RJCP.IO.Ports
{
    public enum Parity { None, Odd, Even, Mark, Space }

    public enum StopBits { One, One5, Two }

    public enum SerialData { NoData, Chars, Eof }

    public enum SerialError { NoError, Frame, Overrun, RXOver, RXParity, TXFull }

    public class SerialDataReceivedEventArgs : EventArgs
    {
        public SerialDataReceivedEventArgs(SerialData eventType) { EventType = eventType; }
        public SerialData EventType { get; }
    }

    public class SerialErrorReceivedEventArgs : EventArgs
    {
        public SerialErrorReceivedEventArgs(SerialError eventType) { EventType = eventType; }
        public SerialError EventType { get; }
    }

    public class SerialPortStream : Stream
    {
        private readonly Queue<byte> _input = new Queue<byte>();
        private FileStream _stream;
        private Thread _reader;
        private bool _closed;

        public SerialPortStream(string port, int baud, int data, Parity parity, StopBits stopbits)
        {
            PortName = port;
            BaudRate = baud;
            DataBits = data;
            Parity = parity;
            StopBits = stopbits;
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public Encoding Encoding { get; set; } = Encoding.ASCII;
        public override int ReadTimeout { get; set; } = Timeout.Infinite;
        public override int WriteTimeout { get; set; } = Timeout.Infinite;
        public bool IsOpen => _stream != null;

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;
        public event EventHandler<SerialErrorReceivedEventArgs> ErrorReceived;

        public int BytesToRead { get { lock (_input) return _input.Count; } }

        public void Open()
        {
            if (_closed) throw new ObjectDisposedException(PortName);
            if (!File.Exists(PortName)) throw new IOException($"Port {PortName} does not exist");
            _stream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            var stream = _stream;
            // take the handle before the reader starts: Mono's FileStream flushes and drops its write buffer the first time
            // its handle is taken, which on the reader thread could lose or double the caller's first short write
            var fd = (int)stream.SafeFileHandle.DangerousGetHandle();
            _reader = new Thread(() => ReadLoop(stream, fd)) { IsBackground = true, Name = "SerialPortStream " + PortName };
            _reader.Start();
        }

        private void ReadLoop(FileStream stream, int fd)
        {
            var buffer = new byte[4096];
            try
            {
                // read only what poll says is there: a read left pending on a closed port would take the next opener's bytes
                var fds = new[] { new PollFd { fd = fd, events = 1 } };
                while (true)
                {
                    while (poll(fds, 1, 100) <= 0) if (_stream != stream) return;
                    if (_stream != stream) return;
                    int count = stream.Read(buffer, 0, buffer.Length);
                    if (count <= 0) return;
                    lock (_input)
                    {
                        for (int i = 0; i < count; i++) _input.Enqueue(buffer[i]);
                        Monitor.PulseAll(_input);
                    }
                    DataReceived?.Invoke(this, new SerialDataReceivedEventArgs(SerialData.Chars));
                }
            }
            catch (Exception)
            {
                if (_stream == stream) ErrorReceived?.Invoke(this, new SerialErrorReceivedEventArgs(SerialError.Frame));
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc")]
        private static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_input)
            {
                var deadline = ReadTimeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(ReadTimeout);
                while (_input.Count == 0)
                {
                    var left = deadline - DateTime.Now;
                    if (left <= TimeSpan.Zero) throw new TimeoutException("Read timeout on " + PortName);
                    Monitor.Wait(_input, deadline == DateTime.MaxValue ? Timeout.Infinite : (int)Math.Ceiling(left.TotalMilliseconds));
                }
                int read = 0;
                while (read < count && _input.Count > 0) buffer[offset + read++] = _input.Dequeue();
                return read;
            }
        }

        public int Read(char[] buffer, int offset, int count)
        {
            var bytes = new byte[count];
            int read = Read(bytes, 0, count);
            return Encoding.GetChars(bytes, 0, read, buffer, offset);
        }

        public void Write(string text)
        {
            var bytes = Encoding.GetBytes(text);
            Write(bytes, 0, bytes.Length);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_stream == null) throw new InvalidOperationException("Port is not open");
            _stream.Write(buffer, offset, count);
            _stream.Flush();
        }

        public override void Flush() { _stream?.Flush(); }

        public override void Close()
        {
            var stream = _stream;
            _stream = null;
            _closed = true;
            stream?.Dispose();
            base.Close();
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
