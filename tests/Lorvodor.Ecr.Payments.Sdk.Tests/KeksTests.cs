/*
 * Drives the KEKS gateway through the adapter against a local KeksTerminal on a per-test port, and
 * checks the JSON time conversion separately. Each test starts the terminal in a using block, so
 * the listener closes when the test ends. Adapter, Device, Pay, Cancel and Settings come from
 * HttpServiceRequests. In the payment test the order of calls matters: the refund cancels the
 * transaction the payment returned, and a second refund of that same transaction must then fail.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS.Helpers;
using Newtonsoft.Json;
using Terminals;
using Xunit;
using static Lorvodor.Ecr.Payments.Sdk.Tests.HttpServiceRequests;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class KeksTests
    {
        static Com.Models.PosCustomConfiguration[] KeksSettings(int port) =>
            Settings("KeksPay.Endpoint", $"http://127.0.0.1:{port}/", "KeksPay.TransactionTimeout", 2);

        [Fact]
        public void Pay_polls_the_basket_until_approved_then_refund()
        {
            using (KeksTerminal.Start(45020))
            {
                var adapter = Adapter(PaymentGatewayType.KEKS);
                var device = Device(PaymentGatewayType.KEKS);

                var pay = adapter.Authorize(Pay(7.40m, device, KeksSettings(45020)));

                Assert.True(pay.Success, pay.ErrorMessage);
                var paid = pay.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, paid.TransactionResult);
                Assert.Equal("KEKS000001", paid.TransactionId);
                Assert.Equal(7.40m, paid.Amount);

                // The refund reuses the approved transaction; its ID gains an R prefix and its
                // amount is the negated sale, so 7.40 becomes -7.40.
                var refund = adapter.CancelTransaction(Cancel(paid, device, KeksSettings(45020)));
                Assert.True(refund.Success, refund.ErrorMessage);
                Assert.Equal("RKEKS000001", refund.PaymentGatewayTransaction.TransactionId);
                Assert.Equal(-7.40m, refund.PaymentGatewayTransaction.Amount);

                // Refunding the same transaction again is refused, so the first refund's state
                // carries across calls within one terminal instance.
                var again = adapter.CancelTransaction(Cancel(paid, device, KeksSettings(45020)));
                Assert.False(again.Success);
                Assert.Contains("Povrat nije moguć", again.ErrorMessage);
            }
        }

        [Fact]
        public void Denied_status_and_refused_basket_fail_the_payment()
        {
            using (KeksTerminal.Start(45021))
            {
                var adapter = Adapter(PaymentGatewayType.KEKS);

                // Only the amount differs between these two payments, 3.99 against 3.98, so the
                // terminal chooses the denied status or the refused basket by amount. Both errors
                // share the "Transakcija neuspjela: " prefix.
                var denied = adapter.Authorize(Pay(3.99m, Device(PaymentGatewayType.KEKS), KeksSettings(45021)));
                Assert.False(denied.Success);
                Assert.Equal("Transakcija neuspjela: Odbijeno", denied.ErrorMessage);

                var refused = adapter.Authorize(Pay(3.98m, Device(PaymentGatewayType.KEKS), KeksSettings(45021)));
                Assert.False(refused.Success);
                Assert.Equal("Transakcija neuspjela: Kupac je odustao", refused.ErrorMessage);
                Assert.True(refused.SaveOrderResult.Failed);
            }
        }

        [Fact]
        public void Epochtime_travels_as_unix_milliseconds()
        {
            var converter = new UnixTimestampConverter();
            // 2024-01-01T00:00:00Z is 1704067200 seconds after the Unix epoch, so it must
            // serialize as 1704067200000 milliseconds. The reply adds 123 ms to check that
            // sub-second precision survives deserialization, and it is read from the lowercase
            // epochtime and snake-case status_code names.
            var request = new StatusRequest { Epochtime = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), TransactionId = "K1" };

            Assert.Contains("\"Epochtime\":1704067200000", JsonConvert.SerializeObject(request, converter));
            var response = JsonConvert.DeserializeObject<StatusResponse>("{\"epochtime\":1704067200123,\"status_code\":0}", converter);
            Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, 123, DateTimeKind.Utc), response.Epochtime);
            Assert.Equal(0, response.StatusCode);
        }
    }
}
