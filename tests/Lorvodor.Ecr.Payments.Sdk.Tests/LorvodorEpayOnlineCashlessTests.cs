/*
 * Exercises the online cashless ePay gateway against a local EpayTerminal over TCP, where a card
 * must be activated before it can hold money. Activation cannot be reached through the COM
 * adapter, so Activate builds a gateway from PaymentGatewayFactory and calls it directly. The
 * other operations go through Epay.Adapter. Each test starts a fresh terminal on its own port with
 * Card loaded, so activation and balances do not leak between tests, and each step within a test
 * builds on the previous balance.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class LorvodorEpayOnlineCashlessTests
    {
        const PaymentGatewayType Type = PaymentGatewayType.LorvodorEpayOnlineCashless;
        const string Card = "CL-000042";

        /// <summary>ActivateCard is not on the COM adapter: it goes through the gateway the factory creates.</summary>
        static Models.PaymentGatewayTransaction Activate(int port)
        {
            var gateway = new PaymentGatewayFactory().CreatePaymentGateway(Type, "HR");
            // The COM-side POS and device configuration are converted with MapToModel because the
            // gateway takes the model types; the custom configuration list is empty.
            var response = gateway.ActivateCard(new Messaging.ActivateCardRequest(new POS { Id = 1 }.MapToModel(), 1, DateTime.Now, new Models.PosCustomConfiguration[0], Epay.Tcp(Type, port).MapToModel()));
            Assert.True(response.Success, response.ErrorMessage);
            return response.PaymentGatewayTransaction;
        }

        static EpayTerminal Start(int port)
        {
            var terminal = EpayTerminal.StartTcp(port);
            // Loads the card the terminal will report, so activation and later results carry Card
            // as their ID.
            terminal.Card = Card;
            return terminal;
        }

        [Fact]
        public void Activated_card_is_topped_up_paid_from_and_read()
        {
            using (var terminal = Start(43030))
            {
                var activated = Activate(43030);
                // A newly activated card starts with a zero balance.
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.ActivateCard, 0m, Card), (activated.TransactionResult, activated.TransactionType, activated.Balance, activated.CardId));
                var adapter = Epay.Adapter(Type);

                var topUp = adapter.TopUp(Epay.TopUp(30.00m, Epay.Tcp(Type, 43030))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.TopUpAdd, 30.00m, 30.00m), (topUp.TransactionResult, topUp.TransactionType, topUp.Amount, topUp.Balance));

                var pay = adapter.Authorize(Epay.Pay(12.40m, Epay.Tcp(Type, 43030))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Sale, PaymentGatewayType.LorvodorEpayOnlineCashless, 12.40m, 17.60m), (pay.TransactionResult, pay.TransactionType, pay.AuthorizationProvider, pay.Amount, pay.Balance));
                // The payment frame carries identifier 113 with 12.40 as 1240 cents in the fourth
                // field; 30.00 minus 12.40 leaves 17.60.
                Assert.Contains(terminal.Requests, r => r.StartsWith("1|113||1240|"));

                var status = adapter.CardStatus(Epay.Status(Epay.Tcp(Type, 43030))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayTransactionType.Balance, 17.60m), (status.TransactionType, status.Balance));
                // The slip prints the remaining balance with an EUR suffix; commas become dots so
                // the check works in any culture.
                Assert.Contains("17.60_EUR", Epay.SlipText(Type, pay).Replace(",", "."));
            }
        }

        [Fact]
        public void Cash_out_reads_the_balance_then_pays_it_out()
        {
            using (var terminal = Start(43031))
            {
                Activate(43031);
                var adapter = Epay.Adapter(Type);
                adapter.TopUp(Epay.TopUp(25.00m, Epay.Tcp(Type, 43031)));

                var cashout = adapter.Cashout(Epay.Cashout(Epay.Tcp(Type, 43031))).PaymentGatewayTransaction;
                // Unlike the offline gateway, the cash-out amount here is reported as positive,
                // 25.00, and the balance ends at 0.
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Cashout, 25.00m, 0m), (cashout.TransactionResult, cashout.TransactionType, cashout.Amount, cashout.Balance));
                // The last four frames fix the order: a 111 request reads the balance, a 030
                // confirm follows, then a 118 request pays it out, then another 030 confirm.
                Assert.Equal(new[] { "111", "030", "118", "030" }, terminal.Requests.Skip(terminal.Requests.Count - 4).Select(r => r.Split('|')[1]));
                // The pay-out request carries the balance read just before it, 25.00 sent as 2500
                // cents.
                Assert.StartsWith("1|118||2500|", terminal.Requests[terminal.Requests.Count - 2]);
            }
        }

        [Fact]
        public void Reversal_of_a_payment_restores_the_balance()
        {
            using (Start(43032))
            {
                Activate(43032);
                var adapter = Epay.Adapter(Type);
                adapter.TopUp(Epay.TopUp(10.00m, Epay.Tcp(Type, 43032)));
                var pay = adapter.Authorize(Epay.Pay(4.00m, Epay.Tcp(Type, 43032))).PaymentGatewayTransaction;

                var reversal = adapter.CancelTransaction(Epay.Cancel(pay, Epay.Tcp(Type, 43032))).PaymentGatewayTransaction;
                // 10.00 minus 4.00, plus the reversed 4.00, brings the balance back to 10.00.
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Storno, -4.00m, 10.00m), (reversal.TransactionResult, reversal.TransactionType, reversal.Amount, reversal.Balance));
            }
        }

        [Fact]
        public void Card_not_activated_and_balance_too_low_are_refused()
        {
            using (Start(43033))
            {
                var adapter = Epay.Adapter(Type);
                // Before activation, the top-up is refused with result info starting "Invalid
                // card".
                var notActive = adapter.TopUp(Epay.TopUp(5.00m, Epay.Tcp(Type, 43033))).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, notActive.TransactionResult);
                Assert.StartsWith("Invalid card", notActive.TransactionResultInfo);

                Activate(43033);
                // After activation the balance is 0, so a 5.00 payment fails the order with
                // "Balance too low."
                var tooMuch = adapter.Authorize(Epay.Pay(5.00m, Epay.Tcp(Type, 43033)));
                Assert.True(tooMuch.SaveOrderResult.Failed);
                Assert.Equal("Balance too low.", tooMuch.PaymentGatewayTransaction.TransactionResultInfo);
            }
        }
    }
}
