/*
 * Tests the M2Pay gateway through the COM adapter against a local M2payTerminal reached over HTTP,
 * and separately tests its slip layout. The service address comes from the M2PayServiceUrl custom
 * setting; when that is not a valid URL, the adapter logs this and falls back to the default
 * address, which is why one test listens on DefaultPort. The other tests use their own ports so
 * that each terminal holds only its own sales, and the void test relies on that state to refuse a
 * second void.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json.Linq;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class M2PayTests
    {
        /// <summary>
        /// The fallback test is answered only if its terminal listens on DefaultPort; Port and Port
        /// + 1 serve the other tests.
        /// </summary>
        const int DefaultPort = 9556, Port = 46001;

        static ComPaymentGatewayAdapter Adapter()
        {
            var adapter = new ComPaymentGatewayAdapter();
            adapter.SetPaymentGateway(PaymentGatewayType.M2PAY, "HR", false);
            return adapter;
        }

        /// <summary>
        /// Device is a property, so each use builds a new configuration; it sets no interface type
        /// or address.
        /// </summary>
        static PaymentGatewayDeviceConfiguration Device => new PaymentGatewayDeviceConfiguration { DeviceId = "1", TerminalId = 4, PaymentGatewayType = PaymentGatewayType.M2PAY };

        static PosCustomConfiguration[] Url(string url) => new[] { new PosCustomConfiguration { Name = "M2PayServiceUrl", StringValue = url } };

        static AuthorizeResponse Sale(ComPaymentGatewayAdapter adapter, decimal amount, string url)
        {
            return adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, POS = new POS { Id = 1 }, DeviceConfiguration = Device, PosCustomConfigurations = Url(url) });
        }

        [Fact]
        public void Sale_goes_to_the_default_address_when_the_url_setting_is_invalid()
        {
            using (M2payTerminal.Start(DefaultPort))
            {
                var adapter = Adapter();
                var response = Sale(adapter, 12.50m, "not a url");

                Assert.True(response.Success, response.ErrorMessage);
                var transaction = response.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Sale, transaction.TransactionType);
                Assert.StartsWith("M2P", transaction.TransactionId);
                Assert.Equal(12.50m, transaction.Amount);
                Assert.Equal(1, transaction.PosId);
                // FetchLogs shows the fallback was taken because the URL setting was invalid.
                Assert.Contains(adapter.FetchLogs(), l => l.Message.StartsWith("Custom M2Pay url is invalid"));
            }
        }

        [Fact]
        public void Void_reverses_a_sale_once()
        {
            using (M2payTerminal.Start(Port))
            {
                var adapter = Adapter();
                var sale = Sale(adapter, 30m, $"http://localhost:{Port}/").PaymentGatewayTransaction;
                // UserId 2 on the cancel request is copied into the void result, and this same
                // request object is sent twice.
                var request = new CancelTransactionRequest { AccountingDate = DateTime.Now, POS = new POS { Id = 1 }, UserId = 2, DeviceConfiguration = Device, PosCustomConfigurations = Url($"http://localhost:{Port}/"), Transaction = sale };

                var voided = adapter.CancelTransaction(request);
                Assert.True(voided.Success, voided.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, voided.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Storno, voided.PaymentGatewayTransaction.TransactionType);
                Assert.Equal(-30m, voided.PaymentGatewayTransaction.Amount);
                Assert.Equal(2, voided.PaymentGatewayTransaction.UserId);

                // The second void of the same sale is refused by the terminal.
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, adapter.CancelTransaction(request).PaymentGatewayTransaction.TransactionResult);
            }
        }

        [Fact]
        public void Declined_sale_carries_the_service_result()
        {
            using (M2payTerminal.Start(Port + 1))
            {
                // Amount 7.99 is declined. The result code also reaches SaveOrderResult as its
                // integer value, and the service text lands in TransactionDisclaimer.
                var response = Sale(Adapter(), 7.99m, $"http://localhost:{Port + 1}/");

                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, response.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal((int)PaymentGatewayResultCode.AuthorizationFailed, response.SaveOrderResult.PaymentGatewayResultCode);
                Assert.Equal("DECLINED", response.PaymentGatewayTransaction.TransactionDisclaimer);
            }
        }

        [Fact]
        public void Slip_prints_the_service_text_copy_mark_and_signature_lines()
        {
            // IsCopy adds the copy mark and RequiresSignature adds the signature line; SlipText is
            // split into separate lines at each CRLF.
            var slip = new ComSlipBuilderAdapter(PaymentGatewayType.M2PAY, "HR", false).BuildSlip(new BuildSlipRequest
            {
                RowLength = 40, IsCopy = true, PosCustomConfigurations = new PosCustomConfiguration[0],
                PaymentGatewayTransaction = new PaymentGatewayTransaction { TransactionType = PaymentGatewayTransactionType.Sale, TransactionDisclaimer = "APPROVED", SlipText = "SALE 150.00\r\nTRANSACTION 000007", RequiresSignature = true }
            });

            Assert.True(slip.Success, slip.ErrorMessage);
            // PrintDocument is JSON whose Commands array holds objects; every string-valued
            // property of each command is collected in document order.
            var texts = JObject.Parse(slip.PrintDocument)["Commands"].SelectMany(c => c.Children<JProperty>()).Where(p => p.Value.Type == JTokenType.String).Select(p => (string)p.Value).ToList();
            // The filter keeps only the lines of interest, so the assertion fixes their order:
            // disclaimer, copy mark, the two slip text lines, then the signature line.
            Assert.Equal(new[] { "APPROVED", "SLIP COPY", "SALE 150.00", "TRANSACTION 000007", "Please Required Signature 1" }, texts.Where(t => t == "APPROVED" || t == "SLIP COPY" || t.StartsWith("SALE ") || t.StartsWith("TRANSACTION") || t.StartsWith("Please Required Signature 1")));
        }
    }
}
