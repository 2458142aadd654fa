/*
 * Drives ComPaymentGatewayAdapter for the TenzorCashless gateway over TCP against a TenzorTerminal
 * that holds card balances. Each test checks the transaction the adapter returns and also the
 * balance the reader keeps afterwards. The helper methods build every request with the same device
 * configuration, user, POS and payment method, so a test only chooses the amount and the port.
 * Payments, top-ups, cash-outs and their reversals are checked for the transaction type, the sign
 * of the amount and the declines the reader answers with, including a wrong card and no card.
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
    // Each test has its own reader stand-in (own port), so balances do not leak between tests.
    public class TenzorCashlessTests
    {
        /// <summary>
        /// Card UID placed on each reader at start; the adapter reports it back as the string
        /// "4711" in CardId.
        /// </summary>
        const long Card = 4711;

        /// <summary>
        /// The port must match the one the test's TenzorTerminal listens on, otherwise the adapter
        /// reaches no reader.
        /// </summary>
        static PaymentGatewayDeviceConfiguration Device(int port) => new PaymentGatewayDeviceConfiguration
        {
            DeviceId = "1", TerminalId = 1, PaymentGatewayType = PaymentGatewayType.TenzorCashless,
            InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpDeviceIpAddress = "127.0.0.1", TcpDeviceIpPort = port
        };

        static ComPaymentGatewayAdapter Adapter() => new ComPaymentGatewayAdapter(PaymentGatewayType.TenzorCashless, "HR", false);

        /// <summary>
        /// Only the PaymentGatewayTransaction of the response is returned, so a decline shows up
        /// through TransactionResult and TransactionDisclaimer, not as an exception.
        /// </summary>
        static PaymentGatewayTransaction Pay(ComPaymentGatewayAdapter adapter, decimal amount, int port) =>
            adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, User = new User { Id = 7 }, Order = new Order { PaymentMethod = new PaymentMethod { Id = 3 } }, DeviceConfiguration = Device(port), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;

        static PaymentGatewayTransaction TopUp(ComPaymentGatewayAdapter adapter, decimal amount, int port) =>
            adapter.TopUp(new TopUpRequest { AccountingDate = DateTime.Now, Amount = amount, DeviceConfiguration = Device(port), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;

        /// <summary>
        /// Reverses whatever transaction is passed in. The tests show that the original's type
        /// decides the reversal type: Storno for a Sale and TopUpStorno for a TopUpAdd.
        /// </summary>
        static CancelTransactionResponse Reverse(ComPaymentGatewayAdapter adapter, PaymentGatewayTransaction transaction, int port) =>
            adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, Transaction = transaction, DeviceConfiguration = Device(port), POS = new POS { Id = 1 }, UserId = 7, TerminalId = 1 });

        [Fact]
        public void Payment_takes_from_the_card_and_its_reversal_gives_it_back()
        {
            using (var reader = TenzorTerminal.Start(44020, Card, 20M))
            {
                var adapter = Adapter();

                // 20 minus 7.50 leaves 12.50, and the transaction's Balance matches what the
                // reader now holds.
                var payment = Pay(adapter, 7.50M, 44020);
                Assert.Equal(PaymentGatewayResultCode.Success, payment.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Sale, payment.TransactionType);
                Assert.Equal("4711", payment.CardId);
                Assert.Equal(12.50M, payment.Balance);
                Assert.Equal(12.50M, reader.Balance(Card));

                // The reversal must bring the card back to exactly the starting 20.
                var reversal = Reverse(adapter, payment, 44020);
                Assert.True(reversal.Success, reversal.ErrorMessage);
                Assert.Equal(PaymentGatewayTransactionType.Storno, reversal.PaymentGatewayTransaction.TransactionType);
                Assert.Equal(PaymentGatewayResultCode.Success, reversal.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(20M, reader.Balance(Card));
            }
        }

        [Fact]
        public void Top_up_adds_to_the_card_and_its_reversal_takes_it_back()
        {
            using (var reader = TenzorTerminal.Start(44021, Card, 1M))
            {
                var adapter = Adapter();

                // 1 plus 10 gives the reported balance of 11.
                var topUp = TopUp(adapter, 10M, 44021);
                Assert.Equal(PaymentGatewayResultCode.Success, topUp.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.TopUpAdd, topUp.TransactionType);
                Assert.Equal(11M, topUp.Balance);

                var reversal = Reverse(adapter, topUp, 44021).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayTransactionType.TopUpStorno, reversal.TransactionType);
                Assert.Equal(PaymentGatewayResultCode.Success, reversal.TransactionResult);
                // The top-up reversal carries a negative amount, and the reader returns to the
                // starting 1.
                Assert.Equal(-10M, reversal.Amount);
                Assert.Equal(1M, reader.Balance(Card));
            }
        }

        [Fact]
        public void Balance_and_cash_out_of_the_whole_balance()
        {
            using (var reader = TenzorTerminal.Start(44022, Card, 8.20M))
            {
                var adapter = Adapter();

                var status = adapter.CardStatus(new CardStatusRequest { DeviceConfiguration = Device(44022), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, status.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Balance, status.TransactionType);
                Assert.Equal(8.20M, status.Balance);

                // Cash-out takes no amount and empties the whole balance, so 8.20 comes back as
                // -8.20 and the card is left at 0.
                var cashout = adapter.Cashout(new CashoutRequest { AccountingDate = DateTime.Now, DeviceConfiguration = Device(44022), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, cashout.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Cashout, cashout.TransactionType);
                Assert.Equal(-8.20M, cashout.Amount);
                Assert.Equal(0M, reader.Balance(Card));

                // With the card at 0, a second cash-out is declined.
                var empty = adapter.Cashout(new CashoutRequest { AccountingDate = DateTime.Now, DeviceConfiguration = Device(44022), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, empty.TransactionResult);
            }
        }

        [Fact]
        public void Insufficient_balance_other_card_and_no_card_are_declined()
        {
            using (var reader = TenzorTerminal.Start(44023, Card, 5M))
            {
                var adapter = Adapter();

                // One cent over the balance of 5 is declined, and nothing is taken.
                var tooMuch = Pay(adapter, 5.01M, 44023);
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, tooMuch.TransactionResult);
                Assert.Equal("Nedovoljno sredstava / Insufficient amount!", tooMuch.TransactionDisclaimer);
                Assert.Equal(5M, reader.Balance(Card));

                // The balance goes 5 + 3 = 8, then 8 - 6 = 2. Reversing the top-up of 3 would need
                // more than the card holds, so it is declined with the same insufficient-funds
                // text.
                var topUp = TopUp(adapter, 3M, 44023);
                Pay(adapter, 6M, 44023);
                var topUpReversal = Reverse(adapter, topUp, 44023).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, topUpReversal.TransactionResult);
                Assert.Equal("Nedovoljno sredstava / Insufficient amount!", topUpReversal.TransactionDisclaimer);

                // Leaves 2 - 1 = 1 on card 4711 before another card is presented.
                var payment = Pay(adapter, 1M, 44023);
                // Switching the card on the reader makes the reversal fail, because a storno must
                // come from the card that paid. Neither card's balance changes.
                reader.CardUid = 4712;
                var otherCard = Reverse(adapter, payment, 44023).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, otherCard.TransactionResult);
                Assert.Equal("Storno je moguć samo s istom karticom!", otherCard.TransactionDisclaimer);
                Assert.Equal(0M, reader.Balance(4712));
                Assert.Equal(1M, reader.Balance(Card));

                // A UID of 0 means no card on the reader, and the reader's code, constant and
                // message are carried into the disclaimer.
                reader.CardUid = 0;
                var noCard = Pay(adapter, 1M, 44023);
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, noCard.TransactionResult);
                Assert.Equal("Code: 1, Const: NO_CARD, Message: No card on the reader", noCard.TransactionDisclaimer);
            }
        }
    }
}
