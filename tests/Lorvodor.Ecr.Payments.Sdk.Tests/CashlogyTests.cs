/*
 * Runs the Cashlogy gateway type, through ComPaymentGatewayAdapter and through a gateway from
 * PaymentGatewayFactory, against the CashlogyTerminal that CashlogyFixture opens on TCP port
 * 44010. The Pay and Dispense helpers wrap Authorize and CancelTransaction with fixed user 7, POS
 * 1 and sequence 1, so the tests differ only in amount, device and terminal id. The logged
 * commands carry amounts in cents: a 12.30 charge is logged as #C##101#1230#, and a 7.40 dispense
 * as #P#740#1#0#1#. The asserts check both the mapped transactions and the command text found in
 * the logs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Terminals;
using Xunit;
using Sdk = Lorvodor.Ecr.Payments.Sdk;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public sealed class CashlogyFixture : IDisposable
    {
        /// <summary>
        /// The field initializer starts the terminal when xUnit creates the fixture, before the
        /// class's first test. Dispose stops it after the last test.
        /// </summary>
        public const int Port = 44010;
        public readonly CashlogyTerminal Terminal = CashlogyTerminal.Start(Port);
        public void Dispose() => Terminal.Dispose();
    }

    // The SDK keeps one connection per TerminalId, and the stand-in wants #I# first on each connection:
    // every test uses its own TerminalId, so each one starts on a fresh, uninitialized connection.
    public class CashlogyTests : IClassFixture<CashlogyFixture>
    {
        /// <summary>
        /// Only TerminalId varies between tests; DeviceId is always "1".
        /// </summary>
        static PaymentGatewayDeviceConfiguration Device(int terminalId) => new PaymentGatewayDeviceConfiguration
        {
            DeviceId = "1", TerminalId = terminalId, PaymentGatewayType = PaymentGatewayType.Cashlogy,
            InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpDeviceIpAddress = "127.0.0.1", TcpDeviceIpPort = CashlogyFixture.Port
        };

        static AuthorizeResponse Pay(ComPaymentGatewayAdapter adapter, decimal amount, PaymentGatewayDeviceConfiguration device) =>
            adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, User = new User { Id = 7 }, DeviceConfiguration = device, POS = new POS { Id = 1 }, EcrSequentialNumber = 1 });

        /// <summary>
        /// terminalId is passed apart from the device configuration and sets the request's own
        /// TerminalId. A null value gives the no-TerminalId error in
        /// Cancelled_failed_and_refused_operations.
        /// </summary>
        static CancelTransactionResponse Dispense(ComPaymentGatewayAdapter adapter, PaymentGatewayTransaction transaction, PaymentGatewayDeviceConfiguration device, int? terminalId) =>
            adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, Transaction = transaction, DeviceConfiguration = device, POS = new POS { Id = 1 }, UserId = 7, TerminalId = terminalId });

        [Fact]
        public void Charge_gives_change_after_initializing_the_machine_on_ILLEGAL_and_builds_its_slip()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.Cashlogy, "HR", false);

            var response = Pay(adapter, 12.30M, Device(101));

            Assert.True(response.Success, response.ErrorMessage);
            var transaction = response.PaymentGatewayTransaction;
            Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Sale, transaction.TransactionType);
            Assert.Equal(12.30M, transaction.Amount);
            // The machine took 15.00 for a 12.30 charge, so the change is 15.00 - 12.30 = 2.70,
            // with no manual or added amounts.
            Assert.Equal("{\"AmountPaid\":\"15.00\",\"AmountChanged\":\"2.70\",\"AmountManualyPaid\":\"0.00\",\"AmountAdded\":\"0.00\"}", transaction.TransactionResultInfo);
            var messages = adapter.FetchLogs().Select(l => l.Message).ToList();
            // The first charge is answered with #ER:ILLEGAL#. The #I# initialisation must be
            // logged after that answer, and the charge command then appears twice: once before the
            // initialisation and once after it.
            var illegal = messages.FindIndex(m => m.StartsWith("Response: #ER:ILLEGAL#"));
            Assert.True(illegal >= 0 && messages.IndexOf("Sending command: #I# to TerminalId 101") > illegal, string.Join("\n", messages));
            Assert.Equal(2, messages.Count(m => m.StartsWith("Sending command: #C##101#1230#")));

            // The slip request holds only the transaction, a row length of 40 and no custom
            // configurations. The paid 15.00 and change 2.70 therefore reach the slip from the
            // transaction's TransactionResultInfo, since its Amount is 12.30.
            var slip = new ComSlipBuilderAdapter(PaymentGatewayType.Cashlogy, "HR", false).BuildSlip(new BuildSlipRequest { PaymentGatewayTransaction = transaction, RowLength = 40, PosCustomConfigurations = new PosCustomConfiguration[0] });
            Assert.True(slip.Success, slip.ErrorMessage);
            Assert.Contains("15.00 EUR", slip.PrintDocument);
            Assert.Contains("2.70 EUR", slip.PrintDocument);
        }

        [Fact]
        public void Dispense_returns_the_amount_of_the_cancelled_charge()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.Cashlogy, "HR", false);
            var charge = Pay(adapter, 7.40M, Device(102)).PaymentGatewayTransaction;

            // The dispense repeats the charge's 7.40 as a negative storno, and the log shows it in
            // cents.
            var response = Dispense(adapter, charge, Device(102), 102);

            Assert.True(response.Success, response.ErrorMessage);
            var transaction = response.PaymentGatewayTransaction;
            Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, transaction.TransactionType);
            Assert.Equal(-7.40M, transaction.Amount);
            Assert.Equal("Vraćeno / Amount returned:\n7.40 EUR", transaction.SlipText);
            Assert.Contains("Sending command: #P#740#1#0#1# to TerminalId 102", adapter.FetchLogs().Select(l => l.Message));
        }

        [Fact]
        public void Cancelled_failed_and_refused_operations()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.Cashlogy, "HR", false);

            // The machine cancels a 5.98 charge, which leaves no slip text, and a 5.99 charge ends
            // in a machine error.
            var cancelled = Pay(adapter, 5.98M, Device(103)).PaymentGatewayTransaction;
            Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.TransactionResult);
            Assert.Equal("Naplata otkazana", cancelled.TransactionDisclaimer);
            Assert.Null(cancelled.SlipText);

            var failed = Pay(adapter, 5.99M, Device(103)).PaymentGatewayTransaction;
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, failed.TransactionResult);
            Assert.Equal("Došlo je do greške", failed.TransactionDisclaimer);

            // A transaction holding only an Amount of 100000 is enough to request a dispense. The
            // test expects it to come back as AuthorizationFailed.
            var tooMuch = Dispense(adapter, new PaymentGatewayTransaction { Amount = 100000M }, Device(103), 103);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, tooMuch.PaymentGatewayTransaction.TransactionResult);

            // The device is valid but the terminal id is null. This is refused with Success false
            // and an ErrorMessage, unlike the failures above, which show only in
            // TransactionResult.
            var noTerminal = Dispense(adapter, cancelled, Device(103), null);
            Assert.False(noTerminal.Success);
            Assert.Equal("Blagajni nije dodijeljen TerminalId", noTerminal.ErrorMessage);

            var noDevice = Pay(adapter, 1M, null);
            Assert.False(noDevice.Success);
            Assert.Equal("Niti jedan Cashlogy uređaj nije pridružen terminalu", noDevice.ErrorMessage);
        }

        [Fact]
        public void Commands_of_the_gateway_the_factory_creates()
        {
            // Uses the gateway interface directly: the logs go to the Logger delegate, which here
            // keeps only the message text.
            var gateway = new PaymentGatewayFactory().CreatePaymentGateway(PaymentGatewayType.Cashlogy, "HR");
            var logs = new List<string>();
            gateway.Logger = (level, message, data, exception) => logs.Add(message);
            var device = new Sdk.Models.PaymentGatewayDeviceConfiguration { TerminalId = 104, TcpConfiguration = new Sdk.Models.DeviceTcpConfiguration("127.0.0.1", CashlogyFixture.Port) };
            // Each command's code is looked up by name from GetCommandList, so the test does not
            // depend on the numeric codes.
            Sdk.Messaging.ExecuteCommandResponse Execute(string name, params Sdk.Models.PosCustomConfiguration[] configs) =>
                gateway.ExecuteCommand(new Sdk.Messaging.ExecuteCommandRequest(device, configs, gateway.GetCommandList().Single(c => c.Name == name).Code, null));

            Assert.Equal(new[] { "Initialize", "Close", "BackOffice" }, gateway.GetCommandList().Select(c => c.Name));

            var initialize = Execute("Initialize");
            Assert.True(initialize.Success);
            // Initialize succeeds and still fills ErrorMessage, which carries the machine's answer
            // starting with #0#.
            Assert.StartsWith("#0#", initialize.ErrorMessage);

            // BackOffice needs a Cashlogy.BackOffice custom setting. Without it the command fails;
            // with it, the StringValue (#B# here) is sent as written.
            var noSetting = Execute("BackOffice");
            Assert.False(noSetting.Success);
            Assert.Equal("Unable to read Cashlogy back office command from Custom Config", noSetting.ErrorMessage);

            Assert.True(Execute("BackOffice", new Sdk.Models.PosCustomConfiguration { Name = "Cashlogy.BackOffice", StringValue = "#B#" }).Success);
            Assert.Contains("Sending command: #B# to TerminalId 104", logs);

            Assert.True(Execute("Close").Success);
            Assert.Contains("Device closed", logs);

            // Code 9, with null configurations, is expected to come back as a failed response, not
            // as an exception.
            var unknown = gateway.ExecuteCommand(new Sdk.Messaging.ExecuteCommandRequest(device, null, 9, null));
            Assert.False(unknown.Success);
        }
    }
}
