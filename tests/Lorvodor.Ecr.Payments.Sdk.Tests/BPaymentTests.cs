/*
 * Exercises the BPayment gateway through ComPaymentGatewayAdapter against the terminal that
 * BpaymentTerminalFixture starts on COM 53. Each adapter-level test picks an amount and a sequence
 * number per call, and the asserts rely on how the terminal answers certain cents: .97 triggers a
 * NAK and a resend, .98 a cardholder cancel and .99 a decline. A declined or cancelled payment
 * still reports Success on the response, and the outcome is carried in TransactionResult. The last
 * test drives BPaymentSerialDevice by hand, with the test playing the terminal byte by byte
 * through RawSerialTerminal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.BPayment.Messaging;
using Terminals;
using Xunit;
using static Lorvodor.Ecr.Payments.Sdk.Tests.RawSerialTerminal;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>
    /// xUnit creates this once for the test class through IClassFixture and disposes it after the
    /// last test, so the terminal on COM 53 outlives the adapters of the single tests.
    /// </summary>
    public sealed class BpaymentTerminalFixture : IDisposable
    {
        public const int ComPort = 53;
        private readonly IDisposable _terminal = BpaymentTerminal.Start(ComPort);
        public void Dispose() => _terminal.Dispose();
    }

    public class BPaymentTests : IClassFixture<BpaymentTerminalFixture>
    {
        private const int Com = BpaymentTerminalFixture.ComPort;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own adapter.
        /// </summary>
        private readonly ComPaymentGatewayAdapter _adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.BPayment, "HR", false);

        [Fact]
        public void Pay_is_approved_after_the_holds()
        {
            var pay = _adapter.Pay(23.40m, Com, seq: 11);

            var transaction = pay.PaymentGatewayTransaction;
            Assert.True(pay.Success, pay.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Sale, transaction.TransactionType);
            Assert.Equal(23.40m, transaction.Amount);
            // Sequence 11 comes back zero-padded to four digits as "0011". TransactionNumberString
            // joins "BP", that padded sequence and the six-digit TransactionId. The device id is
            // built from the port: 53 gives "BP000053".
            Assert.Equal("0011", transaction.TransactionSequence);
            Assert.Matches("^[0-9]{6}$", transaction.TransactionId);
            Assert.Equal("BP0011" + transaction.TransactionId, transaction.TransactionNumberString);
            Assert.Equal("A0000000041010", transaction.AID);
            Assert.Equal("MASTERCARD", transaction.CardCompanyName);
            Assert.Equal("BP000053", transaction.PaymentGatewayDeviceId);
            Assert.False(transaction.RequiresSignature);
        }

        [Fact]
        public void Pay_is_sent_again_after_the_terminal_NAKs_it()
        {
            // The terminal NAKs a 3.97 payment. The pay still succeeds because the adapter sends
            // it again, and a log line starting "Retry 2" records the exception that forced the
            // resend.
            var pay = _adapter.Pay(3.97m, Com, seq: 12);

            Assert.True(pay.Success, pay.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, pay.PaymentGatewayTransaction.TransactionResult);
            Assert.Contains(_adapter.FetchLogs(), log => log.Message.StartsWith("Retry 2 - System.Exception: Greška u komunikaciji"));
        }

        [Fact]
        public void Storno_reverses_an_approved_payment_and_a_second_one_gets_the_extended_error()
        {
            var sale = _adapter.Pay(5.00m, Com, seq: 13).PaymentGatewayTransaction;

            // Both stornos name the same sale. The first one reverses it, and the second finds
            // nothing left to reverse.
            var storno = _adapter.Cancel(sale, Com, seq: 14);
            var again = _adapter.Cancel(sale, Com, seq: 15);

            Assert.True(storno.Success, storno.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, storno.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, storno.PaymentGatewayTransaction.TransactionType);
            Assert.Equal(sale.TransactionId, storno.PaymentGatewayTransaction.TransactionId);
            // A storno keeps the sale's TransactionId and negates its amount, so 5.00 becomes
            // -5.00. It links back to the sale through the sale's TransactionGuid.
            Assert.Equal(-5.00m, storno.PaymentGatewayTransaction.Amount);
            Assert.Equal(sale.TransactionGuid, storno.PaymentGatewayTransaction.LinkedTransaction);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, again.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("Transakcija ne postoji (17)", again.PaymentGatewayTransaction.TransactionDisclaimer);
        }

        [Fact]
        public void Declined_flag_and_user_cancel_message_fail_the_payment()
        {
            var declined = _adapter.Pay(1.99m, Com, seq: 16);
            var cancelled = _adapter.Pay(1.98m, Com, seq: 17);

            // Declined and cancelled payments keep Success true, and the outcome lives in
            // TransactionResult. For the decline, TransactionResultInfo joins the answer's parts
            // with bars.
            Assert.True(declined.Success, declined.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("Declined|03|ODBIJENO|005", declined.PaymentGatewayTransaction.TransactionResultInfo);
            Assert.True(cancelled.Success, cancelled.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("Prekinuto od korisnika", cancelled.PaymentGatewayTransaction.TransactionDisclaimer.Trim());
        }

        [Fact]
        public void Sequence_number_out_of_range_and_missing_device_are_refused()
        {
            // Sequence 0 is outside 1..9999, so it is refused with an ErrorMessage and Success
            // false, not with a transaction result.
            var outOfRange = _adapter.Pay(1m, Com, seq: 0);
            // This AuthorizeRequest is built without a DeviceConfiguration, and it is refused with
            // the adapter's no-device message.
            var noDevice = _adapter.Authorize(new Com.Messaging.AuthorizeRequest { AuthorizeAmount = 1m, User = new Com.Models.User(), EcrSequentialNumber = 1, POS = new Com.Models.POS() });

            Assert.False(outOfRange.Success);
            Assert.Equal("Sequential number [0] must be between 1 and 9999 for transaction", outOfRange.ErrorMessage);
            Assert.False(noDevice.Success);
            Assert.Equal("Niti jedan ECR uređaj nije pridružen terminalu", noDevice.ErrorMessage);
        }

        [Fact]
        public void Request_leads_with_two_STX_and_an_answer_with_a_bad_LRC_is_NAKed()
        {
            // F(n) gives n field separators in a row. A run of separators stands for empty fields
            // in the frames below.
            string F(int count) => new string(FS, count);
            // One answer frame is used unchanged for every exchange in this test. The response
            // fields asserted later (number 000042, amount 1250, RRN000000042 and the rest) are
            // parsed out of it.
            var result = "100000000501010000420007261210101112" + F(1) + "1250" + F(2) + "2" + F(1) + "978" + F(1) + "M" + F(1) + "************4242" + F(1) + "2901" + F(3)
                + "AUTH42" + F(1) + "TID00054" + F(1) + "MID000000000054" + F(1) + "VISA" + F(7) + "Transakcija odobrena" + F(2) + "261210101112" + F(1) + F(1)
                + string.Concat(new[] { "0", "", "1", "", "000", "ODOBRENO", "", "", "", "", "RRN000000042" }.Select(f => f + FS));
            // Port 54 is used instead of the fixture's 53 because RawSerialTerminal holds the
            // other end of this line, so the test itself plays the terminal.
            using (var line = new RawSerialTerminal(54))
            using (var device = new BPaymentSerialDevice(54, false))
            {
                device.Open();
                // SendRequest does not return until the exchange below is finished, so it runs on
                // a worker task while this thread plays the terminal. send.Result later waits for
                // that task.
                var send = Task.Run(() => device.SendRequest(new BPaymentRequest("HR") { SequentialNumber = "5", TransactionType = "01", TransactionAmount1 = "1250" }, out _));

                // The order matters: read the request, acknowledge it, send the answer with a
                // broken LRC and expect a NAK, then send it intact and expect an ACK.
                var request = line.ReadFrame();
                line.Write(ACK);
                line.SendFrame(result, badLrc: true);
                var refused = line.ReadByte();
                line.SendFrame(result);
                var accepted = line.ReadByte();

                // The first item of the read tuple is 2, which the test name ties to the two
                // leading STX.
                Assert.Equal((2, "000000000501000" + F(1) + "1250" + F(2) + "+2" + F(1) + "978" + F(4) + F(3) + F(3) + F(7), true), request);
                Assert.Equal(NAK, refused);
                Assert.Equal(ACK, accepted);
                var response = Assert.IsType<BPaymentResponse>(send.Result);
                Assert.Equal(("000042", "1250", "2901", "AUTH42", "VISA", "Transakcija odobrena", "0", "RRN000000042"),
                    (response.TransactionNumber, response.TransactionAmount1, response.ExpirationDate, response.AuthorizationCode, response.CompanyName, response.DisplayMessage, response.SignatureLinePrintFlag, response.RRN));

                // The second exchange has no separate Write(ACK); instead SendFrame is called with
                // ackFirst: true. The device must still answer ACK and return the same transaction
                // number.
                var again = Task.Run(() => device.SendRequest(new BPaymentRequest("HR") { SequentialNumber = "6", TransactionType = "01", TransactionAmount1 = "1250" }, out _));
                line.ReadFrame();
                line.SendFrame(result, ackFirst: true);
                Assert.Equal(ACK, line.ReadByte());
                Assert.Equal("000042", Assert.IsType<BPaymentResponse>(again.Result).TransactionNumber);
            }
        }
    }
}
