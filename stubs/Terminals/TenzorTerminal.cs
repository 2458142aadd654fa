// Stands in for a Tenzor cashless card reader/writer (GAT writer) on TCP: one XML request per connection
// (<GatWriter><Request><Id>...</Id>...</Request></GatWriter>), answered with <GatWriter><Response>...</Response></GatWriter>,
// then the connection is closed.
//   dotnet run --project stubs/Terminals -- tenzor <port> [cardUid] [balance]
// One card lies on the reader (cardUid, default 1234567890; 0 = none). Each card UID keeps its own balance in cents
// (the card on the reader starts with balance, default 0.00). getcardnumber: the UID, or ErrorCode 1 NO_CARD;
// getbail: the balance; increasebail/decreasebail: add/take Amount, decreasebail beyond the balance is ErrorCode 2
// INSUFFICIENT_BAIL; a UID that is not on the reader is ErrorCode 3 CARD_NOT_PRESENT; beep: ErrorCode 0.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Terminals
{
    public class TenzorTerminal : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly Dictionary<long, long> _balances = new Dictionary<long, long>();

        /// <summary>UID of the card on the reader (0: no card).</summary>
        public long CardUid { get; set; }

        public static void Run(string[] args)
        {
            var uid = args.Length > 2 ? long.Parse(args[2]) : 1234567890;
            var balance = args.Length > 3 ? decimal.Parse(args[3], CultureInfo.InvariantCulture) : 0;
            using (var terminal = Start(int.Parse(args[1]), uid, balance))
            {
                Console.WriteLine($"tenzor stand-in on 127.0.0.1:{args[1]}, card {uid} with {balance:0.00}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static TenzorTerminal Start(int port, long cardUid, decimal balance) => new TenzorTerminal(port, cardUid, balance);

        private TenzorTerminal(int port, long cardUid, decimal balance)
        {
            CardUid = cardUid;
            _balances[cardUid] = (long)(balance * 100);
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public decimal Balance(long uid) { lock (_balances) return _balances.TryGetValue(uid, out var b) ? b / 100M : 0; }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var text = new StringBuilder();
                    var buffer = new byte[4096];
                    while (!text.ToString().Contains("</GatWriter>"))
                    {
                        int read = stream.Read(buffer, 0, buffer.Length);
                        if (read <= 0) return;
                        text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    }
                    var bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + Answer(XDocument.Parse(text.ToString()).Root.Element("Request")));
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception) { }
            }
        }

        private string Answer(XElement request)
        {
            var id = (string)request.Element("Id");
            long uid = (long?)request.Element("UID") ?? 0;
            long amount = (long?)request.Element("Amount") ?? 0;
            lock (_balances)
            {
                if (id == "beep") return Response(0, "OK", "");
                if (id == "getcardnumber")
                    return CardUid == 0 ? Response(1, "NO_CARD", "No card on the reader") : Response(0, "OK", "", $"<UID>{CardUid}</UID>");
                if (uid == 0 || uid != CardUid) return Response(3, "CARD_NOT_PRESENT", $"Card {uid} is not on the reader");
                _balances.TryGetValue(uid, out var balance);
                switch (id)
                {
                    case "getbail":
                        return Response(0, "OK", "", $"<UID>{uid}</UID><Amount>{balance}</Amount>");
                    case "increasebail":
                        _balances[uid] = balance + amount;
                        return Response(0, "OK", "", $"<UID>{uid}</UID><Amount>{balance + amount}</Amount>");
                    case "decreasebail":
                        if (amount > balance) return Response(2, "INSUFFICIENT_BAIL", "Not enough on the card");
                        _balances[uid] = balance - amount;
                        return Response(0, "OK", "", $"<UID>{uid}</UID><Amount>{balance - amount}</Amount>");
                    default:
                        return Response(9, "UNKNOWN_REQUEST", $"Unknown request {id}");
                }
            }
        }

        private static string Response(int code, string constant, string message, string data = "") =>
            $"<GatWriter><Response><ErrorCode>{code}</ErrorCode><ErrorConst>{constant}</ErrorConst><ErrorMessage>{message}</ErrorMessage>{data}</Response></GatWriter>";

        public void Dispose() => _listener.Stop();
    }
}
