/*
 * Drives ComPaymentGatewayAdapter against a scripted PBZ terminal over a pty pair. Cable creates
 * the pair and PbzTerminal.Start answers on its terminal end. Pay and Void build Authorize and
 * CancelTransaction requests whose device settings point the SDK at the same COM number. Each test
 * uses its own COM number, so its pty pair is separate from the others. The third test opens the
 * cable with no terminal behind it, so nothing ever replies.
 */
using System;
using System.IO;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    // PBZ terminal stand-in on a socat pty pair; the SDK opens its end as \\.\COM<n> in the working folder.
    public class PBZTests
    {
        /// <summary>
        /// The SDK end sits in the working folder under the COM name and the terminal end sits in
        /// the temp folder; both names carry the COM number, so tests on different numbers use
        /// different files.
        /// </summary>
        static Pty Cable(int com) => new Pty(Path.Combine(Environment.CurrentDirectory, $@"\\.\COM{com}"), Path.Combine(Path.GetTempPath(), $"pbz-terminal-{com}"));

        /// <summary>
        /// 9600 baud and 8 data bits; SerialDeviceComPort must match the number given to Cable, or
        /// the SDK opens a port no terminal answers on.
        /// </summary>
        static PaymentGatewayDeviceConfiguration Device(int com) => new PaymentGatewayDeviceConfiguration
        {
            DeviceId = "1", TerminalId = 12, InterfaceType = PaymentGatewayInterfaceType.Serial, SerialDeviceComPort = com, SerialDeviceBaudRate = 9600, SerialDeviceDataBits = 8
        };

        /// <summary>
        /// Sequence defaults to 5, which the first test expects back as EcrSequence "00000005",
        /// padded to eight digits.
        /// </summary>
        static AuthorizeResponse Pay(ComPaymentGatewayAdapter adapter, decimal amount, int com, int sequence = 5) =>
            adapter.Authorize(new AuthorizeRequest { AccountingDate = DateTime.Now, AuthorizeAmount = amount, User = new User { Id = 7 }, DeviceConfiguration = Device(com), POS = new POS { Id = 1 }, EcrSequentialNumber = sequence });

        /// <summary>
        /// Always sends sequence 6 together with the original transaction; the returned storno
        /// refers back to it through LinkedTransaction.
        /// </summary>
        static CancelTransactionResponse Void(ComPaymentGatewayAdapter adapter, PaymentGatewayTransaction transaction, int com) =>
            adapter.CancelTransaction(new CancelTransactionRequest { AccountingDate = DateTime.Now, Transaction = transaction, DeviceConfiguration = Device(com), POS = new POS { Id = 1 }, UserId = 7, EcrSequentialNumber = 6 });

        [Fact]
        public void Payment_and_its_void_with_the_PBZ_SLIP_slip()
        {
            using (var cable = Cable(75))
            using (PbzTerminal.Start(cable))
            {
                var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.PBZ_SLIP, "HR", false);

                var payment = Pay(adapter, 23.40M, 75);
                Assert.True(payment.Success, payment.ErrorMessage);
                var sale = payment.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, sale.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Sale, sale.TransactionType);
                Assert.Equal(23.40M, sale.Amount);
                Assert.Equal("000001", sale.TransactionSequence);
                Assert.Equal("00000005", sale.EcrSequence);
                Assert.Equal("MASTERCARD", sale.CardCompanyName);
                Assert.Equal(PaymentGatewayCardDataSource.Contactless, sale.CardDataSource);
                Assert.Equal(6, sale.AuthorizationCode.Length);

                // The slip is built only from the sale the terminal returned; the masked PAN
                // carries (CL) because the sale's CardDataSource is Contactless.
                var slip = new ComSlipBuilderAdapter(PaymentGatewayType.PBZ_SLIP, "HR", false).BuildSlip(new BuildSlipRequest { PaymentGatewayTransaction = sale, RowLength = 40, PosCustomConfigurations = new PosCustomConfiguration[0] });
                Assert.True(slip.Success, slip.ErrorMessage);
                Assert.Contains("************1234(CL)", slip.PrintDocument);
                Assert.Contains("23.40 EUR", slip.PrintDocument);

                var voided = Void(adapter, sale, 75);
                Assert.True(voided.Success, voided.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, voided.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Storno, voided.PaymentGatewayTransaction.TransactionType);
                // A storno carries the sale's amount negated, so 23.40 becomes -23.40, and it
                // links to the sale's TransactionGuid.
                Assert.Equal(-23.40M, voided.PaymentGatewayTransaction.Amount);
                Assert.Equal(sale.TransactionGuid, voided.PaymentGatewayTransaction.LinkedTransaction);

                // A second void of the same sale is refused by the terminal. The adapter does not
                // throw: it returns a transaction with AuthorizationFailed, and the terminal's
                // reason code and text appear in TransactionDisclaimer.
                var again = Void(adapter, sale, 75).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, again.TransactionResult);
                Assert.Contains("055 (Invalid transaction)", again.TransactionDisclaimer);
            }
        }

        [Fact]
        public void Decline_user_cancel_and_a_reply_with_a_bad_LRC()
        {
            using (var cable = Cable(76))
            using (PbzTerminal.Start(cable))
            {
                var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.PBZ, "HR", false);

                // These three payments differ only in amount. The asserts expect a decline, a
                // cancel at the terminal, and then a success after one spoiled reply.
                var declined = Pay(adapter, 9.99M, 76).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.TransactionResult);
                // The disclaimer starts with the Croatian decline word, followed on the next line
                // by the authorization response code and its text.
                Assert.StartsWith("ODBIJENO\r\nAuthorization response: 076 (Insufficient funds", declined.TransactionDisclaimer);

                var cancelled = Pay(adapter, 9.98M, 76).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.TransactionResult);

                // the stand-in spoils the LRC of its first reply: the SDK answers NAK and takes the repeated reply
                var repeated = Pay(adapter, 9.97M, 76).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, repeated.TransactionResult);
                Assert.Equal(9.97M, repeated.Amount);
            }
        }

        [Fact]
        public void Sequence_number_out_of_range_and_a_silent_terminal()
        {
            // Only the cable is created, so the SDK's port exists but nothing reads or writes on
            // the terminal end.
            using (Cable(77))
            {
                var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.PBZ, "HR", false);

                // Sequence 0 is below the allowed range of 1 to 99999999, the largest value that
                // fits the eight-digit EcrSequence.
                var outOfRange = Pay(adapter, 1M, 77, 0);
                Assert.False(outOfRange.Success);
                Assert.Equal("Sequential number [0] must be between 1 and 99999999 for transaction", outOfRange.ErrorMessage);

                // With a valid sequence no reply arrives, and Authorize returns Success false with
                // the Croatian no-response message instead of throwing.
                var silent = Pay(adapter, 1M, 77);
                Assert.False(silent.Success);
                Assert.Equal("POS Terminal nije vratio odgovor. Transakcija je otkazana", silent.ErrorMessage);
            }
        }
    }
}
