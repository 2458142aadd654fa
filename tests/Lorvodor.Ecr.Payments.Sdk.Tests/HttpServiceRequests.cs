/*
 * Builds the COM adapters, device configurations, custom settings and authorize or cancel requests
 * that the HTTP-service tests share. The POS, user and order values are fixed, so callers only
 * vary the amount, device, settings and tip configuration.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>COM requests as the POS builds them for the tests of the HTTP payment services (HandpointCloud, KEKS, VnePaymentMachine).</summary>
    static class HttpServiceRequests
    {
        public static ComPaymentGatewayAdapter Adapter(PaymentGatewayType type)
        {
            var adapter = new ComPaymentGatewayAdapter();
            adapter.SetPaymentGateway(type, "HR", false);
            return adapter;
        }

        /// <summary>
        /// A null ip selects the DLL interface, and any address selects Tcp and is stored as
        /// TcpDeviceIpAddress. DeviceId PAX-1 and TerminalId 7 stay fixed.
        /// </summary>
        public static PaymentGatewayDeviceConfiguration Device(PaymentGatewayType type, string cashier = "HASH", string password = "API-KEY", string ip = null) =>
            new PaymentGatewayDeviceConfiguration { PaymentGatewayType = type, DeviceId = "PAX-1", TerminalId = 7, Cashier = cashier, CashierPassword = password,
                InterfaceType = ip == null ? PaymentGatewayInterfaceType.DLL : PaymentGatewayInterfaceType.Tcp, TcpDeviceIpAddress = ip };

        /// <summary>
        /// Materializes a sequence, such as the Concat in HandpointSettings, and forwards it to the
        /// array overload.
        /// </summary>
        public static PosCustomConfiguration[] Settings(System.Collections.Generic.IEnumerable<object> nameValues) => Settings(nameValues.ToArray());

        /// <summary>
        /// Reads alternating name/value pairs. A string value becomes StringValue, and anything
        /// else goes through Convert.ToDecimal into DecimalValue. For example, ("A", "x", "B", 20)
        /// gives A as string x and B as decimal 20. An unpaired trailing element is dropped,
        /// because Length / 2 rounds down.
        /// </summary>
        public static PosCustomConfiguration[] Settings(params object[] nameValues) =>
            Enumerable.Range(0, nameValues.Length / 2).Select(i => nameValues[2 * i + 1] is string s
                ? new PosCustomConfiguration { Name = (string)nameValues[2 * i], StringValue = s }
                : new PosCustomConfiguration { Name = (string)nameValues[2 * i], DecimalValue = Convert.ToDecimal(nameValues[2 * i + 1]) }).ToArray();

        /// <summary>
        /// The single order item has quantity 2 and a Total equal to the amount, and
        /// EcrSequentialNumber is 1.
        /// </summary>
        public static AuthorizeRequest Pay(decimal amount, PaymentGatewayDeviceConfiguration device, PosCustomConfiguration[] settings, string tipConfiguration = null) =>
            new AuthorizeRequest
            {
                AccountingDate = DateTime.Now, AuthorizeAmount = amount, DeviceConfiguration = device, PosCustomConfigurations = settings, EcrSequentialNumber = 1,
                POS = new POS { Id = 1, Name = "POS 1" }, User = new User { Id = 3 },
                Order = new Order { PaymentMethod = new PaymentMethod { Id = 2, Name = "Kartica" }, OrderItems = new[] { new OrderItem { Quantity = 2, Total = amount, Product = new Product { Id = 1, Name = "Kava" } } } },
                ExtraInfo = new PaymentGatewayExtraInfo { LorvodorEpayTipConfiguration = tipConfiguration }
            };

        /// <summary>
        /// Uses EcrSequentialNumber 2 and, unlike Pay, sets no User.
        /// </summary>
        public static CancelTransactionRequest Cancel(PaymentGatewayTransaction transaction, PaymentGatewayDeviceConfiguration device, PosCustomConfiguration[] settings) =>
            new CancelTransactionRequest { AccountingDate = DateTime.Now, Transaction = transaction, DeviceConfiguration = device, PosCustomConfigurations = settings, EcrSequentialNumber = 2, POS = new POS { Id = 1, Name = "POS 1" } };
    }
}
