/*
 * Runs the VNE cash machine gateway against VneTerminal on local HTTPS ports. Every test shares
 * one self-signed certificate, made once for the class and accepted through a process-wide
 * validation callback. Payments and refunds go through the adapter helpers imported from
 * HttpServiceRequests. VnePaymentMachineClient is also called directly to open or inspect payments
 * on the machine. The cent ending of each amount selects VneTerminal's scripted outcome, and a
 * last test checks that commands and flags serialize as JSON numbers.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Terminals;
using Xunit;
using static Lorvodor.Ecr.Payments.Sdk.Tests.HttpServiceRequests;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class VneTests
    {
        /// <summary>
        /// The certificate is made once and passed to every VneTerminal.Start, so the hash compared
        /// in the callback matches each server in this class.
        /// </summary>
        static readonly X509Certificate2 Certificate = VneTerminal.MakeCertificate();

        static VneTests()
        {
            // As the host does: trust the cash machine's own certificate.
            var previous = ServicePointManager.ServerCertificateValidationCallback;
            // ServicePointManager is static, so this callback applies to the whole process. It
            // accepts a certificate with no policy errors, this class's own certificate by hash,
            // or whatever the earlier callback accepted. With no earlier callback, any other
            // failing certificate is refused.
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == SslPolicyErrors.None || certificate?.GetCertHashString() == Certificate.GetCertHashString() || (previous?.Invoke(sender, certificate, chain, errors) ?? false);
        }

        /// <summary>
        /// With an operator, the settings are name Ana, PoolingTimeoutMs 20 and
        /// MachinePoolTimeoutSeconds 1. Without one, only PoolingTimeoutMs is set, which the
        /// no-operator case expects to fail.
        /// </summary>
        static Com.Models.PosCustomConfiguration[] VneSettings(bool withOperator = true) => withOperator
            ? Settings("VnePaymentMachine.OperatorName", "Ana", "VnePaymentMachine.PoolingTimeoutMs", 20, "VnePaymentMachine.MachinePoolTimeoutSeconds", 1)
            : Settings("VnePaymentMachine.PoolingTimeoutMs", 20);

        [Fact]
        public void Cash_payment_clears_pending_payments_first_then_refund()
        {
            using (VneTerminal.Start(45030, Certificate))
            {
                var client = new VnePaymentMachineClient("127.0.0.1:45030");
                // A 500 payment is opened directly on the machine first, so one is already pending
                // when the adapter pays.
                var stale = client.BeginPaymentRequest(new VneBeginPaymentRequest { Amount = 500, OperatorName = "Ana", Refundable = true }).Result.UniqueTransactionId;
                var adapter = Adapter(PaymentGatewayType.VnePaymentMachine);
                var device = Device(PaymentGatewayType.VnePaymentMachine, ip: "127.0.0.1:45030");

                var pay = adapter.Authorize(Pay(12.50m, device, VneSettings()));

                Assert.True(pay.Success, pay.ErrorMessage);
                var paid = pay.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, paid.TransactionResult);
                Assert.Equal("COMPLETED", paid.TransactionDisclaimer);
                // 12.50 is 1250 cents. VneTerminal adds 1000 per status poll, so inserted goes to
                // 1000 and then 2000, which completes the payment. The rest is 2000 - 1250 = 750.
                Assert.Equal(750, (int)JObject.Parse(paid.ExtraInfo)["payment_details"]["rest"]);
                // The stale payment must have been deleted. In VneTerminal, the first delete only
                // marks it returning, and the second turns it notCompleted.
                Assert.Equal("notCompleted", client.PoolPaymentStatus(new VnePoolPaymentStatusRequest { UniqueTransactionId = stale }).Result.PaymentDetails.Status);

                // VneTerminal accepts the refund only for a completed payment opened as
                // refundable. It reports the refund completed on the second refund status poll.
                var refund = adapter.CancelTransaction(Cancel(paid, device, VneSettings()));
                Assert.True(refund.Success, refund.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, refund.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(-12.50m, refund.PaymentGatewayTransaction.Amount);
            }
        }

        [Fact]
        public void Shortfall_timeout_customer_cancel_and_short_refund_return_the_money()
        {
            using (VneTerminal.Start(45031, Certificate))
            {
                var adapter = Adapter(PaymentGatewayType.VnePaymentMachine);
                var device = Device(PaymentGatewayType.VnePaymentMachine, ip: "127.0.0.1:45031");

                // 25.99 ends in .99, so inserted is capped at 2599 - 100 = 2499 and climbs 1000,
                // 2000, 2499 without ever completing. After the delete the payment is
                // notCompleted, and the whole 2499 inserted is the rest handed back.
                var shortfall = adapter.Authorize(Pay(25.99m, device, VneSettings()));
                Assert.Equal(PaymentGatewayResultCode.UserTimeout, shortfall.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal("User timeout - payment deleted", shortfall.PaymentGatewayTransaction.TransactionResultInfo);
                Assert.Equal(2499, (int)JObject.Parse(shortfall.PaymentGatewayTransaction.ExtraInfo)["payment_details"]["rest"]);

                // With .98, the first status poll marks the payment notCompleted, cancelled by the
                // customer.
                var cancelled = adapter.Authorize(Pay(5.98m, device, VneSettings()));
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, cancelled.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal("Not completed - returned amount", cancelled.PaymentGatewayTransaction.TransactionResultInfo);

                var big = adapter.Authorize(Pay(150.00m, device, VneSettings())).PaymentGatewayTransaction;
                // The 150.00 sale completes, but VneTerminal reports at most 10000 cents refunded.
                // The refund therefore fails, carrying -100.
                var refund = adapter.CancelTransaction(Cancel(big, device, VneSettings())).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, refund.TransactionResult);
                Assert.Equal("Refund error - cannot return amount", refund.TransactionResultInfo);
                Assert.Equal(-100m, refund.Amount);

                // A new adapter with no operator name must fail with this message before paying.
                var noOperator = Adapter(PaymentGatewayType.VnePaymentMachine).Authorize(Pay(5m, device, VneSettings(withOperator: false)));
                Assert.False(noOperator.Success);
                Assert.Equal("Naziv operatera nije definiran", noOperator.ErrorMessage);

                // An amount ending in .97 stops short like .99, and every delete answers still in
                // progress. The sale must therefore end on its own, and the task bounds the wait
                // at 30 seconds.
                var stuck = System.Threading.Tasks.Task.Run(() => adapter.Authorize(Pay(15.97m, device, VneSettings())));
                Assert.True(stuck.Wait(TimeSpan.FromSeconds(30)), "the delete that the machine never finishes did not end");
                Assert.Equal("User timeout - cannot delete payment", stuck.Result.PaymentGatewayTransaction.TransactionResultInfo);
            }
        }

        [Fact]
        public void Commands_and_flags_travel_as_numbers()
        {
            // Serializing must give tipo 0 for a payment and write the two booleans as the
            // integers 1 and 0. It must give tipo 5 for the pending list.
            var json = JObject.Parse(JsonConvert.SerializeObject(new VneBeginPaymentRequest { Amount = 1250, Refundable = true, CreditCard = false }));
            Assert.Equal(0, (int)json["tipo"]);
            Assert.Equal(JTokenType.Integer, json["refundable"].Type);
            Assert.Equal(1, (int)json["refundable"]);
            Assert.Equal(0, (int)json["credit_card"]);
            Assert.Equal(5, (int)JObject.Parse(JsonConvert.SerializeObject(new VneListPendingPaymentsRequest()))["tipo"]);

            // Reading accepts looser input: tipo as the string "4" maps to PoolRefundStatus, JSON
            // true reads as true, and the string "0" reads as false.
            var status = JsonConvert.DeserializeObject<VnePoolRefundStatusResponse>("{\"tipo\":\"4\",\"req_status\":1,\"refund_status\":\"completed\"}");
            Assert.Equal(Gateways.VnePaymentMachine.Models.VnePaymentCommand.PoolRefundStatus, status.Command);
            Assert.True(JsonConvert.DeserializeObject<VneBeginPaymentRequest>("{\"refundable\":true,\"credit_card\":\"0\"}").Refundable);
            Assert.False(JsonConvert.DeserializeObject<VneBeginPaymentRequest>("{\"refundable\":true,\"credit_card\":\"0\"}").CreditCard);
        }
    }
}
