/*
 * Tests the JaldavanZalsatec serial gateway. JaldavanTerminalFixture starts JaldavanTerminal on
 * COM 51 once for the class, and the adapter calls in every test go to it, each with its own
 * sequential number. The last test skips the adapter. There, RawSerialTerminal drives port 52
 * directly against JaldavanZalsatecSerialDevice to check framing, NAK on a bad LRC and ACK
 * handling.
 */
using System;
using System.Threading.Tasks;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Messaging;
using Terminals;
using Xunit;
using static Lorvodor.Ecr.Payments.Sdk.Tests.RawSerialTerminal;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>
    /// xUnit creates this once per test class and disposes it after the last test, so the terminal
    /// started by the field initializer serves all the tests.
    /// </summary>
    public sealed class JaldavanTerminalFixture : IDisposable
    {
        public const int ComPort = 51;
        private readonly IDisposable _terminal = JaldavanTerminal.Start(ComPort);
        public void Dispose() => _terminal.Dispose();
    }

    public class JaldavanZalsatecTests : IClassFixture<JaldavanTerminalFixture>
    {
        private const int Com = JaldavanTerminalFixture.ComPort;
        /// <summary>
        /// xUnit builds a new test-class instance for each test, so every test gets its own adapter
        /// while sharing the fixture's terminal.
        /// </summary>
        private readonly ComPaymentGatewayAdapter _adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.JaldavanZalsatec, "HR", false);

        [Fact]
        public void Pay_is_approved_after_the_holds()
        {
            // Sequential number 7 is expected back as TransactionSequence "0007", padded to four
            // digits.
            var pay = _adapter.Pay(12.50m, Com, seq: 7);

            var transaction = pay.PaymentGatewayTransaction;
            Assert.True(pay.Success, pay.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Sale, transaction.TransactionType);
            Assert.Equal(12.50m, transaction.Amount);
            Assert.Equal("0007", transaction.TransactionSequence);
            Assert.Matches("^[0-9]{6}$", transaction.TransactionNumberString);
            // The authorization code is expected to be A followed by the six-digit transaction
            // number.
            Assert.Equal("A" + transaction.TransactionNumberString, transaction.AuthorizationCode);
            Assert.Equal(PaymentGatewayCardDataSource.Contactless, transaction.CardDataSource);
            Assert.Equal("VISA", transaction.CardCompanyName);
            Assert.Equal("A0000000031010", transaction.AID);
        }

        [Fact]
        public void Storno_reverses_an_approved_payment_and_a_second_one_gets_the_error_message()
        {
            var sale = _adapter.Pay(4.20m, Com, seq: 8).PaymentGatewayTransaction;

            var storno = _adapter.Cancel(sale, Com, seq: 9);
            // Reversing the already reversed sale under a new sequential number is expected to
            // fail with the disclaimer checked below.
            var again = _adapter.Cancel(sale, Com, seq: 10);

            Assert.True(storno.Success, storno.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, storno.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, storno.PaymentGatewayTransaction.TransactionType);
            Assert.Equal(sale.TransactionNumberString, storno.PaymentGatewayTransaction.TransactionNumberString);
            Assert.Equal(-4.20m, storno.PaymentGatewayTransaction.Amount);
            Assert.Equal(sale.TransactionGuid, storno.PaymentGatewayTransaction.LinkedTransaction);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, again.PaymentGatewayTransaction.TransactionResult);
            // Trim lets the comparison ignore padding around the disclaimer.
            Assert.Equal("TRANSAKCIJA NE POSTOJI", again.PaymentGatewayTransaction.TransactionDisclaimer.Trim());
        }

        [Fact]
        public void Declined_and_user_cancelled_flags_fail_the_payment()
        {
            var declined = _adapter.Pay(1.99m, Com, seq: 11);
            var cancelled = _adapter.Pay(1.98m, Com, seq: 12);

            // Both calls count as successful calls, and the decline and the user cancel show only
            // in TransactionResult.
            Assert.True(declined.Success, declined.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.PaymentGatewayTransaction.TransactionResult);
            Assert.StartsWith("Declined|03", declined.PaymentGatewayTransaction.TransactionResultInfo);
            Assert.True(cancelled.Success, cancelled.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.PaymentGatewayTransaction.TransactionResult);
        }

        [Fact]
        public void Sequence_number_out_of_range_and_missing_device_are_refused()
        {
            // 10000 is one past the four-digit range, so the message names the 1 to 9999 bounds.
            var outOfRange = _adapter.Pay(1m, Com, seq: 10000);
            var noDevice = _adapter.Authorize(new Com.Messaging.AuthorizeRequest { AuthorizeAmount = 1m, User = new Com.Models.User(), EcrSequentialNumber = 1, POS = new Com.Models.POS() });

            Assert.False(outOfRange.Success);
            Assert.Equal("Sequential number [10000] must be between 1 and 9999 for transaction", outOfRange.ErrorMessage);
            Assert.False(noDevice.Success);
            Assert.Equal("Niti jedan ECR uređaj nije pridružen terminalu", noDevice.ErrorMessage);
        }

        [Fact]
        public void Request_is_framed_with_its_LRC_and_an_answer_with_a_bad_LRC_is_NAKed()
        {
            // This is the answer payload the raw line sends: a fixed header, FS-separated fields
            // and a closing FS. It is expected to yield transaction number 000042, time 101112,
            // amount 1250, authorization AUTH42 and company MAESTRO.
            var result = "100000000501010000420007261210101112" + FS + string.Join(FS.ToString(), "", "1250", "", "+2", "978", "S", "************4242", "2901", "", "", "1", "AUTH42", "", "JZ000052", "MID000000000052", "MAESTRO") + FS;
            using (var line = new RawSerialTerminal(52))
            using (var device = new JaldavanZalsatecSerialDevice(52, false, null, false))
            {
                device.Open();
                // SendRequest waits for the answer, so it runs on another task while the test
                // drives the line step by step.
                var send = Task.Run(() => device.SendRequest(new JaldavanZalsatecRequest("HR") { SequentialNumber = "5", TransactionType = "01", TransactionAmount1 = "1250" }, out _));

                var request = line.ReadFrame();
                line.Write(ACK);
                // A frame with a wrong LRC must be answered with NAK. The same payload resent
                // correctly must get ACK, and only then does SendRequest complete.
                line.SendFrame(result, badLrc: true);
                var refused = line.ReadByte();
                line.SendFrame(result);
                var accepted = line.ReadByte();

                // The request payload carries amount 1250, +2 and 978, followed by seven empty
                // fields.
                Assert.Equal((1, "000000000501000" + FS + "1250" + FS + FS + "+2" + FS + "978" + new string(FS, 7), true), request);
                Assert.Equal(NAK, refused);
                Assert.Equal(ACK, accepted);
                var response = Assert.IsType<JaldavanZalsatecResponseB>(send.Result);
                Assert.Equal("000042", response.TransactionNumber);
                Assert.Equal("101112", response.TransactionTime);
                Assert.Equal("1250", response.TransactionAmount1);
                Assert.Equal("AUTH42", response.AuthorizationCode);
                Assert.Equal("MAESTRO", response.CompanyName);

                // A second request goes over the same open device. This time the answer is sent
                // with ackFirst instead of a separate Write(ACK), and it must still be accepted.
                var again = Task.Run(() => device.SendRequest(new JaldavanZalsatecRequest("HR") { SequentialNumber = "6", TransactionType = "01", TransactionAmount1 = "1250" }, out _));
                line.ReadFrame();
                line.SendFrame(result, ackFirst: true);
                Assert.Equal(ACK, line.ReadByte());
                Assert.Equal("000042", Assert.IsType<JaldavanZalsatecResponseB>(again.Result).TransactionNumber);
            }
        }
    }
}
