/*
 * Pays with an Order and a User attached, or cancels the transaction stored by the last pay,
 * through the COM adapter. Arguments without "=" are the amount and an optional tcp:HOST:PORT.
 * code= sets the product's external code, last= the LastTransactionId sent with a cancel, and
 * country= the adapter's country, defaulting to "HR". All other settings become string custom
 * configurations. Any argument other than "pay" in the operation slot runs a cancel.
 */
using System;
using System.IO;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;

// Pay or cancel with the order and cashier the POS holds (gateways that read the order's payment method or the product's
// external code, and check the last transaction on cancel):
//   PosExample order <type> <pay|cancel> [amount] [tcp:HOST:PORT|dll] [code=PRODUCT_EXTERNAL_CODE] [last=LAST_TRANSACTION_ID] [Key=Value ...]
static class OrderCommand
{
    public static int Run(string[] args)
    {
        var type = (PaymentGatewayType)Enum.Parse(typeof(PaymentGatewayType), args[1], true);
        var settings = Program.Settings(args);
        var rest = args.Skip(3).Where(a => !a.Contains("=")).ToArray();
        var amount = rest.Length > 0 ? decimal.Parse(rest[0], System.Globalization.CultureInfo.InvariantCulture) : 0;
        // Anything but tcp:HOST:PORT in the second position, or nothing there, selects the DLL
        // interface with port 0.
        var tcp = rest.Length > 1 && rest[1].StartsWith("tcp:") ? rest[1].Split(':') : null;
        var device = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = type, DeviceId = "1", TerminalId = 1, InterfaceType = tcp != null ? PaymentGatewayInterfaceType.Tcp : PaymentGatewayInterfaceType.DLL,
            TcpDeviceIpAddress = tcp?[1], TcpDeviceIpPort = tcp != null ? int.Parse(tcp[2]) : 0 };
        var configs = settings.Where(s => s.Key != "code" && s.Key != "last" && s.Key != "country").Select(s => new PosCustomConfiguration { Name = s.Key, StringValue = s.Value }).ToArray();
        var pos = new POS { Id = 1, Name = "POS 1" };
        var user = new User { Id = 7, Name = "blagajnik" };
        var adapter = new ComPaymentGatewayAdapter(type, settings.TryGetValue("country", out var country) ? country : "HR", false);
        PaymentGatewayTransaction transaction;
        object response;
        if (args[2] == "pay")
        {
            // A one-item order whose total is the whole amount, with payment method 3 and product
            // 1. Without code= the external code is null.
            var order = new Order { PaymentMethod = new PaymentMethod { Id = 3 }, OrderItems = new[] { new OrderItem { Quantity = 1, Total = amount, Product = new Product { Id = 1, ExternalCode = settings.TryGetValue("code", out var code) ? code : null } } } };
            var pay = adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = 1, POS = pos, User = user, Order = order });
            transaction = pay.PaymentGatewayTransaction; response = pay;
        }
        else
        {
            var last = JsonConvert.DeserializeObject<PaymentGatewayTransaction>(File.ReadAllText("last-transaction.json"));
            // A stored transaction without an Id gets Id 1, which also becomes the default
            // LastTransactionId below.
            last.Id = last.Id ?? 1;
            var cancel = adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = 1, POS = pos, UserId = user.Id, TerminalId = 1, Transaction = last,
                ExtraInfo = new PaymentGatewayExtraInfo { LastTransactionId = settings.TryGetValue("last", out var id) ? long.Parse(id) : last.Id.Value } });
            transaction = cancel.PaymentGatewayTransaction; response = cancel;
        }
        Program.PrintResponse(adapter, response);
        // Only a pay replaces last-transaction.json; a cancel leaves it in place, so the same
        // transaction can be read again.
        if (transaction != null && args[2] == "pay")
            File.WriteAllText("last-transaction.json", JsonConvert.SerializeObject(transaction));
        return 0;
    }
}
