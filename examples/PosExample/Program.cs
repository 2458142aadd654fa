/*
 * Plays the POS from the command line. The first argument selects the catalogue dump, another
 * subcommand class, slip printing, or otherwise a gateway type for Run. Run builds one request
 * from the positional amount and device spec plus the Key=Value settings, and sends it through a
 * ComPaymentGatewayAdapter bound to that gateway and country. It prints the response with the
 * adapter's events and logs, and for replies that carry a transaction also prints a customer slip.
 * Any exception ends in Main's catch, which prints the message and returns 1.
 */
using System;
using System.IO;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

// Plays the POS: builds the COM requests, calls ComPaymentGatewayAdapter / ComSlipBuilderAdapter, prints what comes back.
//   PosExample catalogue
//   PosExample <type> <pay|cancel|topup|cashout|status|signin|init|closeday> [amount] [tcp:HOST:PORT|serial:N|dll] [Key=Value ...]
//   PosExample slip <type> <transaction.json> [merchant] [copy]
// Reserved keys: country=HR (default), seq=N (ECR sequential number), uid=CARD (card UID for cashless cards), tip=T (tip). A pay saves its transaction to last-transaction.json,
// which cancel reads. Other Key=Value pairs become POS custom configurations (numbers as decimals, the rest as strings).
static class Program
{
    const string LastTransactionFile = "last-transaction.json";

