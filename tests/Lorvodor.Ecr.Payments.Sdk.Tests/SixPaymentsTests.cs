using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Xunit;
using EcrDeviceEventType = Lorvodor.Ecr.Payments.Sdk.Com.Models.EcrDeviceEventType;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    // SIX v1 (tk_eft stand-in) and SIX v2 (SIX.TimApi stand-in), through ComPaymentGatewayAdapter.
    public class SixPaymentsTests
    {
        /// <summary>
        /// DeviceId repeats the terminal id as text. Every test reaches the same address and port,
        /// and only this id differs between tests.
        /// </summary>
        static PaymentGatewayDeviceConfiguration Device(int terminalId) => new PaymentGatewayDeviceConfiguration
        {
            DeviceId = terminalId.ToString(), TerminalId = terminalId, InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpDeviceIpAddress = "127.0.0.1", TcpDeviceIpPort = 47010
        };

        /// <summary>
        /// The currency comes from the SixPayments.CurrencyCode custom configuration set to EUR.
        /// ExtraInfo is a fresh object, so a test can set ForcedTipAmount on it. localCurrency sets
        /// DccUseLocalCurrency, the cardholder's choice to decline conversion.
        /// </summary>
        static AuthorizeRequest Pay(decimal amount, int terminalId, bool localCurrency = false) => new AuthorizeRequest
        {
            AccountingDate = DateTime.Today, AuthorizeAmount = amount, DeviceConfiguration = Device(terminalId), POS = new POS { Id = 1 }, User = new User { Id = 7 },
            Order = new Order { PaymentMethod = new PaymentMethod { Id = 3 } }, DccUseLocalCurrency = localCurrency, EcrSequentialNumber = 1, ExtraInfo = new PaymentGatewayExtraInfo(),
            PosCustomConfigurations = new[] { new PosCustomConfiguration { Name = "SixPayments.CurrencyCode", StringValue = "EUR" } }
        };

        /// <summary>
        /// TerminalId is set both on the request and in its device configuration; no custom
        /// configurations are passed.
        /// </summary>
        static CancelTransactionRequest Cancel(PaymentGatewayTransaction transaction, int terminalId) => new CancelTransactionRequest
        {
            AccountingDate = DateTime.Today, Transaction = transaction, DeviceConfiguration = Device(terminalId), POS = new POS { Id = 1 }, UserId = 7, TerminalId = terminalId, EcrSequentialNumber = 1,
            PosCustomConfigurations = new PosCustomConfiguration[0]
        };

        [Fact]
        public void SixV1_pay_takes_the_cardholders_dcc_choice()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.SIX, "HR", false);

            // The foreign and local payments are both 150.00. Only DccUseLocalCurrency differs
            // between them, and it turns the result from DccPayment into Debit.
            var foreign = adapter.Authorize(Pay(150.00m, 101)).PaymentGatewayTransaction;
            var local = adapter.Authorize(Pay(150.00m, 101, localCurrency: true)).PaymentGatewayTransaction;
            var noDcc = adapter.Authorize(Pay(12.50m, 101)).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayResultCode.Success, foreign.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.DccPayment, foreign.TransactionType);
            Assert.Equal("USD", foreign.ForeignCurrency);
            // 162.75 is 150.00 × 1.0850; the rate comes back as text with a comma as decimal
            // separator.
            Assert.Equal(162.75m, foreign.DccAmount);
            Assert.Equal("1,0850", foreign.DccExchangeRate);
            Assert.Equal(PaymentGatewayTransactionType.Debit, local.TransactionType);
            Assert.Null(local.ForeignCurrency);
            Assert.Equal(PaymentGatewayResultCode.Success, noDcc.TransactionResult);
            Assert.Equal(12.50m, noDcc.Amount);
            // The 12.50 payment has no foreign currency, and its slip text shows a plain EUR
            // debit.
            Assert.Contains("DEBIT EUR 12.50", noDcc.SlipText);
            Assert.Contains(adapter.FetchLogs(), l => l.Message == "DccMode=EFT_DCC_ACCEPTED");
        }

        [Fact]
        public void SixV1_reversal_needs_a_reference_the_terminal_issued()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.SIX, "HR", false);
            var paid = adapter.Authorize(Pay(20.00m, 102)).PaymentGatewayTransaction;

            var reversed = adapter.CancelTransaction(Cancel(paid, 102)).PaymentGatewayTransaction;
            // Only TransactionId changes before the second cancel, and the error names 999, so v1
            // reversals are matched by TransactionId. The GUID is untouched, which is why
            // reversed.LinkedTransaction still equals paid.TransactionGuid.
            paid.TransactionId = "999";
            var unknown = adapter.CancelTransaction(Cancel(paid, 102)).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayResultCode.Success, reversed.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, reversed.TransactionType);
            Assert.Equal(-20.00m, reversed.Amount);
            Assert.Equal(paid.TransactionGuid, reversed.LinkedTransaction);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, unknown.TransactionResult);
            // v1 puts the terminal's reason, with its code in brackets, into
            // TransactionResultInfo.
            Assert.Equal("Unknown transaction reference '999'(607)", unknown.TransactionResultInfo);
        }

        [Fact]
        public void SixV1_initialize_and_close_day_with_balance_receipt()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.SIX, "HR", false);
            // Initialize reports through SaveOrderResult, not through a transaction.
            var init = adapter.Initialize(new InitializeRequest { TerminalId = 103, DeviceConfiguration = Device(103) });
            adapter.Authorize(Pay(30.00m, 103));

            // Closing the day after one 30.00 payment yields a SixBalance transaction whose slip
            // counts that single debit.
            var closed = adapter.CloseDay(new CloseDayRequest { TerminalId = 103, DeviceConfiguration = Device(103), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;

            Assert.Equal("Inicijalizacija uspješna", init.SaveOrderResult.PaymentGatewayAuthorizationMessage);
            Assert.False(init.SaveOrderResult.Failed);
            Assert.Equal(PaymentGatewayTransactionType.SixBalance, closed.TransactionType);
            Assert.Equal(PaymentGatewayResultCode.Success, closed.TransactionResult);
            Assert.Contains("BALANCE period 1", closed.SlipText);
            Assert.Contains("Debits 1 EUR 30.00", closed.SlipText);
        }

        [Fact]
        public void SixV1_decline_cancel_timeout_and_missing_device()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.SIX, "HR", false);

            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, adapter.Authorize(Pay(10.99m, 104)).PaymentGatewayTransaction.TransactionResult);
            Assert.Equal(PaymentGatewayResultCode.CanceledByUser, adapter.Authorize(Pay(10.98m, 104)).PaymentGatewayTransaction.TransactionResult);
            var timeout = adapter.Authorize(Pay(10.97m, 104));
            Assert.Equal(PaymentGatewayResultCode.UserTimeout, timeout.PaymentGatewayTransaction.TransactionResult);
            // The transaction carries UserTimeout, while the readable timeout text comes back in
            // SaveOrderResult.ErrorMessage.
            Assert.Equal("Timeout waiting for card (101)", timeout.SaveOrderResult.ErrorMessage);
            var noDevice = Pay(10.00m, 104);
            // Without a device configuration the adapter refuses the request: Success is false and
            // ErrorMessage holds the Croatian no-device text.
            noDevice.DeviceConfiguration = null;
            var refused = adapter.Authorize(noDevice);
            Assert.False(refused.Success);
            Assert.Equal("Niti jedan ECR uređaj nije pridružen terminalu", refused.ErrorMessage);
        }

        [Fact]
        public void SixV2_pay_with_tip_and_dcc()
        {
            var request = Pay(120.00m, 201);
            // The tip is passed through ExtraInfo.ForcedTipAmount, separately from
            // AuthorizeAmount.
            request.ExtraInfo.ForcedTipAmount = 5.00m;

            var paid = new ComPaymentGatewayAdapter(PaymentGatewayType.SixPaymentsV2, "HR", false).Authorize(request).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayResultCode.Success, paid.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.DccSale, paid.TransactionType);
            // Amount stays at 120.00 and the tip is reported separately in TipAmount.
            Assert.Equal(120.00m, paid.Amount);
            Assert.Equal(5.00m, paid.TipAmount);
            Assert.Equal("USD", paid.ForeignCurrency);
            // 130.20 is 120.00 × 1.0850, so the converted amount leaves out the 5.00 tip.
            Assert.Equal(130.20m, paid.DccAmount);
            Assert.Equal("1,0850", paid.DccExchangeRate);
            Assert.Equal("1", paid.AccountingPeriod);
            Assert.Equal(PaymentGatewayCardDataSource.Contactless, paid.CardDataSource);
            Assert.Contains("Tip: 5.00 EUR", paid.SlipText);
            // The accounting period appears on the merchant slip text, which v2 fills separately
            // from SlipText.
            Assert.Contains("Obračunsko razdoblje 1", paid.MerchantSlipText);
        }

        [Fact]
        public void SixV2_pay_reverse_activate_close_day_with_device_events()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.SixPaymentsV2, "HR", false);
            var init = adapter.Initialize(new InitializeRequest { TerminalId = 202, DeviceConfiguration = Device(202) });
            // PopEvents hands over the events queued since the last call; the activation response
            // shows up as a custom event.
            var activated = adapter.PopEvents();
            var paid = adapter.Authorize(Pay(40.00m, 202)).PaymentGatewayTransaction;
            // This list can start with TransactionStarted only because the activation events were
            // already taken, so the two PopEvents calls must stay in this order.
            var events = adapter.PopEvents();
            var reversed = adapter.CancelTransaction(Cancel(paid, 202)).PaymentGatewayTransaction;
            adapter.Authorize(Pay(15.00m, 202));

            var closed = adapter.CloseDay(new CloseDayRequest { TerminalId = 202, DeviceConfiguration = Device(202), POS = new POS { Id = 1 } }).PaymentGatewayTransaction;

            Assert.True(init.Success);
            Assert.Contains(activated, e => e.Type == EcrDeviceEventType.CustomEvent && e.Message == "ActivateResponse(actSeqCounter=1)");
            Assert.Equal(PaymentGatewayResultCode.Success, paid.TransactionResult);
            // The first two events are TransactionStarted and a custom event with the no-card
            // prompt; card and PIN events follow, and TransactionCompleted comes last.
            Assert.Equal(new[] { EcrDeviceEventType.TransactionStarted, EcrDeviceEventType.CustomEvent }, events.Take(2).Select(e => e.Type).ToArray());
            Assert.Equal("Transaction started, no card inserted. Please insert card...", events[1].Message);
            Assert.Contains(events, e => e.Message == "PIN entry in progress");
            Assert.Contains(events, e => e.Message == "Card in the chip reader");
            Assert.Equal(EcrDeviceEventType.TransactionCompleted, events.Last().Type);
            Assert.Equal(PaymentGatewayResultCode.Success, reversed.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, reversed.TransactionType);
            Assert.Equal(-40.00m, reversed.Amount);
            Assert.Equal(PaymentGatewayTransactionType.SixBalance, closed.TransactionType);
            Assert.Equal(PaymentGatewayResultCode.Success, closed.TransactionResult);
            Assert.Equal("1", closed.AccountingPeriod);
            // Three transactions count toward the balance: pay, reversal, pay. The total is 40.00
            // − 40.00 + 15.00 = 15.00.
            Assert.Contains("Transactions: 3", closed.SlipText);
            Assert.Contains("Total: 15.00 EUR", closed.SlipText);
        }

        [Fact]
        public void SixV2_maps_tim_results_to_transaction_results_and_events()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.SixPaymentsV2, "HR", false);

            var declined = adapter.Authorize(Pay(10.99m, 203));
            var declinedEvents = adapter.PopEvents();
            var cancelled = adapter.Authorize(Pay(10.98m, 203)).PaymentGatewayTransaction;
            var cancelledEvents = adapter.PopEvents();
            var timeout = adapter.Authorize(Pay(10.97m, 203)).PaymentGatewayTransaction;
            // Reverses a transaction the terminal never issued, identified only by
            // TransactionNumberString X1; v2 names that value in its not-found message.
            var reversal = adapter.CancelTransaction(Cancel(new PaymentGatewayTransaction { TransactionNumberString = "X1", Amount = 1m }, 203)).PaymentGatewayTransaction;
            var noDevice = Pay(10.00m, 203);
            noDevice.DeviceConfiguration = null;
            var refused = adapter.Authorize(noDevice);

            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.PaymentGatewayTransaction.TransactionResult);
            // v2 puts the result name into ErrorMessage and a readable text with its code into
            // TransactionDisclaimer.
            Assert.Equal("DeclinedGeneric", declined.SaveOrderResult.ErrorMessage);
            Assert.Equal("Authorization declined - Generic (4)", declined.PaymentGatewayTransaction.TransactionDisclaimer);
            // A decline raises a TransactionFailed event and a user cancel raises a
            // TransactionCanceled event; each list is popped right after its own payment.
            Assert.Contains(declinedEvents, e => e.Type == EcrDeviceEventType.TransactionFailed && e.Message == "DeclinedGeneric");
            Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.TransactionResult);
            Assert.Contains(cancelledEvents, e => e.Type == EcrDeviceEventType.TransactionCanceled);
            Assert.Equal(PaymentGatewayResultCode.UserTimeout, timeout.TransactionResult);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, reversal.TransactionResult);
            Assert.Equal("Original transaction X1 not found (4)", reversal.TransactionDisclaimer);
            Assert.False(refused.Success);
            Assert.Equal("Niti jedan ECR uređaj nije pridružen terminalu", refused.ErrorMessage);
        }
    }
}
