/*
 * Runs one ePay operation and stores the transaction it returns. Activate goes through a gateway
 * from PaymentGatewayFactory; every other operation goes through the COM adapter. Arguments
 * without "=" are positional (amount, then interface), and Key=Value pairs are settings. Settings
 * listed in `own` fill the device configuration, sequence number, country and extra info, and the
 * rest become custom configurations. After the call the response is printed. A non-null
 * transaction is written to epay-<operation>.json and, for pay and topup, also to
 * last-transaction.json, which a later cancel reads back.
 */
using System;
using System.IO;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

// The ePay runs: their device configuration carries the cashier (cloud master ID) and the cashier password (offline
// cashless event key), which the plain start does not set, and ActivateCard, which is not on the COM adapter, goes
// through the gateway PaymentGatewayFactory creates.
//   PosExample epay <type> <pay|cancel|topup|cashout|status|activate> [amount] [tcp:HOST:PORT|serial:N|dll] [cashier=ID] [password=KEY] [tip=T] [restriction=R] [Key=Value ...]
// A pay or top-up is saved to last-transaction.json (which cancel reverses), every transaction to epay-<operation>.json
// for `PosExample slip <type> epay-<operation>.json`.
static class EPayExample
{
    public static int Run(string[] args)
    {
        var type = (PaymentGatewayType)Enum.Parse(typeof(PaymentGatewayType), args[1], true);
        var operation = args[2];
        // Anything containing "=" is a setting, so rest[0] is the amount and rest[1] the
        // interface.
        var rest = args.Skip(3).Where(a => !a.Contains("=")).ToArray();
        var settings = Program.Settings(args);
        string Setting(string key) => settings.TryGetValue(key, out var value) ? value : null;
        // Settings this command uses itself; they are kept out of the custom configurations passed
        // to the gateway.
        var own = new[] { "country", "seq", "cashier", "password", "tip", "restriction" };
        // A value that parses as an invariant-culture number is sent as DecimalValue, anything
        // else as StringValue: "limit=1,000.5" gives DecimalValue 1000.5, and "mode=abc" gives
        // StringValue "abc".
        var configs = settings.Where(s => !own.Contains(s.Key)).Select(s => decimal.TryParse(s.Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? new PosCustomConfiguration { Name = s.Key, DecimalValue = d } : new PosCustomConfiguration { Name = s.Key, StringValue = s.Value }).ToArray();
        // Without a positional amount the amount is 0. The amount is parsed with the invariant
        // culture, so it needs a dot as decimal separator on any machine.
        decimal amount = rest.Length > 0 ? decimal.Parse(rest[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
        var parts = (rest.Length > 1 ? rest[1] : "dll").Split(':');
        // Cashier and CashierPassword stay null when cashier= or password= is not given.
        var device = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = type, DeviceId = "1", TerminalId = 1, Cashier = Setting("cashier"), CashierPassword = Setting("password"), InterfaceType = PaymentGatewayInterfaceType.DLL };
        if (parts[0] == "tcp") { device.InterfaceType = PaymentGatewayInterfaceType.Tcp; device.TcpDeviceIpAddress = parts[1]; device.TcpDeviceIpPort = int.Parse(parts[2]); }
        if (parts[0] == "serial") { device.InterfaceType = PaymentGatewayInterfaceType.Serial; device.SerialDeviceComPort = int.Parse(parts[1]); }
        var country = Setting("country") ?? "HR";
        // The ECR sequential number defaults to 1; a non-numeric seq= makes int.Parse throw before
        // anything is sent.
        int seq = int.Parse(Setting("seq") ?? "1");
        var pos = new POS { Id = 1, Name = "POS 1" };
        var extraInfo = new PaymentGatewayExtraInfo { LorvodorEpayTipConfiguration = Setting("tip"), LorvodorEpayPaymentRestriction = Setting("restriction") };

        var adapter = new ComPaymentGatewayAdapter();
        // Selects the gateway type and country on the adapter before any operation is called on
        // it.
        adapter.SetPaymentGateway(type, country, false);
        object response;
        PaymentGatewayTransaction transaction;
        switch (operation)
        {
            case "pay":
                var pay = adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = pay.PaymentGatewayTransaction; response = pay; break;
            case "cancel":
                var cancel = adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo,
                    Transaction = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText("last-transaction.json")) });
                transaction = cancel.PaymentGatewayTransaction; response = cancel; break;
            case "topup":
                var topUp = adapter.TopUp(new TopUpRequest { AccountingDate = DateTime.Now, Amount = amount, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = topUp.PaymentGatewayTransaction; response = topUp; break;
            case "cashout":
                var cashout = adapter.Cashout(new CashoutRequest { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = cashout.PaymentGatewayTransaction; response = cashout; break;
            case "status":
                var status = adapter.CardStatus(new CardStatusRequest { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = pos, ExtraInfo = extraInfo });
                transaction = status.PaymentGatewayTransaction; response = status; break;
            case "activate":
                // Activate uses a gateway created here, with its own logger and a subscription
                // that prints each device event handed to it.
                var gateway = new PaymentGatewayFactory().CreatePaymentGateway(type, country, false);
                gateway.Logger = (level, message, data, exception) => Console.WriteLine($"log {level}: {message} {exception?.Message}");
                gateway.Subscribe<Lorvodor.Ecr.Payments.Sdk.Helpers.Events.EcrDeviceEvent>(e => Console.WriteLine($"event {e.Type}: {e.Message}"));
                // The COM request models are mapped to SDK models with MapToModel. The returned
                // transaction is mapped back with MapToComModel so the storing code below handles
                // it like the others.
                var activate = gateway.ActivateCard(new Lorvodor.Ecr.Payments.Sdk.Messaging.ActivateCardRequest(pos.MapToModel(), 1, DateTime.Now, configs.Select(c => c.MapToModel()), device.MapToModel(), seq, extraInfo.MapToModel()));
                // A null transaction stays null through the ?. operator, so nothing is saved for
                // it.
                transaction = activate.PaymentGatewayTransaction?.MapToComModel(); response = new { activate.Success, activate.ErrorMessage, PaymentGatewayTransaction = transaction }; break;
            default:
                throw new ArgumentException("unknown operation " + operation);
        }
        // The third argument is false only for activate, whose response is the anonymous object
        // built above rather than an adapter response.
        Program.PrintResponse(adapter, response, operation != "activate");
        if (transaction != null)
        {
            // Only pay and topup replace last-transaction.json, so a cancel, cashout, status or
            // activate run leaves what the next cancel reverses.
            if (operation == "pay" || operation == "topup") File.WriteAllText("last-transaction.json", JsonConvert.SerializeObject(transaction));
            File.WriteAllText($"epay-{operation}.json", JsonConvert.SerializeObject(transaction));
        }
        return 0;
    }
}
