/*
 * Runs one operation through EcrDeviceManager directly, without the COM adapter. It builds a
 * device configuration from the last plain argument, either tcp or serial. It turns the remaining
 * Key=Value settings into POS custom configurations, connects, sends the chosen command and prints
 * the serialized result. pay and cancel share last-transaction.json in the working directory.
 */
using System;
using System.IO;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Managers.Devices;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;

// The ecr subcommand: mStart ECR terminals have no gateway class, the POS drives EcrDeviceManager itself.
//   PosExample ecr <pay|cancel|balance|topup|cashout|logon|reset> [amount] <tcp:HOST:PORT|serial:N> [seq=N] [cashier=C] [password=P] [Key=Value ...]
// pay saves its transaction to last-transaction.json, which cancel reverses.
// Other Key=Value pairs (e.g. ECR.MSTART.TransactionTimeout=5) become POS custom configurations.
static class Ecr
{
    public static int Run(string[] args)
    {
        var settings = Program.Settings(args);
        var rest = args.Skip(2).Where(a => !a.Contains("=")).ToArray();
        var amount = rest.Length > 1 ? decimal.Parse(rest[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
        var device = rest.Last().Split(':');
        var config = new PaymentGatewayDeviceConfiguration { DeviceId = "1", TerminalId = 1, Cashier = settings.TryGetValue("cashier", out var c) ? c : "1", CashierPassword = settings.TryGetValue("password", out var p) ? p : "1234" };
        // Only the prefix "tcp" selects TCP, with parts 1 and 2 as host and port. Any other prefix
        // is treated as serial, and its second part is parsed as the port number with fixed line
        // settings.
        if (device[0] == "tcp") { config.InterfaceType = Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayInterfaceType.Tcp; config.TcpConfiguration = new DeviceTcpConfiguration(device[1], int.Parse(device[2])); }
        else { config.InterfaceType = Lorvodor.Ecr.Payments.Sdk.Enums.PaymentGatewayInterfaceType.Serial; config.SerialConfiguration = new DeviceSerialConfiguration(int.Parse(device[1]), false, 8, 9600, false); }
        // Only seq, cashier and password are reserved, so every other setting becomes a config.
        // E.g. Timeout=5 gives DecimalValue 5, while a non-numeric value gives StringValue.
        var configs = settings.Where(s => !new[] { "seq", "cashier", "password" }.Contains(s.Key)).Select(s => decimal.TryParse(s.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? new PosCustomConfiguration { Name = s.Key, DecimalValue = d } : new PosCustomConfiguration { Name = s.Key, StringValue = s.Value }).ToArray();
        int seq = settings.TryGetValue("seq", out var seqText) ? int.Parse(seqText) : 1;
        var pos = new POS { Id = 1, Name = "POS 1" };
        // The manager is disposed when the block ends, also when an operation throws. Its log
        // callback prints only the level and message, dropping data and exception.
        using (var manager = new EcrDeviceManager(config, configs, (level, message, data, exception) => Console.WriteLine($"log {level}: {message}")))
        {
            // Connect runs before the switch, so an unknown operation is reported only after the
            // device has been connected.
            manager.Connect(config);
            object result;
            switch (args[1])
            {
                // The whole pay result is written out. cancel later deserializes that same file as
                // a PaymentGatewayTransaction, so it fails if no pay has run in this directory.
                case "pay": result = manager.Authorize(1, amount, seq, new User { Id = 1, Name = "Blagajnik" }, pos, DateTime.Now); File.WriteAllText("last-transaction.json", JsonConvert.SerializeObject(result)); break;
                case "cancel": result = manager.CancelPreviousTransaction(JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText("last-transaction.json")), seq, pos, 1, DateTime.Now, 1); break;
                case "balance": result = manager.GetBalance(pos, seq, 1, 1, DateTime.Now); break;
                case "topup": result = manager.TopUp(amount, seq, pos, 1, 1, DateTime.Now); break;
                case "cashout": result = manager.Cashout(pos, seq, 1, 1, DateTime.Now); break;
                case "logon": result = manager.Logon(seq); break;
                case "reset": result = manager.ResetTerminal(seq); break;
                default: throw new ArgumentException("unknown ecr operation " + args[1]);
            }
            Console.WriteLine("response: " + JsonConvert.SerializeObject(result, Formatting.Indented));
        }
        // Returns 0 whatever the response reports; only exceptions reach Main's error path and
        // exit code 1.
        return 0;
    }
}
