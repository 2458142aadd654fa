/*
 * Exercises the offline cashless ePay gateway, where the balance is held on the card presented to
 * a local EpayTerminal over TCP. Each test starts its own terminal on a distinct port and places
 * Card in it. It then chains operations whose balances build on one another, so the order of calls
 * within a test matters. Besides the returned transaction, the tests read terminal.Requests to
 * check the pipe-separated frames sent: amounts travel as signed cents, and the event key from the
 * device configuration is the fourth field.
 */
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    public class LorvodorEpayOfflineCashlessTests
    {
        const PaymentGatewayType Type = PaymentGatewayType.LORVODOREpayOfflineCashless;
        /// <summary>
        /// Card identifier the terminal reports; results echo it as CardId, and a refund sends it
        /// back in its frame.
        /// </summary>
        const string Card = "04A224B2C35E80";

        /// <summary>
        /// The event key travels in CashierPassword, and TerminalId 7 from Epay.Tcp appears as the
        /// sixth field of each write frame.
        /// </summary>
        static PaymentGatewayDeviceConfiguration Device(int port) => Epay.Tcp(Type, port, "event-key");

        [Fact]
        public void Top_up_and_payments_change_the_card_balance()
        {
            using (var terminal = EpayTerminal.StartTcp(43020))
            {
                terminal.Card = Card;
                var adapter = Epay.Adapter(Type);

                var topUp = adapter.TopUp(Epay.TopUp(50.00m, Device(43020))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.TopUpAdd, 50.00m, 50.00m, Card), (topUp.TransactionResult, topUp.TransactionType, topUp.Amount, topUp.Balance, topUp.CardId));
                // The top-up write is the second request the terminal received; 50.00 is sent as
                // 5000 cents with a positive sign.
                Assert.Equal("1|103|HR|event-key|5000|7||||", terminal.Requests[1]);

                var pay = adapter.Authorize(Epay.Pay(12.30m, Device(43020))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Sale, 12.30m, 37.70m), (pay.TransactionResult, pay.TransactionType, pay.Amount, pay.Balance));
                // A payment is written as negative cents: 12.30 becomes -1230, and the balance
                // drops from 50.00 to 37.70.
                Assert.Equal("1|103|HR|event-key|-1230|7||||", terminal.Requests[3]);

                // 40.00 exceeds the 37.70 balance, so the order fails with AuthorizationFailed and
                // the reported balance stays at 37.70.
                var tooMuch = adapter.Authorize(Epay.Pay(40.00m, Device(43020)));
                Assert.True(tooMuch.SaveOrderResult.Failed);
                Assert.Equal((PaymentGatewayResultCode.AuthorizationFailed, 37.70m), (tooMuch.PaymentGatewayTransaction.TransactionResult, tooMuch.PaymentGatewayTransaction.Balance));
            }
        }

        [Fact]
        public void Refund_of_a_payment_and_cancel_of_a_top_up_give_the_money_back()
        {
            using (var terminal = EpayTerminal.StartTcp(43021))
            {
                terminal.Card = Card;
                var adapter = Epay.Adapter(Type);
                var topUp = adapter.TopUp(Epay.TopUp(20.00m, Device(43021))).PaymentGatewayTransaction;
                var pay = adapter.Authorize(Epay.Pay(5.00m, Device(43021))).PaymentGatewayTransaction;

                // A top-up of 20.00 and a payment of 5.00 leave 15.00. The refund writes +500 with
                // the card ID in the eighth field, restores 20.00, and is reported as a Storno of
                // -5.00.
                var refund = adapter.CancelTransaction(Epay.Cancel(pay, Device(43021))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Storno, -5.00m, 20.00m), (refund.TransactionResult, refund.TransactionType, refund.Amount, refund.Balance));
                Assert.Equal($"1|103|HR|event-key|500|7||{Card}||", terminal.Requests[terminal.Requests.Count - 1]);

                // Cancelling the top-up is a TopUpStorno of -20.00 that takes the balance from
                // 20.00 to 0.
                var cancelTopUp = adapter.CancelTransaction(Epay.Cancel(topUp, Device(43021))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.TopUpStorno, -20.00m, 0m), (cancelTopUp.TransactionResult, cancelTopUp.TransactionType, cancelTopUp.Amount, cancelTopUp.Balance));
            }
        }

        [Fact]
        public void Balance_reads_the_ledger_onto_the_slip()
        {
            using (var terminal = EpayTerminal.StartTcp(43022))
            {
                terminal.Card = Card;
                var adapter = Epay.Adapter(Type);
                adapter.TopUp(Epay.TopUp(10.00m, Device(43022)));
                adapter.Authorize(Epay.Pay(2.50m, Device(43022)));

                // 10.00 topped up minus 2.50 paid leaves 7.50; the balance query frame ends after
                // the event key and carries no amount.
                var status = adapter.CardStatus(Epay.Status(Device(43022)));
                Assert.True(status.Success, status.ErrorMessage);
                var t = status.PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Balance, 7.50m, Card), (t.TransactionResult, t.TransactionType, t.Balance, t.CardId));
                Assert.Equal("1|102|HR|event-key", terminal.Requests[terminal.Requests.Count - 1]);
                // CardExtraInfo holds one ';'-separated entry per ledger line, here the top-up and
                // the payment, and the slip prints both amounts. Commas are replaced by dots so
                // the check does not depend on the current culture's decimal separator.
                Assert.Equal(2, t.CardExtraInfo.Split(';').Length);
                var slip = Epay.SlipText(Type, t);
                Assert.Contains("-2.50", slip.Replace(',', '.'));
                Assert.Contains("10.00", slip.Replace(',', '.'));
            }
        }

        [Fact]
        public void Cash_out_pays_out_the_whole_balance()
        {
            using (var terminal = EpayTerminal.StartTcp(43023))
            {
                terminal.Card = Card;
                var adapter = Epay.Adapter(Type);
                adapter.TopUp(Epay.TopUp(15.00m, Device(43023)));

                var cashout = adapter.Cashout(Epay.Cashout(Device(43023))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.Success, PaymentGatewayTransactionType.Cashout, -15.00m, 0m), (cashout.TransactionResult, cashout.TransactionType, cashout.Amount, cashout.Balance));
                // The cash-out frame sends amount 0 with a 1 in the ninth field; the whole balance
                // is paid out, so 15.00 is reported as -15.00.
                Assert.Equal("1|103|HR|event-key|0|7|||1|", terminal.Requests[terminal.Requests.Count - 1]);
                // A follow-up balance query confirms the card is empty after the cash-out.
                Assert.Equal(0m, adapter.CardStatus(Epay.Status(Device(43023))).PaymentGatewayTransaction.Balance);
            }
        }

        [Fact]
        public void Write_errors_user_cancel_other_event_key_and_missing_key()
        {
            using (var terminal = EpayTerminal.StartTcp(43024))
            {
                terminal.Card = Card;
                var adapter = Epay.Adapter(Type);
                adapter.TopUp(Epay.TopUp(10.00m, Device(43024)));

                // Amount 1.98 gets a user cancel from the terminal, with "User cancel" as slip
                // text, and the balance stays at 10.00.
                var cancelled = adapter.Authorize(Epay.Pay(1.98m, Device(43024))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.CanceledByUser, "User cancel", 10.00m), (cancelled.TransactionResult, cancelled.SlipText, cancelled.Balance));

                // A different event key is rejected as AuthorizationFailed with the disclaimer
                // ODBIJENO.
                var otherEvent = adapter.Authorize(Epay.Pay(1.00m, Epay.Tcp(Type, 43024, "other-key"))).PaymentGatewayTransaction;
                Assert.Equal((PaymentGatewayResultCode.AuthorizationFailed, "Error", "ODBIJENO"), (otherEvent.TransactionResult, otherEvent.SlipText, otherEvent.TransactionDisclaimer));

                // With no event key, CashierPassword is null and the call fails with an error
                // naming the missing decryption key.
                var noKey = adapter.Authorize(Epay.Pay(1.00m, Epay.Tcp(Type, 43024)));
                Assert.False(noKey.Success);
                Assert.Contains("Missing event decryption key", noKey.ErrorMessage);
            }
        }
    }
}