    static int Main(string[] args)
    {
        try
        {
            // Exit codes are 2 for no arguments, 1 for any exception, and 0 otherwise, including
            // when a response reports a failed operation.
            if (args.Length == 0) { Console.WriteLine("usage: PosExample catalogue | <type> <operation> [amount] [device] [Key=Value...] | slip <type> <transaction.json> [merchant] [copy]"); return 2; }
            if (args[0] == "catalogue") { Console.WriteLine(new ComPaymentGatewayAdapter().GetPaymentGatewaysInfoJson()); return 0; }
            // These subcommands are matched before Settings and country are read here, and each
            // receives the full args array, args[0] included.
            if (args[0] == "order") return OrderCommand.Run(args);
            if (HttpServices.Commands.Contains(args[0])) return HttpServices.Run(args);
            if (args[0] == "epay") return EPayExample.Run(args);
            if (args[0] == "command") return Commands.Run(args);
            if (args[0] == "ecr") return Ecr.Run(args);
            var settings = Settings(args);
            var country = settings.TryGetValue("country", out var c) ? c : "HR";
            if (args[0] == "slip")
            {
                // Accepts any casing of a PaymentGatewayType member name; an unknown name throws
                // ArgumentException, which the catch reports.
                var type = (PaymentGatewayType)Enum.Parse(typeof(PaymentGatewayType), args[1], true);
                // merchant and copy are matched as bare words anywhere in args, so their position
                // does not matter. args[2] must be the JSON file path.
                PrintSlip(type, country, JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText(args[2])), args.Contains("merchant"), args.Contains("copy"));
                return 0;
            }
            return Run((PaymentGatewayType)Enum.Parse(typeof(PaymentGatewayType), args[0], true), args[1], args.Skip(2).Where(a => !a.Contains("=")).ToArray(), settings, country);
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// rest[0] is parsed as the amount whenever rest is non-empty, so operations that need no
    /// amount still take one (e.g. 0) before a device spec. With an empty rest, the amount is 0 and
    /// the device is "dll".
    /// </summary>
    static int Run(PaymentGatewayType type, string operation, string[] rest, System.Collections.Generic.Dictionary<string, string> settings, string country)
    {
        var adapter = new ComPaymentGatewayAdapter();
        // Binds the adapter to this type and country before any request is built; every call below
        // goes through that binding.
        adapter.SetPaymentGateway(type, country, false);
        decimal amount = rest.Length > 0 ? decimal.Parse(rest[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
        var device = Device(type, rest.Length > 1 ? rest[1] : "dll");
        // Reserved keys are filtered out and the rest become configs. A value that parses as an
        // invariant decimal (e.g. "30" or "2.5") goes to DecimalValue, anything else (e.g. "yes")
        // to StringValue.
        var configs = settings.Where(s => s.Key != "country" && s.Key != "seq" && s.Key != "uid" && s.Key != "tip").Select(s => decimal.TryParse(s.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? new PosCustomConfiguration { Name = s.Key, DecimalValue = d } : new PosCustomConfiguration { Name = s.Key, StringValue = s.Value }).ToArray();
        // seq defaults to 1; a non-integer value throws FormatException.
        int seq = settings.TryGetValue("seq", out var seqText) ? int.Parse(seqText) : 1;
        var pos = new POS { Id = 1, Name = "POS 1" };
        // uid and tip go into every request that takes ExtraInfo. Absent keys leave Uid and
        // ForcedTipAmount null, and tip must parse as an invariant decimal.
        var extraInfo = new PaymentGatewayExtraInfo { Uid = settings.TryGetValue("uid", out var uid) ? uid : null,
            ForcedTipAmount = settings.TryGetValue("tip", out var tip) ? decimal.Parse(tip, System.Globalization.CultureInfo.InvariantCulture) : (decimal?)null };
        object response;
        // Stays null for status, signin, init and closeday, so nothing is saved and no slip is
        // printed for them.
        PaymentGatewayTransaction transaction = null;
        switch (operation)
        {
            case "pay":
                var pay = adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, User = new User { Id = 1, Name = "Cashier" }, Order = new Order { PaymentMethod = new PaymentMethod { Id = 1, Name = "Card" } }, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = pay.PaymentGatewayTransaction; response = pay; break;
            case "cancel":
                // Reverses whatever last-transaction.json holds, which may come from Program, Ecr
                // or HttpServices. A missing file throws FileNotFoundException.
                var cancel = adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, UserId = 1, TerminalId = device.TerminalId, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo,
                    Transaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText(LastTransactionFile)) });
                transaction = cancel.PaymentGatewayTransaction; response = cancel; break;
            case "topup":
                var topUp = adapter.TopUp(new TopUpRequest { AccountingDate = DateTime.Now, Amount = amount, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = topUp.PaymentGatewayTransaction; response = topUp; break;
            case "cashout":
                var cashout = adapter.Cashout(new CashoutRequest { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = cashout.PaymentGatewayTransaction; response = cashout; break;
            case "status":
                response = adapter.CardStatus(new CardStatusRequest { DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo }); break;
            case "signin":
                response = adapter.CashierSignIn(new CashierSignInRequest { DeviceConfiguration = device, PosCustomConfigurations = configs, POS = pos }); break;
            case "init":
                response = adapter.Initialize(new InitializeRequest { TerminalId = device.TerminalId, DeviceConfiguration = device, PosCustomConfigurations = configs }); break;
            case "closeday":
                response = adapter.CloseDay(new CloseDayRequest { TerminalId = device.TerminalId, DeviceConfiguration = device, PosCustomConfigurations = configs, POS = pos }); break;
            default:
                throw new ArgumentException("unknown operation " + operation);
        }
        PrintResponse(adapter, response);
        if (transaction != null)
        {
            // Only pay overwrites the saved transaction. A cancel leaves the file as it is, so
            // repeating cancel sends the same transaction again.
            if (operation == "pay") File.WriteAllText(LastTransactionFile, JsonConvert.SerializeObject(transaction));
            // The slip is always the customer original, whatever the result code.
            PrintSlip(type, country, transaction, false, false);
        }
        return 0;
    }

    /// <summary>The Key=Value arguments.</summary>
    internal static System.Collections.Generic.Dictionary<string, string> Settings(string[] args)
    {
        // Splitting with a limit of 2 keeps any later '=' in the value, so "a=b=c" maps a to
        // "b=c". Keys are case-sensitive, and a repeated key makes ToDictionary throw
        // ArgumentException.
        return args.Where(a => a.Contains("=")).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);
    }

    /// <summary>Prints the response, the device events and the logs the adapter gathered.</summary>
    internal static void PrintResponse(ComPaymentGatewayAdapter adapter, object response, bool withEventsAndLogs = true)
    {
        Console.WriteLine("response: " + JsonConvert.SerializeObject(response, Formatting.Indented));
        // With withEventsAndLogs false, the event and log reads are skipped entirely.
        if (!withEventsAndLogs) return;
        Console.WriteLine("events: " + adapter.PopEventsJson());
        foreach (var log in adapter.FetchLogs()) Console.WriteLine($"log {log.Level}: {log.Message} {log.ExceptionMessage}");
    }

    static PaymentGatewayDeviceConfiguration Device(PaymentGatewayType type, string device)
    {
        var parts = device.Split(':');
        // Baud rate and data bits are filled in for every interface type. TerminalId 1 is also
        // copied into the cancel, init and closeday requests.
        var config = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = type, DeviceId = "1", TerminalId = 1, SerialDeviceBaudRate = 9600, SerialDeviceDataBits = 8 };
        switch (parts[0])
        {
            case "tcp": config.InterfaceType = PaymentGatewayInterfaceType.Tcp; config.TcpDeviceIpAddress = parts[1]; config.TcpDeviceIpPort = int.Parse(parts[2]); break;
            case "serial": config.InterfaceType = PaymentGatewayInterfaceType.Serial; config.SerialDeviceComPort = int.Parse(parts[1]); break;
            default: config.InterfaceType = PaymentGatewayInterfaceType.DLL; break;
        }
        return config;
    }

    static void PrintSlip(PaymentGatewayType type, string country, PaymentGatewayTransaction transaction, bool merchant, bool copy)
    {
        // A new slip builder is made for each call, using the same gateway type and country as the
        // payment.
        var slips = new ComSlipBuilderAdapter(type, country, false);
        // RowLength 40 matches the 40-dash line drawn for AddDashRow below.
        var slip = slips.BuildSlip(new BuildSlipRequest { PaymentGatewayTransaction = transaction, RowLength = 40, IsCopy = copy, SlipRecipientType = merchant ? SlipRecipientType.Merchant : SlipRecipientType.Customer, PosCustomConfigurations = new PosCustomConfiguration[0] });
        if (!slip.Success) { Console.WriteLine("slip error: " + slip.ErrorMessage); return; }
        Console.WriteLine("slip:");
        // PrintDocument is JSON with a Commands array, and each command becomes one console line
        // prefixed "| ". AddDashRow prints 40 dashes. Any other command prints only its
        // string-valued properties, joined by spaces, skipping the PrintDocumentComandType field.
        foreach (var command in Newtonsoft.Json.Linq.JObject.Parse(slip.PrintDocument)["Commands"])
            Console.WriteLine((int)command["PrintDocumentComandType"] == (int)Lorvodor.Ecr.Payments.Sdk.Models.Printing.PrintDocumentCommandType.AddDashRow ? "| " + new string('-', 40)
                : "| " + string.Join(" ", command.Children<Newtonsoft.Json.Linq.JProperty>().Where(p => p.Name != "PrintDocumentComandType" && p.Value.Type == Newtonsoft.Json.Linq.JTokenType.String).Select(p => (string)p.Value)));
    }
}
