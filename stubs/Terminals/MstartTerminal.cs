// Stand-in for an mStart ECR payment terminal, answering the SDK's EcrDeviceManager (through the ECR_API stand-in) on
// TCP or on a socat pty: dotnet run --project stubs/Terminals -- mstart <port|tty> [cashier] [password]
// Wire format (stubs/ECR_API/Protocol.cs): body = type name, then Name=Value fields separated by FS (0x1C), UTF-8;
// over TCP preceded by its length in two bytes (high first), over serial framed STX body ETX LRC (XOR of body and ETX).
// Rules: sale amount ending in .99 declined (ISO 51), .98 cancelled by the user (no card read), .97 the customer
// adds a 10 % tip (amount 2), .96 approved but the answer is lost (a Retry of the same sequence number gets it).
// Cancellation reverses a sale by transaction number and authorisation code, once. Balance, top-up and cash
// withdrawal work on the card's prepaid balance (starts at 100.00; a top-up past 1000.00 is refused with P1;
// withdrawal pays out the whole balance, refused with 51 when it is 0). Logon checks cashier and SHA-1 password hash;
// reset logs the cashier off, and requests then answer LogonRequired until the next logon. A request it cannot read
// (unknown message or field value, a sale or top-up of 0.00) gets an Error message "Neispravan zahtjev".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Terminals
{
    public sealed class MstartTerminal : IDisposable
    {
        private const char FS = '\x1C';
        private const byte STX = 0x02, ETX = 0x03;
        private const string TID = "MST00001";

        private readonly string _cashier;
        private readonly string _passwordHash;
        private readonly object _lock = new object();
        private readonly Dictionary<uint, (ulong Amount, string AuthorizationCode, bool Cancelled)> _sales = new Dictionary<uint, (ulong, string, bool)>();
        private readonly Dictionary<string, string> _answers = new Dictionary<string, string>();
        private readonly List<IDisposable> _links = new List<IDisposable>();
        private bool _loggedOn = true;
        private ulong _balance = 10000;
        private uint _lastTransactionNumber;
        private TcpListener _listener;

        private MstartTerminal(string cashier, string password)
        {
            _cashier = cashier;
            _passwordHash = PasswordHash(password);
        }

        public static void Run(string[] args)
        {
            using (Start(args[1], args.Length > 2 ? args[2] : "1", args.Length > 3 ? args[3] : "1234"))
            {
                Console.WriteLine($"mstart terminal on {args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>Serves on a loopback TCP port (a number) or on a pty (a path) until disposed.</summary>
        public static MstartTerminal Start(string portOrTty, string cashier = "1", string password = "1234")
        {
            var terminal = new MstartTerminal(cashier, password);
            if (int.TryParse(portOrTty, out int port))
            {
                terminal._listener = new TcpListener(IPAddress.Loopback, port);
                terminal._listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); // a rerun within TIME_WAIT may bind again
                terminal._listener.Start();
                new Thread(terminal.Accept) { IsBackground = true }.Start();
            }
            else
            {
                var tty = new FileStream(portOrTty, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                terminal._links.Add(tty);
                new Thread(() => terminal.ServeSerial(tty)) { IsBackground = true }.Start();
            }
            return terminal;
        }

        public void Dispose()
        {
            _listener?.Stop();
            lock (_links) _links.ForEach(l => l.Dispose());
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_links) _links.Add(client);
                    new Thread(() => ServeTcp(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        private void ServeTcp(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    while (true)
                    {
                        var head = ReadExactly(stream, 2);
                        if (head == null) return;
                        var body = ReadExactly(stream, head[0] << 8 | head[1]);
                        if (body == null) return;
                        var answer = Handle(Encoding.UTF8.GetString(body));
                        if (answer == null) continue;
                        var data = Encoding.UTF8.GetBytes(answer);
                        stream.Write(new[] { (byte)(data.Length >> 8), (byte)data.Length }.Concat(data).ToArray(), 0, data.Length + 2);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0) return null;
            return buffer;
        }

        private void ServeSerial(Stream tty)
        {
            var received = new List<byte>();
            var buffer = new byte[4096];
            try
            {
                for (int count; (count = tty.Read(buffer, 0, buffer.Length)) > 0;)
                {
                    received.AddRange(buffer.Take(count));
                    int start, end;
                    while ((start = received.IndexOf(STX)) >= 0 && (end = received.IndexOf(ETX, start)) >= 0 && end + 1 < received.Count)
                    {
                        var body = received.Skip(start + 1).Take(end - start - 1).ToArray();
                        var lrc = received[end + 1];
                        received.RemoveRange(0, end + 2);
                        var answer = Lrc(body) == lrc ? Handle(Encoding.UTF8.GetString(body)) : Message("Error", ("DisplayMessage", "LRC error"));
                        if (answer == null) continue;
                        var data = Encoding.UTF8.GetBytes(answer);
                        var frame = new[] { STX }.Concat(data).Concat(new[] { ETX, Lrc(data) }).ToArray();
                        tty.Write(frame, 0, frame.Length);
                        tty.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static byte Lrc(byte[] body) => body.Aggregate(ETX, (x, b) => (byte)(x ^ b));

        private static string Message(string type, params (string Name, object Value)[] fields)
        {
            return string.Join(FS.ToString(), new[] { type }.Concat(fields.Where(f => f.Value != null).Select(f => f.Name + "=" + Convert.ToString(f.Value, CultureInfo.InvariantCulture))));
        }

        /// <summary>The answer to one request, or null when the terminal stays silent.</summary>
        private string Handle(string request)
        {
            var parts = request.Split(FS);
            var fields = parts.Skip(1).Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            lock (_lock)
            {
                try
                {
                    switch (parts[0])
                    {
                        case "AuthorisationRequest": return Authorisation(fields);
                        case "AdministrativeRequest": return Administrative(fields);
                    }
                }
                catch (Exception ex) when (ex is KeyNotFoundException || ex is FormatException)
                {
                }
                return Message("Error", ("DisplayMessage", "Neispravan zahtjev"));
            }
        }

        private string Administrative(Dictionary<string, string> fields)
        {
            var command = fields["CommandType"];
            bool success = true;
            if (command == "AdministrativeCommandType_Logon")
            {
                var info = (fields.TryGetValue("Info", out var i) ? i : "").Split(';');
                success = info.Length == 2 && info[0] == "L" + _cashier && info[1] == "P" + _passwordHash;
                _loggedOn |= success;
            }
            else if (command == "AdministrativeCommandType_Reset")
                _loggedOn = false;
            else
                throw new FormatException();
            return Message("AdministrativeResponse", ("CommandType", command), ("CommandResponse", success ? "Success" : "Failure"));
        }

        private string Authorisation(Dictionary<string, string> fields)
        {
            var sequence = fields["SequenceNumber"];
            var type = fields["TransactionType"];
            if (type == "TransactionType_Retry")
                return _answers.TryGetValue(sequence, out var stored) ? stored : Refused(sequence, type, null, "Nema transakcije s tim brojem");
            if (!_loggedOn)
                return Answer(sequence, type, "LogonRequired", null, ("DisplayMessage", "Potrebna prijava blagajnika"));

            string answer;
            bool silent = false;
            switch (type)
            {
                case "TransactionType_Authorisation":
                    var amount = Amount(fields);
                    if (amount % 100 == 99) answer = Refused(sequence, type, "51", null);
                    else if (amount % 100 == 98) answer = Answer(sequence, type, "CanceledByUser", null);
                    else
                    {
                        silent = amount % 100 == 96;
                        answer = Approved(sequence, type, "PRODAJA", amount, amount % 100 == 97 ? (amount + 5) / 10 : (ulong?)null, true);
                    }
                    break;
                case "TransactionType_Cancellation":
                    var number = uint.Parse(fields["TransactionNumber"]);
                    if (_sales.TryGetValue(number, out var sale) && !sale.Cancelled && fields.TryGetValue("AuthorisationCode", out var code) && code == sale.AuthorizationCode)
                    {
                        _sales[number] = (sale.Amount, sale.AuthorizationCode, true);
                        answer = Approved(sequence, type, "STORNO", sale.Amount, null, false);
                    }
                    else answer = Refused(sequence, type, null, "Transakcija ne postoji ili je već stornirana");
                    break;
                case "TransactionType_BalanceInquiry":
                    answer = Answer(sequence, type, "TransactionAcceptedWithoutAuthorisation", "00", ("TransactionName", "STANJE"), ("AdditionalInformation", _balance));
                    break;
                case "TransactionType_MerchantTopUpBalance":
                    var topUp = Amount(fields);
                    if (_balance + topUp > 100000) answer = Refused(sequence, type, "P1", null);
                    else
                    {
                        _balance += topUp;
                        answer = Approved(sequence, type, "UPLATA", topUp, null, false, ("AdditionalInformation", _balance));
                    }
                    break;
                case "TransactionType_MerchantWithdrawCash":
                    if (_balance == 0) answer = Refused(sequence, type, "51", null);
                    else
                    {
                        answer = Approved(sequence, type, "ISPLATA", _balance, null, false, ("AdditionalInformation", 0));
                        _balance = 0;
                    }
                    break;
                default:
                    throw new FormatException();
            }
            _answers[sequence] = answer;
            return silent ? null : answer;
        }

        private static ulong Amount(Dictionary<string, string> fields)
        {
            var amount = ulong.Parse(fields["TransactionAmount1"]);
            return amount > 0 ? amount : throw new FormatException();
        }

        private string Approved(string sequence, string type, string name, ulong amount, ulong? tip, bool isSale, params (string, object)[] more)
        {
            var number = ++_lastTransactionNumber;
            var authorizationCode = ((number * 7919UL + ulong.Parse(sequence) * 31 + amount) % 1000000).ToString("D6");
            if (isSale) _sales[number] = (amount, authorizationCode, false);
            return Answer(sequence, type, "TransactionAcceptedWithAuthorisation", "00", new (string, object)[]
            {
                ("TransactionName", name), ("Amount1", amount), ("Amount2", tip), ("TransactionNumber", number),
                ("TransactionIdentifier", $"{TID}-{number:D6}"), ("AuthorizationCode", authorizationCode),
            }.Concat(more).ToArray());
        }

        private string Refused(string sequence, string type, string isoResponse, string displayMessage)
        {
            return Answer(sequence, type, "TransactionRefused", isoResponse, ("DisplayMessage", displayMessage));
        }

        /// <summary>An AuthorisationResponse; a card is read except when the user cancelled or logon is required.</summary>
        private static string Answer(string sequence, string type, string flag, string isoResponse, params (string, object)[] more)
        {
            var card = flag == "CanceledByUser" || flag == "LogonRequired" ? new (string, object)[0] : new (string, object)[]
            {
                ("CardNumber", "535108******4422"), ("ExpirationDate", "2812"), ("CompanyName", "MASTERCARD"), ("ApplicationLabel", "Debit Mastercard"),
                ("CardDataSource", "ContactlessEMV"), ("AID", "A0000000041010"),
            };
            return Message("AuthorisationResponse", new (string, object)[]
            {
                ("SequenceNumber", sequence), ("TransactionType", type), ("TransactionFlag", flag), ("VisaTicketISOResponse", isoResponse),
                ("TransactionDateTime", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)), ("TID", TID), ("CurrencySymbol", "EUR"),
                ("SignatureRequired", 0), ("MerchantName", "Stand-in trgovina"), ("MerchantAddress", "Ilica 1, Zagreb"),
            }.Concat(card).Concat(more).ToArray());
        }

        private static string PasswordHash(string password)
        {
            var data = new byte[9];
            Encoding.UTF8.GetBytes(password).CopyTo(data, 0);
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(data).Select(b => b.ToString("X2")));
        }
    }
}
