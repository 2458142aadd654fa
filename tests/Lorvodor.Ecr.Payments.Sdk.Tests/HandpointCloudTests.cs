/*
 * Tests the HandpointCloud gateway over HTTP with the shared request builders imported from
 * HttpServiceRequests. Tests that call the service start HandpointTerminal on their own port and
 * point HandpointCloud.BaseUrl at it through HandpointSettings. The missing-key test starts
 * nothing. The first test also passes the approved sale to ComSlipBuilderAdapter.
 */
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json.Linq;
using Terminals;
using Xunit;
using static Lorvodor.Ecr.Payments.Sdk.Tests.HttpServiceRequests;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class HandpointCloudTests
    {
        /// <summary>
        /// Puts BaseUrl for the port, a 20 ms check interval and EUR in front of any extra pairs.
        /// For example, HandpointSettings(45011, "HandpointCloud.ResponseTimeoutSeconds", 1) yields
        /// four configurations, and the last one has DecimalValue 1.
        /// </summary>
        static Com.Models.PosCustomConfiguration[] HandpointSettings(int port, params object[] more) =>
            Settings(new object[] { "HandpointCloud.BaseUrl", $"http://127.0.0.1:{port}/", "HandpointCloud.ResponseCheckIntervalMs", 20, "HandpointCloud.CurrencyCode", "EUR" }.Concat(more));

        [Fact]
        public void Sale_with_tip_then_reversal_and_separate_slips()
        {
            using (HandpointTerminal.Start(45010))
            {
                var adapter = Adapter(PaymentGatewayType.HandpointCloud);
                // The cashier is overridden to PAXA920, while the password stays API-KEY. No IP is
                // given, so the interface type is DLL.
                var device = Device(PaymentGatewayType.HandpointCloud, cashier: "PAXA920");

                // The tip configuration goes in ExtraInfo. A sale of 20.00 is expected back as
                // 22.00 with a 2.00 tip, so Amount includes the tip.
                var sale = adapter.Authorize(Pay(20.00m, device, HandpointSettings(45010), "{\"percents\":[1000],\"allowSkip\":true}"));

                Assert.True(sale.Success, sale.ErrorMessage);
                var paid = sale.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, paid.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Sale, paid.TransactionType);
                Assert.Equal(22.00m, paid.Amount);
                Assert.Equal(2.00m, paid.TipAmount);
                // ExtraInfo holds JSON, and its tid is expected to equal the device's DeviceId,
                // PAX-1.
                Assert.Equal("PAX-1", (string)JObject.Parse(paid.ExtraInfo)["tid"]);

                var slips = new ComSlipBuilderAdapter(PaymentGatewayType.HandpointCloud, "HR", false);
                // This local helper builds a 40-character-wide slip for one recipient with no
                // custom configurations. The checks upper-case the slip, so letter case doesn't
                // matter.
                string Slip(SlipRecipientType recipient) => slips.BuildSlip(new BuildSlipRequest { PaymentGatewayTransaction = paid, RowLength = 40, SlipRecipientType = recipient, PosCustomConfigurations = new Com.Models.PosCustomConfiguration[0] }).PrintDocument;
                Assert.Contains("CUSTOMER", Slip(SlipRecipientType.Customer).ToUpper());
                Assert.Contains("MERCHANT", Slip(SlipRecipientType.Merchant).ToUpper());

                var reversal = adapter.CancelTransaction(Cancel(paid, device, HandpointSettings(45010)));
                Assert.True(reversal.Success, reversal.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, reversal.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Storno, reversal.PaymentGatewayTransaction.TransactionType);
                // The reversal negates the full tipped amount, 22.00, not the 20.00 first
                // requested.
                Assert.Equal(-22.00m, reversal.PaymentGatewayTransaction.Amount);
                Assert.Equal(paid.TransactionGuid, reversal.PaymentGatewayTransaction.LinkedTransaction);

                var again = adapter.CancelTransaction(Cancel(paid, device, HandpointSettings(45010)));
                // Reversing the same sale again is expected to return AuthorizationFailed instead
                // of succeeding.
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, again.PaymentGatewayTransaction.TransactionResult);
            }
        }

        [Fact]
        public void Decline_customer_cancel_and_no_response_from_terminal()
        {
            using (HandpointTerminal.Start(45011))
            {
                var adapter = Adapter(PaymentGatewayType.HandpointCloud);
                var device = Device(PaymentGatewayType.HandpointCloud);
                var settings = HandpointSettings(45011, "HandpointCloud.ResponseTimeoutSeconds", 1);

                // The test expects 10.99 to be declined, 10.98 to be cancelled by the user and
                // 10.97 to get no response within the 1-second timeout.
                var declined = adapter.Authorize(Pay(10.99m, device, settings)).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.TransactionResult);
                Assert.Equal("Not honoured", declined.TransactionDisclaimer);

                Assert.Equal(PaymentGatewayResultCode.CanceledByUser, adapter.Authorize(Pay(10.98m, device, settings)).PaymentGatewayTransaction.TransactionResult);

                var silent = adapter.Authorize(Pay(10.97m, device, settings)).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.NoResponseFromTerminal, silent.TransactionResult);
                // Even without a response, the transaction keeps the requested amount.
                Assert.Equal(10.97m, silent.Amount);
            }
        }

        [Fact]
        public void Missing_api_key_is_refused()
        {
            // A null CashierPassword is expected to be refused with a message naming apiKey, and
            // nothing runs on port 45012.
            var response = Adapter(PaymentGatewayType.HandpointCloud).Authorize(Pay(5m, Device(PaymentGatewayType.HandpointCloud, password: null), HandpointSettings(45012)));

            Assert.False(response.Success);
            Assert.Contains("apiKey", response.ErrorMessage);
        }
    }
}
