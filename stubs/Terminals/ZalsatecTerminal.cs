// Stand-in for a Zalsatec family card terminal (ZalsatecZaba, ZalsatecPoba, ZalsatecNLB, ZalsatecIKB, JaldavanZalsatecV2)
// speaking the Zalsatec ECR protocol as the SDK's ZalsatecDevice writes and reads it, over TCP or a serial pty:
//   dotnet run --project stubs/Terminals -- zalsatec <tcp-port | pty-path>
// A request frame is STX, fixed fields (id 00, terminal, source, sequence 4, type 2, printer flag, cashier), FS-separated
// fields, ETX and the LRC (XOR of every byte after STX up to and including ETX). The terminal answers ACK (NAK on a bad
// LRC), two hold "20" frames, then a result "10" frame (sequence, type, amount, exponent, currency and tip echoed, a new
// transaction number, RRN, authorization code and EMV TLV data), waiting for the ECR's ACK after each frame.
// Rules on the amount's last two digits: 99 declined with an error "22" frame, 97 an error "26" frame, 98 cancelled by
// the user ("10" with flag 04). A storno (type 10) must name an approved sale by transaction number (or by RRN when the
// number is empty), else it gets a "22" frame; a sale can be reversed once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Terminals
{
    public class ZalsatecTerminal : IDisposable
    {
        const char STX = (char)0x02, ETX = (char)0x03, ACK = (char)0x06, NAK = (char)0x15, FS = (char)0x1C;
        static readonly Encoding Latin2 = Encoding.GetEncoding("iso-8859-2");

        readonly Dictionary<string, string[]> _sales = new Dictionary<string, string[]>(); // by transaction number and by RRN
        int _lastTransactionNumber;
        TcpListener _listener;
        Stream _serialIn, _serialOut;
        volatile bool _stopped;

        public static void Run(string[] args)
        {
            int port;
            var terminal = int.TryParse(args[1], out port) ? StartTcp(port) : StartSerial(args[1]);
            Console.WriteLine($"zalsatec terminal on {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves ECR connections on 127.0.0.1:port until disposed.</summary>
        public static ZalsatecTerminal StartTcp(int port)
        {
            var terminal = new ZalsatecTerminal { _listener = new TcpListener(IPAddress.Loopback, port) };
            terminal._listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // a rerun within TIME_WAIT may bind again
            terminal._listener.Start();
            new Thread(terminal.AcceptLoop) { IsBackground = true }.Start();
            return terminal;
        }

        /// <summary>Serves the terminal end of a serial pty (e.g. Pty.TerminalEnd) until disposed.</summary>
        public static ZalsatecTerminal StartSerial(string path)
        {
            // Separate read and write streams: Mono's FileStream writes its unread read buffer back out on a tty.
            var terminal = new ZalsatecTerminal
            {
                _serialIn = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1),
                _serialOut = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1),
            };
            new Thread(() => terminal.Serve(terminal._serialIn, terminal._serialOut)) { IsBackground = true }.Start();
            return terminal;
        }

        public void Dispose()
        {
            _stopped = true;
            _listener?.Stop();
            _serialIn?.Dispose();
            _serialOut?.Dispose();
        }

        void AcceptLoop()
        {
            try
            {
                while (!_stopped)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => { using (client) Serve(client.GetStream(), client.GetStream()); }) { IsBackground = true }.Start();
                }
            }
            catch (Exception) when (_stopped) { }
        }

        void Serve(Stream input, Stream output)
        {
            try
            {
                string request;
                while (!_stopped && (request = ReadFrame(input)) != null)
                {
                    var body = request.TrimStart(STX);
                    if (body.Length < 17 || Lrc(body.Substring(0, body.Length - 1)) != body[body.Length - 1])
                    {
                        output.WriteByte((byte)NAK);
                        output.Flush();
                        continue;
                    }
                    output.WriteByte((byte)ACK);
                    output.Flush();
                    Thread.Sleep(100); // the ACK goes alone, as from a real terminal
                    foreach (var frame in Answer(body.Substring(0, body.Length - 2)))
                        if (!SendFrame(input, output, frame)) return;
                }
            }
            catch (Exception) { } // the ECR went away or the terminal was stopped
        }

        /// <summary>Reads STX ... ETX LRC, skipping stray ACKs; null at the end of the stream.</summary>
        static string ReadFrame(Stream stream)
        {
            var frame = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (frame.Length == 0 && b != STX) continue;
                frame.Append((char)b);
                if (b == ETX)
                {
                    if ((b = stream.ReadByte()) < 0) return null;
                    return frame.Append((char)b).ToString();
                }
            }
            return null;
        }

        static bool SendFrame(Stream input, Stream output, string body)
        {
            var text = STX + body + ETX;
            var bytes = Latin2.GetBytes(text + Lrc(text.Substring(1)));
            for (int attempt = 0; attempt < 3; attempt++)
            {
                output.Write(bytes, 0, bytes.Length);
                output.Flush();
                int reply;
                do reply = input.ReadByte(); while (reply >= 0 && reply != ACK && reply != NAK);
                if (reply < 0) return false;
                if (reply == ACK) return true;
            }
            return false;
        }

        static char Lrc(string text)
        {
            byte lrc = 0;
            foreach (var b in Latin2.GetBytes(text)) lrc ^= b;
            return (char)lrc;
        }

        /// <summary>Hold frames and the final frame for one request (body without STX, ETX and LRC).</summary>
        List<string> Answer(string request)
        {
            // Fixed part: id 00, terminal 2, source 2, sequence 4, type 2, printer flag 1, cashier 2; then FS-separated slots:
            // 0 transaction number, 1 amount 1, 3 exponent, 4 currency, 18 amount 2 (tip), 26 RRN.
            string terminalId = request.Substring(2, 2), sourceId = request.Substring(4, 2), sequence = request.Substring(6, 4), type = request.Substring(10, 2);
            var slots = request.Substring(15).Split(FS);
            string Slot(int i) => i < slots.Length ? slots[i] : "";
            string amount1 = Slot(1), exponent = Slot(3), currency = Slot(4), amount2 = Slot(18);

            var frames = new List<string>
            {
                "20" + terminalId + sourceId + "60" + "PRINESITE KARTICU".PadRight(25),
                "20" + terminalId + sourceId + "57" + "AUTORIZACIJA U TIJEKU".PadRight(25),
            };
            long.TryParse(amount1, out var cents);
            long.TryParse(amount2, out var tip);
            string[] original = null;
            if (type == "10")
            {
                lock (_sales)
                    if (!_sales.TryGetValue(Slot(0) != "" ? Slot(0) : "RRN" + Slot(26), out original) || original == null)
                        return Final(frames, "22" + terminalId + sourceId + "17" + "TRANSAKCIJA NE POSTOJI".PadRight(25));
            }
            else if (type != "01")
                return Final(frames, "22" + terminalId + sourceId + "03" + "NEDOZVOLJENA TRANSAKCIJA".PadRight(25));
            else if (cents % 100 == 99)
                return Final(frames, "22" + terminalId + sourceId + "13" + "TRANSAKCIJA ODBIJENA".PadRight(25));
            else if (cents % 100 == 97)
                return Final(frames, "26" + terminalId + sourceId + "05" + "NEISPRAVNA KARTICA" + FS + "05" + FS);

            bool cancelled = type == "01" && cents % 100 == 98;
            string transactionNumber, rrn;
            lock (_sales)
            {
                transactionNumber = (++_lastTransactionNumber).ToString("D6");
                rrn = DateTime.Now.ToString("yyMMdd") + transactionNumber;
                if (type == "01" && !cancelled)
                    _sales[transactionNumber] = _sales["RRN" + rrn] = new[] { transactionNumber, rrn };
                if (original != null)
                    _sales[original[0]] = _sales["RRN" + original[1]] = null;
            }
            var total = type == "01" ? (cents + tip).ToString() : amount1;
            var arqc = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes(sequence + type + total + transactionNumber)), 0, 8).Replace("-", "");
            var label = "MASTERCARD";
            var emv = "9F0607A0000000041010" + "9F12" + label.Length.ToString("X2") + BitConverter.ToString(Encoding.ASCII.GetBytes(label)).Replace("-", "")
                + "950500000080009B02E800" + "9F2608" + arqc + "9F270180";
            var now = DateTime.Now;
            var fields = new (string Value, int Separators)[]
            {
                ("10" + terminalId + sourceId + sequence + type + (cancelled ? "04" : "01") + transactionNumber + "0001" + now.ToString("yyMMdd") + now.ToString("HHmmss"), 1),
                (total, 2), (exponent, 1), (currency, 1), ("C", 1), ("541333******0019", 1), ("2812", 3),
                (cancelled ? "" : ((long.Parse(transactionNumber) * 7919 + cents) % 1000000).ToString("D6"), 1), ("TID00042", 1), ("MID0000042", 1),
                (label, 7), (cancelled ? "PREKINUTO" : "ODOBRENO", 2), ("", 1), (emv, 1), ("1", 1), ("ZABA", 1), ("0", 1),
                ("", 1), (cancelled ? "05" : "00", 1), (cancelled ? "C" : "A", 1), ("", 1), ("", 1), ("", 1), ("", 1), (rrn, 1), ("1", 1), (type == "01" ? amount2 : "", 1),
            };
            var result = new StringBuilder();
            foreach (var field in fields) result.Append(field.Value).Append(FS, field.Separators);
            result.Append(FS, 24).Append(transactionNumber).Append(FS); // fields 51 to 74 empty, then the SPDH sequence number
            return Final(frames, result.ToString());
        }

        static List<string> Final(List<string> frames, string last)
        {
            frames.Add(last);
            return frames;
        }
    }
}
