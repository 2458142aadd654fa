// Stands in for a Cashlogy cash machine on TCP: '#'-delimited commands, '#'-delimited replies.
//   dotnet run --project stubs/Terminals -- cashlogy <port>
// A connection must send #I# (initialize) first, else every command is answered #ER:ILLEGAL#. #E# closes (uninitializes).
// #C#op#till#price#...#: the customer inserts the price rounded up to whole 5.00 notes, the machine returns the rest:
// #0#inserted#returned#0#0#. Price ending in .98: the customer cancels (#CANCEL#0#0#0#0#); ending in .99: nothing
// inserted in time (#ER:TIMEOUT#0#0#0#0#). #P#amount#...#: dispenses from the cash box (100.00 float plus what it took),
// #0#amount#amount#, or #CANCEL#0#0# when the box holds less. #B# (back office) answers #0#.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Terminals
{
    public class CashlogyTerminal : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly System.Collections.Generic.List<TcpClient> _clients = new System.Collections.Generic.List<TcpClient>();
        private long _cashBox = 10000;

        public static void Run(string[] args)
        {
            using (var terminal = Start(int.Parse(args[1])))
            {
                Console.WriteLine($"cashlogy stand-in on 127.0.0.1:{args[1]}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static CashlogyTerminal Start(int port) => new CashlogyTerminal(port);

        private CashlogyTerminal(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients) _clients.Add(client);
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
                var stream = client.GetStream();
                var initialized = false;
                var buffer = new byte[256];
                try
                {
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        var reply = Answer(Encoding.ASCII.GetString(buffer, 0, read).Split('#'), ref initialized);
                        var bytes = Encoding.ASCII.GetBytes(reply);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception) { }
            }
        }

        private string Answer(string[] command, ref bool initialized)
        {
            var code = command.Length > 1 ? command[1] : "";
            if (code == "I") { initialized = true; return "#0#"; }
            if (code == "E") { initialized = false; return "#0#"; }
            if (!initialized) return "#ER:ILLEGAL#";
            switch (code)
            {
                case "C":
                    long price = long.Parse(command[4]);
                    if (price % 100 == 98) return "#CANCEL#0#0#0#0#";
                    if (price % 100 == 99) return "#ER:TIMEOUT#0#0#0#0#";
                    long inserted = (price + 499) / 500 * 500;
                    lock (this) _cashBox += price;
                    return $"#0#{inserted}#{inserted - price}#0#0#";
                case "P":
                    long amount = long.Parse(command[2]);
                    lock (this)
                    {
                        if (amount > _cashBox) return "#CANCEL#0#0#";
                        _cashBox -= amount;
                    }
                    return $"#0#{amount}#{amount}#";
                case "B":
                    return "#0#";
                default:
                    return "#ER:UNKNOWN#";
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }
    }
}
