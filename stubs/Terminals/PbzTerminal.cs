// Stands in for a PBZ card terminal on a serial line (a socat pty): STX message ETX LRC (XOR after STX through ETX),
// ACK/NAK. Message: header UniqueTransactionID(8) EcrId(6) MessageType(3) TransactionType(2) Date(6) Time(6) Status(3) FS,
// then identifier+value FS per field; field 1 holds subfields (letter+value) separated by RS.
//   dotnet run --project stubs/Terminals -- pbz <tty>      (the SDK opens the other end as \\.\COM<n>)
// Sale (00): approved (status 000, response code 000) with an invoice number counting up from 1; amount ending in .99
// declined (response code 076), .98 cancelled on the terminal (status 500); .97 approved, but the first reply is spoiled
// (says 076 under the approval's LRC: the SDK must NAK it and take the repeated one). Void (07) of an approved sale's invoice (field G): approved with the
// sale's amount; an unknown or already voided invoice: response code 055. A request with a wrong LRC is NAKed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Terminals
{
    public class PbzTerminal : IDisposable
    {
        const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
        const char FS = (char)0x1C, RS = (char)0x1E;
        static readonly Encoding Latin2 = Encoding.GetEncoding("iso-8859-2");

        private readonly Stream _input, _output;
        private readonly Dictionary<string, string> _sales = new Dictionary<string, string>();
        private int _invoice;
        private volatile bool _stopped;

        public static void Run(string[] args)
        {
            using (new PbzTerminal(args[1]))
            {
                Console.WriteLine($"pbz stand-in on {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Serves on the terminal end of a pty pair until disposed.</summary>
        public static PbzTerminal Start(Pty pty) => new PbzTerminal(pty.TerminalEnd);

        // Separate streams for reading and writing: Mono's read/write FileStream on a tty writes back read-ahead bytes.
        private PbzTerminal(string tty)
        {
            _input = new FileStream(tty, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _output = new FileStream(tty, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (!_stopped)
                {
                    if (_input.ReadByte() != STX) continue;
                    var body = new List<byte>();
                    int b;
                    while ((b = _input.ReadByte()) != ETX)
                    {
                        if (b < 0) return;
                        body.Add((byte)b);
                    }
                    body.Add(ETX);
                    if (_input.ReadByte() != Lrc(body)) { Send(new[] { NAK }); continue; }
                    Send(new[] { ACK });
                    var request = Latin2.GetString(body.ToArray(), 0, body.Count - 1);
                    var corrupt = request.Contains(FS + "A") && Field(request, "A").EndsWith("97");
                    var answer = Answer(request);
                    var reply = Frame(answer);
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        // the spoiled copy says "declined" but keeps the LRC of the approval
                        var sent = corrupt && attempt == 0 ? Frame(answer.Replace(FS + "J000", FS + "J076")) : reply;
                        if (sent != reply) sent[sent.Length - 1] = reply[reply.Length - 1];
                        Send(sent);
                        if (_input.ReadByte() == ACK) break;
                    }
                }
            }
            catch (Exception) { }
        }

        private static string Field(string message, string id)
        {
            var field = message.Split(FS).Skip(1).FirstOrDefault(f => f.StartsWith(id));
            return field?.Substring(id.Length) ?? "";
        }

        private string Answer(string request)
        {
            string id = request.Substring(0, 8), ecrId = request.Substring(8, 6), type = request.Substring(17, 2);
            string amount = Field(request, "A"), status = "000", code = "000", text = "ODOBRENO", invoice = "";
            lock (_sales)
            {
                if (type == "00")
                {
                    if (amount.EndsWith("99")) { code = "076"; text = "ODBIJENO"; }
                    else if (amount.EndsWith("98")) { status = "500"; code = ""; text = "PREKINUTO"; }
                    else { invoice = (++_invoice).ToString("D6"); _sales[invoice] = amount; }
                }
                else
                {
                    invoice = Field(request, "G");
                    if (_sales.TryGetValue(invoice, out amount)) _sales.Remove(invoice);
                    else { amount = ""; code = "055"; text = "NEISPRAVNA TRANSAKCIJA"; }
                }
            }
            var approval = code == "000" ? (Math.Abs((id + invoice).GetHashCode()) % 1000000).ToString("D6") : "";
            var now = DateTime.Now;
            var reply = new StringBuilder($"{id}{ecrId}RSP{type}{now:yyMMdd}{now:HHmmss}{status}{FS}");
            foreach (var f in new[] { "A" + amount, "D978", "EPBZ00001", "F1000123", "G" + invoice, "H" + approval, "I" + (invoice == "" ? "" : now.ToString("yyMMdd") + invoice),
                "J" + code, "K535500******1234", "L****" })
                if (f.Length > 1) reply.Append(f).Append(FS);
            reply.Append("1" + string.Join(RS.ToString(), "aMASTERCARD", "b" + text, "c001", "dPBZ STAND-IN", "j1", "kMastercard", "lA0000000041010", "oL")).Append(FS);
            return reply.ToString();
        }

        private static byte[] Frame(string message)
        {
            var body = Latin2.GetBytes(message).Concat(new[] { ETX }).ToList();
            return new[] { STX }.Concat(body).Concat(new[] { Lrc(body) }).ToArray();
        }

        private static byte Lrc(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (l, b) => (byte)(l ^ b));

        private void Send(byte[] bytes) { _output.Write(bytes, 0, bytes.Length); _output.Flush(); }

        public void Dispose()
        {
            _stopped = true;
            _input.Dispose();
            _output.Dispose();
        }
    }
}
