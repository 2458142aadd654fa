// Stand-in for a Lorvodor ePay terminal (ePay card payments, ePay Offline Cashless cards, ePay Online Cashless cards)
// speaking the '|'-separated ePay ECR protocol as the SDK's EPayDevice writes and reads it, over TCP, a serial pty or a
// websocket (the cloud ECR connection):
//   dotnet run --project stubs/Terminals -- epay <tcp-port | pty-path> [ws] [card=NUMBER]
// Requests are "TID|code|fields..." (STX ... ETX NL on TCP and serial, one text frame on the websocket, where the first
// frame is the JSON login with apiKey and connectMasterId). Every answer is "code|TID|fields...|" (same framing): the
// unsolicited 001 info, 062 card reader and 065 pinpad messages first, then the 040 status, 010 transaction, 030 confirm,
// 002 error, 102 balance or 103 write answer. The card on the reader is the `card=` option (a PAN for card payments, a
// UID for the cashless cards). Rules: amount ending in .99 declined, .98 cancelled by the user; a transaction answer
// waits for the ECR's 030 confirm (flag 1 keeps it, flag 0 undoes it) and until then the terminal answers 002 event 1001
// "Waiting confirm command" with its invoice. Online cashless cards need activation (117) first (else 1021), spend no
// more than their balance (else 1063); voids/reversals (014/114) name an approved invoice with its amount (1051, 1050,
// 1052). Offline cashless cards keep balance, ledger and the event key they were first written with (another key: 0).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Terminals
{
    public class EpayTerminal : IDisposable
    {
        const char STX = (char)0x02, ETX = (char)0x03;

        class Transaction { public string Code, Card; public int Amount; public bool Approved, Voided; }
        class CashlessCard { public int Balance; public string EventKey, EcrData = ""; public List<string> Ledger = new List<string>(); }

        readonly Dictionary<string, Transaction> _transactions = new Dictionary<string, Transaction>();
        readonly Dictionary<string, int> _onlineCards = new Dictionary<string, int>();
        readonly Dictionary<string, CashlessCard> _offlineCards = new Dictionary<string, CashlessCard>();
        string _pendingInvoice;
        Action _undoPending;
        int _lastInvoice, _lastSequence;
        TcpListener _listener;
        Stream _serial;
        bool _webSocket;
        volatile bool _stopped;

        /// <summary>The card on the reader: a PAN for card payments, a UID for the cashless cards.</summary>
        public string Card { get; set; } = "5413330089010434";

        /// <summary>Every request received, unframed, in order.</summary>
        public List<string> Requests { get; } = new List<string>();

        public static void Run(string[] args)
        {
            var card = args.FirstOrDefault(a => a.StartsWith("card="))?.Substring(5);
            var terminal = int.TryParse(args[1], out var port) ? (args.Contains("ws") ? StartWebSocket(port) : StartTcp(port)) : StartSerial(args[1]);
            if (card != null) terminal.Card = card;
            Console.WriteLine($"epay terminal on {args[1]}{(terminal._webSocket ? " (websocket)" : "")}, card {terminal.Card}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Serves ECR connections on 127.0.0.1:port until disposed.</summary>
        public static EpayTerminal StartTcp(int port) => Listen(port, false);

        /// <summary>Serves websocket (cloud ECR) connections on ws://127.0.0.1:port/ until disposed.</summary>
        public static EpayTerminal StartWebSocket(int port) => Listen(port, true);

        /// <summary>Serves the terminal end of a serial pty (e.g. Pty.TerminalEnd) until disposed.</summary>
        public static EpayTerminal StartSerial(string path)
        {
            var terminal = new EpayTerminal { _serial = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1) };
            new Thread(() => terminal.Serve(terminal._serial)) { IsBackground = true }.Start();
            return terminal;
        }

        static EpayTerminal Listen(int port, bool webSocket)
        {
            var terminal = new EpayTerminal { _listener = new TcpListener(IPAddress.Loopback, port), _webSocket = webSocket };
            terminal._listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // a rerun within TIME_WAIT may bind again
            terminal._listener.Start();
            new Thread(terminal.AcceptLoop) { IsBackground = true }.Start();
            return terminal;
        }

        public void Dispose()
        {
            _stopped = true;
            _listener?.Stop();
            _serial?.Dispose();
        }

        void AcceptLoop()
        {
            try
            {
                while (!_stopped)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => { using (client) { if (_webSocket) ServeWebSocket(client.GetStream()); else Serve(client.GetStream()); } }) { IsBackground = true }.Start();
                }
            }
            catch (Exception) when (_stopped) { }
        }

        void Serve(Stream stream)
        {
            try
            {
                var frame = new StringBuilder();
                var buffer = new byte[4096];
                int count;
                while (!_stopped && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    foreach (var c in Encoding.UTF8.GetString(buffer, 0, count))
                    {
                        if (c == STX) frame.Clear();
                        else if (c == ETX)
                        {
                            var answer = new StringBuilder();
                            foreach (var message in Answer(frame.ToString())) answer.Append(STX).Append(message).Append(ETX).Append('\n');
                            var bytes = Encoding.UTF8.GetBytes(answer.ToString());
                            stream.Write(bytes, 0, bytes.Length);
                            stream.Flush();
                            frame.Clear();
                        }
                        else if (c != '\n') frame.Append(c);
                    }
                }
            }
            catch (Exception) { } // the ECR went away or the terminal was stopped
        }

        // ---- the cloud ECR websocket: handshake, login frame, one text frame per message ----

        void ServeWebSocket(Stream stream)
        {
            try
            {
                var head = new StringBuilder();
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0) return;
                    head.Append((char)b);
                }
                // Any request carrying a Sec-WebSocket-Key is upgraded. The request line, the
                // Upgrade header and Sec-WebSocket-Version are not checked, whereas an RFC 6455
                // server refuses a handshake whose version it does not support.
                var key = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None)
                    .Select(l => l.Split(new[] { ':' }, 2)).Where(p => p.Length == 2 && p[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                    .Select(p => p[1].Trim()).FirstOrDefault();
                if (key == null) return;
                string accept;
                using (var sha1 = SHA1.Create())
                    accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                var response = Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
                stream.Write(response, 0, response.Length);

                var login = ReadTextFrame(stream);
                if (login == null) return;
                var json = JObject.Parse(login);
                if (string.IsNullOrEmpty((string)json["apiKey"]) || string.IsNullOrEmpty((string)json["connectMasterId"]))
                {
                    WriteFrame(stream, 0x8, new byte[0]);
                    return;
                }
                string request;
                while (!_stopped && (request = ReadTextFrame(stream)) != null)
                    foreach (var message in Answer(request))
                        WriteFrame(stream, 0x1, Encoding.UTF8.GetBytes(message));
            }
            catch (Exception) { }
        }

        /// <summary>Reads one (possibly fragmented) text message; null on close or end of stream.</summary>
        static string ReadTextFrame(Stream stream)
        {
            var message = new MemoryStream();
            while (true)
            {
                var header = ReadExactly(stream, 2);
                if (header == null) return null;
                int opcode = header[0] & 0x0F;
                long length = header[1] & 0x7F;
                if (length == 126) length = (ReadExactly(stream, 2) is byte[] l2 ? (l2[0] << 8) | l2[1] : -1);
                else if (length == 127) length = ReadExactly(stream, 8) is byte[] l8 ? l8.Aggregate(0L, (a, b) => (a << 8) | b) : -1;
                // Masked frames are unmasked, but an unmasked client frame is accepted as well,
                // where RFC 6455 has the server close the connection.
                var mask = (header[1] & 0x80) != 0 ? ReadExactly(stream, 4) : null;
                var payload = ReadExactly(stream, (int)length);
                if (length < 0 || payload == null) return null;
                for (int i = 0; mask != null && i < payload.Length; i++) payload[i] ^= mask[i % 4];
                if (opcode == 0x8) { WriteFrame(stream, 0x8, new byte[0]); return null; }
                if (opcode == 0x9) { WriteFrame(stream, 0xA, payload); continue; }
                if (opcode == 0xA) continue;
                // Binary and continuation frames are handled alike, so a binary message is also
                // decoded as UTF-8 text.
                message.Write(payload, 0, payload.Length);
                if ((header[0] & 0x80) != 0) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(data, read, count - read)) <= 0) return null;
            return data;
        }

        static void WriteFrame(Stream stream, int opcode, byte[] payload)
        {
            var frame = new List<byte> { (byte)(0x80 | opcode) };
            if (payload.Length < 126) frame.Add((byte)payload.Length);
            else if (payload.Length < 65536) frame.AddRange(new byte[] { 126, (byte)(payload.Length >> 8), (byte)payload.Length });
            else { frame.Add(127); for (int i = 7; i >= 0; i--) frame.Add((byte)((long)payload.Length >> (8 * i))); }
            frame.AddRange(payload);
            stream.Write(frame.ToArray(), 0, frame.Count);
            stream.Flush();
        }

        // ---- the protocol ----

        /// <summary>The messages the terminal sends for one request "TID|code|fields...".</summary>
        public List<string> Answer(string request)
        {
            lock (this)
            {
                Requests.Add(request);
                var f = request.Split('|');
                string Field(int i) => i < f.Length ? f[i] : "";
                var tid = f[0];
                var code = Field(1);
                switch (code)
                {
                    case "040":
                        return new List<string> { _pendingInvoice != null ? WaitingConfirm(tid) : Message("040", tid, "0", "0") };
                    case "030":
                        return new List<string> { Message("030", tid, Confirm(Field(2), Field(3) == "1") ? "1" : "0") };
                    case "102":
                    case "103":
                        return OfflineCashless(tid, code, Field(3), f);
                    case "010":
                    case "014":
                    case "111":
                    case "112":
                    case "113":
                    case "114":
                    case "117":
                    case "118":
                        return _pendingInvoice != null ? new List<string> { WaitingConfirm(tid) } : Transact(tid, code, Field(2), Field(3), Field(16), Field(13));
                    default:
                        return new List<string> { Error(tid, "1004", "Invalid request type") };
                }
            }
        }

        bool Confirm(string invoice, bool keep)
        {
            if (invoice != _pendingInvoice || invoice == null) return false;
            if (!keep) _undoPending();
            _pendingInvoice = null;
            _undoPending = null;
            return keep;
        }

        string WaitingConfirm(string tid)
        {
            var t = _transactions[_pendingInvoice];
            return Message("002", tid, "1001", "Waiting confirm command", _pendingInvoice, "", "", t.Amount.ToString(), "");
        }

        List<string> Transact(string tid, string code, string invoice, string amountField, string tipField, string payload)
        {
            var cardPayment = code == "010" || code == "014";
            var events = new List<string>
            {
                Message("001", tid, "1", cardPayment ? "Present card" : "Present cashless card"),
                Message("062", tid, "8", "1"),
            };
            int.TryParse(amountField, out var amount);
            int.TryParse(tipField, out var tip);
            var answer = Approve(tid, code, invoice, amount, tip, payload, events);
            events.Add(answer);
            return events;
        }

        string Approve(string tid, string code, string originalInvoice, int amount, int tip, string payload, List<string> events)
        {
            var needsAmount = code == "010" || code == "112" || code == "113" || code == "118";
            if (needsAmount && amount <= 0) return Error(tid, "1008", "(DataCheck) Amount negative or zero");
            if (needsAmount && amount % 100 == 98)
            {
                events.Add(Message("065", tid, "4", "Cancel"));
                return Error(tid, "2003", "Card reader user canceled operation");
            }
            var online = !(code == "010" || code == "014");
            if (online && code != "117" && !_onlineCards.ContainsKey(Card)) return Error(tid, "1021", "Invalid card – Card is not supported by ePay application");

            var t = new Transaction { Code = code, Card = Card, Amount = amount + tip, Approved = !(needsAmount && amount % 100 == 99) };
            Action undo = () => t.Approved = false;
            if (code == "014" || code == "114")
            {
                if (!_transactions.TryGetValue(originalInvoice ?? "", out var original) || !original.Approved) return Error(tid, "1051", "Original transaction not approved.");
                if (original.Voided) return Error(tid, "1050", "Original transaction already voided.");
                if (original.Amount != amount) return Error(tid, "1052", "Specified amount does not match original transaction.");
                var change = original.Code == "113" ? original.Amount : original.Code == "112" ? -original.Amount : 0;
                if (online && _onlineCards[original.Card] + change < 0) return Error(tid, "1063", "Balance too low.");
                original.Voided = true;
                if (online) _onlineCards[original.Card] += change;
                undo = () => { original.Voided = false; if (online) _onlineCards[original.Card] -= change; t.Approved = false; };
            }
            else if (online && t.Approved)
            {
                if (code == "117" && !_onlineCards.ContainsKey(Card)) { _onlineCards[Card] = 0; undo = () => _onlineCards.Remove(t.Card); }
                var change = code == "112" ? amount : code == "113" || code == "118" ? -amount : 0;
                if (_onlineCards[Card] + change < 0) return Error(tid, "1063", "Balance too low.");
                _onlineCards[Card] += change;
                if (change != 0) undo = () => { _onlineCards[t.Card] -= change; t.Approved = false; };
            }
            if (!online) events.Add(Message("065", tid, "2", "Enter PIN"));

            var invoice = (++_lastInvoice).ToString("D6");
            _transactions[invoice] = t;
            _pendingInvoice = invoice;
            _undoPending = undo;

            var now = DateTime.Now;
            var r = new string[92];
            r[0] = "010";
            r[1] = tid;
            r[2] = amount.ToString();
            r[3] = "0";
            r[4] = "978";
            r[5] = "EUR";
            r[6] = online ? Card : Card.Length > 10 ? Card.Substring(0, 6) + new string('*', Card.Length - 10) + Card.Substring(Card.Length - 4) : Card;
            r[7] = invoice;
            r[8] = online ? "" : "12/29";
            r[9] = t.Approved ? ((int.Parse(invoice) * 7919 + t.Amount) % 1000000).ToString("D6") : "";
            r[10] = t.Approved ? "00" : "05";
            r[11] = t.Approved ? "ODOBRENO" : "ODBIJENO";
            r[12] = t.Approved ? "1" : "2";
            r[13] = new Dictionary<string, string> { { "010", "1" }, { "014", "4" }, { "111", "16" }, { "112", "17" }, { "113", "18" }, { "114", "19" }, { "117", "22" }, { "118", "23" } }[code];
            r[15] = now.ToString("yy/MM/dd");
            r[16] = now.ToString("HH:mm:ss");
            r[18] = online ? "LORVODOR CASHLESS" : Card.StartsWith("4") ? "VISA" : Card.StartsWith("5") ? "MASTERCARD" : "CARD";
            r[22] = "001";
            r[24] = (++_lastSequence).ToString("D6");
            r[25] = "1234567";
            r[26] = "LORVODOR TEST SHOP";
            r[27] = "Ilica 1";
            r[29] = online ? "0" : "1";
            r[31] = online ? "" : "A0000000041010";
            r[35] = online ? "0" : "2";
            r[41] = online ? "" : "MASTERCARD";
            r[42] = online ? "" : "0";
            r[43] = online ? Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"cardType\":\"CASHLESS\"}")) : "";
            r[45] = "1";
            r[48] = "Zagreb";
            r[49] = "10000";
            r[67] = "LORVODOR ACQUIRING";
            r[71] = now.ToString("yyMMdd") + invoice;
            r[72] = payload;
            r[82] = online ? _onlineCards.TryGetValue(Card, out var balance) ? balance.ToString() : "0" : "";
            r[86] = tip.ToString();
            r[88] = (amount + tip).ToString();
            return string.Join("|", r.Select(v => v ?? "")) + "|";
        }

        List<string> OfflineCashless(string tid, string code, string eventKey, string[] f)
        {
            string Field(int i) => i < f.Length ? f[i] : "";
            var messages = new List<string> { Message("062", tid, "8", "5") };
            if (!_offlineCards.TryGetValue(Card, out var card)) _offlineCards[Card] = card = new CashlessCard { EventKey = eventKey };
            var result = card.EventKey == eventKey ? "1" : "0";
            var balance = card.Balance;
            if (code == "103" && result == "1")
            {
                int.TryParse(Field(4), out var amount);
                if (Field(8) == "1") amount = -card.Balance;
                if (Field(7) != "" && Field(7) != Card) result = "0";
                else if (Math.Abs(amount) % 100 == 98) result = "12";
                else if (Math.Abs(amount) % 100 == 99 || card.Balance + amount < 0) result = "0";
                else
                {
                    card.Balance += amount;
                    balance = Field(8) == "1" ? -amount : card.Balance;
                    if (Field(6) != "") card.EcrData = Field(6);
                    var now = DateTime.Now;
                    card.Ledger.Insert(0, $"{now.Day},{now.Hour},{now.Minute},{amount},{Field(5)}");
                }
            }
            var ledger = string.Join(";", card.Ledger.Take(10));
            messages.Add(code == "102"
                ? Message("102", tid, result, Card, balance.ToString(), card.EcrData, ledger)
                : Message("103", tid, result, Card, balance.ToString(), card.EcrData, ledger, Field(9)));
            return messages;
        }

        static string Error(string tid, string eventType, string text) => Message("002", tid, eventType, text, "", "", "", "", "");

        /// <summary>Identifier and fields, each followed by the field separator.</summary>
        static string Message(string identifier, params string[] fields) => identifier + "|" + string.Join("", fields.Select(v => v + "|"));
    }
}
