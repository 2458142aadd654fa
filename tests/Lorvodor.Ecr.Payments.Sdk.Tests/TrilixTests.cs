/*
 * Exercises the TrilixNfc and TrilixDigitalGoods gateways through ComPaymentGatewayAdapter with a
 * DLL interface, so no address or port is configured. Pay and Cancel build the requests. Pay adds
 * a single order item whose product ExternalCode carries the digital goods code, and Cancel passes
 * the id of the register's last transaction through ExtraInfo. The tests check approved and
 * refused answers, the texts copied into the transaction, and the rules a cancel must meet.
 */
using System;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    // Trilix NFC (NFCDll stand-in) and Trilix Digital Goods (VoucherImageDll stand-in), through ComPaymentGatewayAdapter.
    public class TrilixTests
    {
        /// <summary>
        /// Quantity 1 and Total equal to the amount keep the order consistent with AuthorizeAmount.
        /// For digital goods the amount passed is 0, and the price comes from the code instead.
        /// </summary>
        static AuthorizeRequest Pay(decimal amount, string externalCode = null) => new AuthorizeRequest
        {
            AccountingDate = DateTime.Today, AuthorizeAmount = amount, POS = new POS { Id = 1 }, User = new User { Id = 7, Name = "ana" }, EcrSequentialNumber = 1,
            DeviceConfiguration = new PaymentGatewayDeviceConfiguration { TerminalId = 1, InterfaceType = PaymentGatewayInterfaceType.DLL },
            Order = new Order { PaymentMethod = new PaymentMethod { Id = 3 }, OrderItems = new[] { new OrderItem { Quantity = 1, Total = amount, Product = new Product { ExternalCode = externalCode } } } }
        };

        /// <summary>
        /// LastTransactionId is compared with the transaction's Id, and the last test shows a
        /// cancel is refused when they differ.
        /// </summary>
        static CancelTransactionRequest Cancel(PaymentGatewayTransaction transaction, long lastTransactionId) => new CancelTransactionRequest
        {
            AccountingDate = DateTime.Today, Transaction = transaction, POS = new POS { Id = 1 }, UserId = 7, TerminalId = 1, EcrSequentialNumber = 1,
            ExtraInfo = new PaymentGatewayExtraInfo { LastTransactionId = lastTransactionId }
        };

        [Fact]
        public void TrilixNfc_pay_is_approved_on_DA_and_refused_on_NE()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.TrilixNfc, "HR", false);

            // Per the test name, 8.50 is answered DA and 8.99 NE. The refusal comes back as
            // Success false, with the NE code in SaveOrderResult.ErrorMessage.
            var paid = adapter.Authorize(Pay(8.50m));
            var refused = adapter.Authorize(Pay(8.99m));

            Assert.True(paid.Success);
            Assert.Equal(PaymentGatewayResultCode.Success, paid.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("ODOBRENO", paid.PaymentGatewayTransaction.TransactionResultInfo);
            Assert.Equal(8.50m, paid.PaymentGatewayTransaction.Amount);
            Assert.False(refused.Success);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, refused.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("Autorizacija nije uspjela. (NE)", refused.SaveOrderResult.ErrorMessage);
        }

        [Fact]
        public void TrilixNfc_cancel_is_a_manual_storno_note()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.TrilixNfc, "HR", false);
            var paid = adapter.Authorize(Pay(8.50m)).PaymentGatewayTransaction;

            // A TrilixNfc cancel returns a Storno of -8.50 whose disclaimer tells the cashier the
            // reversal has to be done by hand.
            var storno = adapter.CancelTransaction(Cancel(paid, 0)).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayTransactionType.Storno, storno.TransactionType);
            Assert.Equal(-8.50m, storno.Amount);
            Assert.Equal("Storno je potrebno *RUČNO*\nprovesti kroz EasyPass sustav", storno.TransactionDisclaimer);
        }

        [Fact]
        public void TrilixDigitalGoods_sells_a_voucher_and_cancels_it_with_the_cancel_ticket()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.TrilixDigitalGoods, "HR", false);
            // The code has three parts separated by semicolons. The last part, 2000, becomes the
            // amount 20.00. It is also echoed in TransactionSequence after the user name "ana" and
            // at the start of the voucher's AuthorizationCode.
            var sold = adapter.Authorize(Pay(0m, "DG;TELE2;2000")).PaymentGatewayTransaction;
            // The Id is set here to match LastTransactionId 41 in the cancel request, and that
            // match lets the cancel through.
            sold.Id = 41;

            var cancelled = adapter.CancelTransaction(Cancel(sold, 41)).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayResultCode.Success, sold.TransactionResult);
            Assert.Equal("000 RESPONSE_CODE_SUCCESSFUL", sold.TransactionResultInfo);
            Assert.Equal(20.00m, sold.Amount);
            Assert.Equal("ana|M|TELE2|2000", sold.TransactionSequence);
            Assert.StartsWith("TELE2-2000-", sold.AuthorizationCode);
            Assert.Contains("VOUCHER TELE2", sold.SlipText);
            Assert.Equal(PaymentGatewayResultCode.Success, cancelled.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, cancelled.TransactionType);
            Assert.Equal(-20.00m, cancelled.Amount);
            Assert.Contains("CANCELLED VOUCHER TELE2", cancelled.SlipText);
        }

        [Fact]
        public void TrilixDigitalGoods_refused_codes_and_cancel_of_not_the_last_sale()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.TrilixDigitalGoods, "HR", false);

            // The value 1099 draws the 084 no-voucher answer, and a non-numeric value draws the
            // 021 bad-input answer.
            var empty = adapter.Authorize(Pay(0m, "DG;TELE2;1099")).PaymentGatewayTransaction;
            var badInput = adapter.Authorize(Pay(0m, "DG;TELE2;abc")).PaymentGatewayTransaction;
            var sold = adapter.Authorize(Pay(0m, "DG;TELE2;1000")).PaymentGatewayTransaction;
            sold.Id = 42;
            // Id 42 against a last transaction of 43 is refused with the only-last-transaction
            // message.
            var notLast = adapter.CancelTransaction(Cancel(sold, 43));
            // With the Id now matching, an AuthorizationCode that names no sold voucher is used as
            // the cancel ticket and answered with 020.
            sold.AuthorizationCode = "TELE2-5000-1";
            var unknownTicket = adapter.CancelTransaction(Cancel(sold, 42)).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, empty.TransactionResult);
            Assert.Equal("084 RESPONSE_CODE_LIMIT_REACHED_OR_NO_VOUCHER_IN_STORAGE", empty.TransactionDisclaimer);
            Assert.Equal("021 RESPONSE_CODE_TICKET_SCR_REQUEST_BAD_INPUT_PARAMETER", badInput.TransactionDisclaimer);
            Assert.False(notLast.Success);
            Assert.Equal("Na blagajni je moguće stornirati samo zadnju transakciju!", notLast.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, unknownTicket.TransactionResult);
            Assert.Equal("020 RESPONSE_CODE_CANCEL_OR_PAYOUT_TICKET_DOES_NOT_EXIST", unknownTicket.TransactionDisclaimer);
        }
    }
}
