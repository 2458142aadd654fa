// The serial line of the stand-in card terminals JaldavanZalsatec v1, B-Payment and ZabaVerifone: frames
// STX [STX] body ETX LRC over a socat pty, where LRC is the XOR of every byte after the leading STX(s) up to and
// including ETX. A frame with a bad LRC is answered NAK, a good one ACK; each answer frame waits for the SDK's ACK and is
// sent again on NAK (3 tries). A kind parses the request body and yields the body of each frame it answers with.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Terminals
{
    public abstract class StxEtxLine : IDisposable
    {
        public const char STX = (char)0x02, ETX = (char)0x03, ACK = (char)0x06, NAK = (char)0x15, FS = (char)0x1C;

        private readonly Encoding _encoding;
        private readonly BlockingCollection<byte> _input = new BlockingCollection<byte>();
        private Pty _pty;
        private FileStream _stream;

        protected StxEtxLine(Encoding encoding)
        {
            _encoding = encoding;
        }

        /// <summary>Links "\\.\COM{comPort}" in the working folder to a new socat pty and serves the other end.</summary>
        public StxEtxLine Listen(int comPort)
        {
            var sdkEnd = Path.Combine(Environment.CurrentDirectory, $@"\\.\COM{comPort}");
            _pty = new Pty(sdkEnd, sdkEnd + ".terminal");
            _stream = _pty.OpenTerminalEnd();
            new Thread(ReadLoop) { IsBackground = true }.Start();
            new Thread(Serve) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>Command-line start: args[1] is the COM number the SDK opens.</summary>
        protected void RunUntilKilled(string[] args)
        {
            var comPort = int.Parse(args[1]);
            Listen(comPort);
            Console.CancelKeyPress += (sender, e) => Dispose();
            Console.WriteLine($"{args[0]} terminal on {_pty.SdkEnd} (serial:{comPort}); Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Bodies (between STX and ETX) of the frames that answer a request; none for a request NAKed by <see cref="Refuse"/>.</summary>
        protected abstract IEnumerable<string> Answer(string request);

        /// <summary>True to answer a well-formed request with NAK.</summary>
        protected virtual bool Refuse(string request) => false;

        protected static string Cents(string amount) => amount.Length >= 2 ? amount.Substring(amount.Length - 2) : amount.PadLeft(2, '0');

        private void ReadLoop()
        {
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = _stream.Read(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < count; i++) _input.Add(buffer[i]);
            }
            catch (Exception) { }
            _input.CompleteAdding();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var request = ReadFrame();
                    if (request == null) continue;
                    Console.WriteLine("request: " + Show(request));
                    if (Refuse(request))
                    {
                        Console.WriteLine("refused: NAK");
                        Write(new[] { (byte)NAK });
                        continue;
                    }
                    Write(new[] { (byte)ACK });
                    foreach (var body in Answer(request))
                        Send(body);
                }
            }
            catch (InvalidOperationException) { } // line closed
        }

        /// <summary>Reads one frame; ACK/NAK is left to the caller for a good LRC, a bad LRC is NAKed here (null).</summary>
        private string ReadFrame()
        {
            byte b;
            while ((b = _input.Take()) != STX) { }
            while ((b = _input.Take()) == STX) { }
            var body = new List<byte>();
            for (; b != ETX; b = _input.Take()) body.Add(b);
            var lrc = _input.Take();
            if (Lrc(body.Concat(new[] { (byte)ETX })) != lrc)
            {
                Console.WriteLine("bad LRC: NAK");
                Write(new[] { (byte)NAK });
                return null;
            }
            return _encoding.GetString(body.ToArray());
        }

        private void Send(string body)
        {
            var payload = _encoding.GetBytes(body + ETX);
            var frame = new[] { (byte)STX }.Concat(payload).Concat(new[] { Lrc(payload) }).ToArray();
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                Thread.Sleep(150); // the terminal pauses between its ACK and its answer
                Console.WriteLine("answer: " + Show(body));
                Write(frame);
                if (_input.TryTake(out var reply, 3000) && reply == ACK) return;
                Console.WriteLine("no ACK for the answer");
            }
        }

        private void Write(byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
        }

        private static byte Lrc(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));

        private static string Show(string body) => body.Replace(FS, '|');

        public void Dispose()
        {
            _pty?.Dispose();
            _stream?.Dispose();
        }
    }
}
