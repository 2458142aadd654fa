/*
 * Helpers for tests that drive serial card terminals. Extension methods build Authorize and
 * CancelTransaction requests for a COM number, and RawSerialTerminal plays the terminal side of a
 * pty byte by byte. A background thread copies every byte from the pty into a blocking queue.
 * ReadByte and ReadFrame take from that queue with a timeout, while Write and SendFrame answer
 * with frames whose LRC can be spoiled through a flag.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Terminals;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>Requests of the POS for the serial card terminals (JaldavanZalsatec v1, B-Payment, ZabaVerifone).</summary>
    static class SerialCardTerminalHelpers
    {
        public static PaymentGatewayDeviceConfiguration Serial(int comPort) => new PaymentGatewayDeviceConfiguration
        {
            DeviceId = "1", TerminalId = 1, InterfaceType = PaymentGatewayInterfaceType.Serial, SerialDeviceComPort = comPort, SerialDeviceBaudRate = 9600, SerialDeviceDataBits = 8
        };

        /// <summary>
        /// A passed device replaces the default serial configuration, so a test can change port
        /// settings while keeping every other request field.
        /// </summary>
        public static AuthorizeResponse Pay(this ComPaymentGatewayAdapter adapter, decimal amount, int comPort, int seq = 1, PaymentGatewayDeviceConfiguration device = null) =>
            adapter.Authorize(new AuthorizeRequest
            {
                AccountingDate = DateTime.Now, AuthorizeAmount = amount, User = new User { Id = 1 }, DeviceConfiguration = device ?? Serial(comPort),
                PosCustomConfigurations = new PosCustomConfiguration[0], EcrSequentialNumber = seq, POS = new POS { Id = 1 }
            });

        public static CancelTransactionResponse Cancel(this ComPaymentGatewayAdapter adapter, PaymentGatewayTransaction transaction, int comPort, int seq = 1) =>
            adapter.CancelTransaction(new CancelTransactionRequest
            {
                AccountingDate = DateTime.Now, Transaction = transaction, UserId = 1, DeviceConfiguration = Serial(comPort),
                PosCustomConfigurations = new PosCustomConfiguration[0], EcrSequentialNumber = seq, POS = new POS { Id = 1 }
            });
    }

    /// <summary>The terminal's end of a socat pty driven by hand: reads the SDK's frames, writes frames with a good or bad LRC.</summary>
    sealed class RawSerialTerminal : IDisposable
    {
        /// <summary>
        /// STX opens a frame and ETX closes its body; ACK and NAK travel as single bytes outside
        /// frames.
        /// </summary>
        public const byte STX = 2, ETX = 3, ACK = 6, NAK = 0x15;
        public const char FS = (char)0x1C;

        private readonly Pty _pty;
        private readonly FileStream _stream;
        /// <summary>
        /// Filled only by the reader thread and drained by ReadByte, in the same order the bytes
        /// arrived on the pty.
        /// </summary>
        private readonly BlockingCollection<byte> _input = new BlockingCollection<byte>();

        public RawSerialTerminal(int comPort)
        {
            // The terminal end's path is the SDK end's path with ".terminal" appended.
            var sdkEnd = Path.Combine(Environment.CurrentDirectory, $@"\\.\COM{comPort}");
            _pty = new Pty(sdkEnd, sdkEnd + ".terminal");
            _stream = _pty.OpenTerminalEnd();
            // The thread is a background thread, so it never keeps the process alive. The loop
            // ends when Read returns 0 or throws, as after Dispose, and the exception is
            // swallowed.
            new Thread(() =>
            {
                var buffer = new byte[4096];
                try { for (int n; (n = _stream.Read(buffer, 0, buffer.Length)) > 0;) for (int i = 0; i < n; i++) _input.Add(buffer[i]); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        public byte ReadByte()
        {
            // Waits at most 5000 ms for each byte; on timeout the assertion fails the test with
            // this message instead of blocking forever.
            Xunit.Assert.True(_input.TryTake(out var b, 5000), "nothing came from the SDK");
            return b;
        }

        /// <summary>Reads one frame: the STX characters that lead it, its body, and whether its LRC is right.</summary>
        public (int leadingStx, string body, bool lrcOk) ReadFrame()
        {
            // Any number of STX bytes, including none, may come first. The first non-STX byte
            // already belongs to the body, so the body loop starts from b rather than reading
            // again.
            int leadingStx = 0;
            byte b;
            while ((b = ReadByte()) == STX) leadingStx++;
            var body = new MemoryStream();
            for (; b != ETX; b = ReadByte()) body.WriteByte(b);
            // The byte after ETX is the LRC. It is checked against the XOR of the body and ETX,
            // leaving out the STX bytes; for body "A" (0x41) the expected LRC is 0x41 ^ 0x03 =
            // 0x42.
            var lrc = ReadByte();
            // ISO-8859-1 maps each byte to exactly one char, so the body string has one character
            // per byte received.
            return (leadingStx, Encoding.GetEncoding("iso-8859-1").GetString(body.ToArray()), Lrc(body.ToArray().Concat(new[] { ETX })) == lrc);
        }

        public void Write(params byte[] bytes)
        {
            _stream.Write(bytes, 0, bytes.Length);
            // Flush pushes the bytes to the pty at once, so the SDK sees them without waiting for
            // more writes.
            _stream.Flush();
        }

        public void SendFrame(string body, bool badLrc = false, bool ackFirst = false)
        {
            if (!ackFirst) Thread.Sleep(150); // lets the SDK read an ACK written before on its own
            // The LRC covers the body bytes plus ETX, the same span ReadFrame checks.
            var payload = Encoding.GetEncoding("iso-8859-1").GetBytes(body).Concat(new[] { ETX }).ToArray();
            // With ackFirst, the ACK and the whole frame go out in one write. badLrc XORs the
            // checksum with a nonzero mask, so a spoiled LRC never matches.
            Write((ackFirst ? new[] { ACK, STX } : new[] { STX }).Concat(payload).Concat(new[] { (byte)(Lrc(payload) ^ (badLrc ? 0x55 : 0)) }).ToArray());
        }

        /// <summary>
        /// XOR of all bytes starting from 0; an empty sequence gives 0.
        /// </summary>
        private static byte Lrc(System.Collections.Generic.IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));

        public void Dispose()
        {
            _pty.Dispose();
            _stream.Dispose();
        }
    }
}
