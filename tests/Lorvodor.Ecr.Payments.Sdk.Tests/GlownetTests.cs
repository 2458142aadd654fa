/*
 * Runs the Glownet gateway end to end through ComPaymentGatewayAdapter. Each test builds an
 * adapter with Adapter and sends requests built by Pay or Cancel, then checks the returned
 * transaction and SaveOrderResult. Tests that need the service start GlownetTerminal on Port
 * inside a using block, so it is disposed when the test ends. The top-up test and the not-running
 * test start nothing. The refusal test expects different outcomes from different amounts and
 * timeouts.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    // The gateway's service address is fixed (http://localhost:9555), so these run one after another in this class.
    public class GlownetTests
    {
        /// <summary>
        /// Every GlownetTerminal.Start call gets this port, and it has to equal the port of the
        /// fixed service address noted on the class.
        /// </summary>
        const int Port = 9555;

        /// <summary>
        /// Each call returns a new adapter bound to Glownet with "HR" and false. The cancel tests
        /// reuse one adapter, so the sale and its cancel go through the same instance.
        /// </summary>
        static ComPaymentGatewayAdapter Adapter()
        {
            var adapter = new ComPaymentGatewayAdapter();
            adapter.SetPaymentGateway(PaymentGatewayType.Glownet, "HR", false);
            return adapter;
        }

        /// <summary>
        /// Builds an authorize request for POS 1, terminal 3 and payment method 7. The timeout
        /// travels as the DecimalValue of the Glownet.TransactionTimeout custom configuration. It
        /// defaults to 60, and the refusal test lowers it to 1.
        /// </summary>
        static AuthorizeResponse Pay(ComPaymentGatewayAdapter adapter, decimal amount, int timeout = 60)
        {
            return adapter.Authorize(new AuthorizeRequest
            {
                AccountingDate = DateTime.Now, AuthorizeAmount = amount, POS = new POS { Id = 1 },
                Order = new Order { PaymentMethod = new PaymentMethod { Id = 7 } },
                DeviceConfiguration = new PaymentGatewayDeviceConfiguration { TerminalId = 3 },
                PosCustomConfigurations = new[] { new PosCustomConfiguration { Name = "Glownet.TransactionTimeout", DecimalValue = timeout } }
            });
        }

        /// <summary>
        /// Hands the transaction object returned by an earlier call, unchanged, to the adapter to
        /// reverse.
        /// </summary>
        static CancelTransactionResponse Cancel(ComPaymentGatewayAdapter adapter, PaymentGatewayTransaction transaction)
        {
            return adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, POS = new POS { Id = 1 }, UserId = 2, Transaction = transaction });
        }

        [Fact]
        public void Pay_initializes_the_reader_and_is_approved()
        {
            using (GlownetTerminal.Start(Port))
            {
                var response = Pay(Adapter(), 12.50m);

                // The null-conditional keeps the failure message from throwing when
                // SaveOrderResult is null, so the assertion still reports.
                Assert.True(response.Success, response.SaveOrderResult?.ErrorMessage);
                var transaction = response.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Sale, transaction.TransactionType);
                Assert.StartsWith("GN", transaction.TransactionId);
                Assert.Equal(12.50m, transaction.Amount);
                Assert.Equal("ODOBRENO", transaction.TransactionResultInfo);
                Assert.Equal(7, transaction.PaymentMethodId);
                // An approved payment carries code 1, while the refusal test expects 3 for a
                // decline and 6 for a timeout.
                Assert.Equal(1, response.SaveOrderResult.PaymentGatewayResultCode);
            }
        }

        [Fact]
        public void Cancel_reverses_a_payment_once()
        {
            using (GlownetTerminal.Start(Port))
            {
                var adapter = Adapter();
                var sale = Pay(adapter, 8.40m).PaymentGatewayTransaction;

                var cancel = Cancel(adapter, sale);
                Assert.True(cancel.Success, cancel.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, cancel.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Storno, cancel.PaymentGatewayTransaction.TransactionType);
                // The storno carries the sale amount negated, so 8.40 becomes -8.40, and it links
                // back to the sale's TransactionGuid.
                Assert.Equal(-8.40m, cancel.PaymentGatewayTransaction.Amount);
                Assert.Equal(sale.TransactionGuid, cancel.PaymentGatewayTransaction.LinkedTransaction);

                // A second cancel of the same sale is expected to fail with an error result and
                // the message ending in (-4), not to reverse it again.
                var refused = Cancel(adapter, sale);
                Assert.False(refused.Success);
                var again = refused.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Error, again.TransactionResult);
                Assert.Equal("ODBIJENO - Transakcija je već stornirana (-4)", again.TransactionResultInfo);
            }
        }

        [Fact]
        public void Top_up_and_its_cancel_are_recorded_locally_without_the_service()
        {
            // No terminal is started here, yet the top-up and its cancel are both expected to
            // succeed.
            var adapter = Adapter();

            var topUp = adapter.TopUp(new TopUpRequest { AccountingDate = DateTime.Now, Amount = 20m, POS = new POS { Id = 1 }, UserId = 2 });
            Assert.True(topUp.Success, topUp.ErrorMessage);
            Assert.Equal(PaymentGatewayTransactionType.TopUpAdd, topUp.PaymentGatewayTransaction.TransactionType);
            // The top-up must carry an authorization code, because its cancel is expected to copy
            // it.
            Assert.False(string.IsNullOrEmpty(topUp.PaymentGatewayTransaction.AuthorizationCode));

            var cancel = Cancel(adapter, topUp.PaymentGatewayTransaction);
            Assert.True(cancel.Success, cancel.ErrorMessage);
            Assert.Equal(PaymentGatewayTransactionType.TopUpStorno, cancel.PaymentGatewayTransaction.TransactionType);
            Assert.Equal(-20m, cancel.PaymentGatewayTransaction.Amount);
            Assert.Equal(topUp.PaymentGatewayTransaction.AuthorizationCode, cancel.PaymentGatewayTransaction.AuthorizationCode);
            Assert.Equal(topUp.PaymentGatewayTransaction.TransactionGuid, cancel.PaymentGatewayTransaction.LinkedTransaction);
        }

        [Fact]
        public void Refused_and_timed_out_payments_fail_with_their_result_codes()
        {
            using (GlownetTerminal.Start(Port))
            {
                // The test expects amount 5.99 to be declined, with SaveOrderResult code 3 and an
                // error result.
                var declined = Pay(Adapter(), 5.99m);
                Assert.False(declined.Success);
                Assert.Equal(3, declined.SaveOrderResult.PaymentGatewayResultCode);
                Assert.Equal("ODBIJENO - Uređaj je odbio zahtjev jer je neispravan (-1)", declined.PaymentGatewayTransaction.TransactionResultInfo);
                Assert.Equal(PaymentGatewayResultCode.Error, declined.PaymentGatewayTransaction.TransactionResult);

                // With the timeout lowered to 1, amount 5.97 is expected to time out with code 6.
                // The message is read from PaymentGatewayAuthorizationMessage, not from the
                // transaction.
                var timedOut = Pay(Adapter(), 5.97m, timeout: 1);
                Assert.False(timedOut.Success);
                Assert.Equal(6, timedOut.SaveOrderResult.PaymentGatewayResultCode);
                Assert.Equal("Vrijeme čekanja je isteklo (-6)", timedOut.SaveOrderResult.PaymentGatewayAuthorizationMessage);
            }
        }

        [Fact]
        public void Pay_fails_when_the_service_is_not_running()
        {
            // Nothing is started, so the call is expected to return a failure with the
            // service-unavailable message prefix instead of throwing.
            var response = Pay(Adapter(), 12.50m);

            Assert.False(response.Success);
            Assert.StartsWith("Glownet servis nije dostupan.", response.SaveOrderResult.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Error, response.PaymentGatewayTransaction.TransactionResult);
        }
    }
}
