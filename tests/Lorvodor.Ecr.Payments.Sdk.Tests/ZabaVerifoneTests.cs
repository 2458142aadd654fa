/*
 * Checks the ZabaVerifone gateway over a serial port. Most tests drive ComPaymentGatewayAdapter
 * against a ZabaTerminal on COM port 55, with each payment or reversal given its own sequence
 * number. The last test drives ZabaVerifoneSerialDevice directly against a RawSerialTerminal on
 * port 56, byte by byte, to check frame layout, LRC handling and the ACK and NAK replies. The
 * assertions pin how terminal fields map onto PaymentGatewayTransaction and ZabaVerifoneResponse
 * properties.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging;
using Terminals;
using Xunit;
using static Lorvodor.Ecr.Payments.Sdk.Tests.RawSerialTerminal;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>
    /// Through IClassFixture, xUnit starts the terminal once for the whole test class and disposes
    /// it when the class is done, so every test shares the terminal on port 55.
    /// </summary>
    public sealed class ZabaTerminalFixture : IDisposable
    {
        public const int ComPort = 55;
        private readonly IDisposable _terminal = ZabaTerminal.Start(ComPort);
        public void Dispose() => _terminal.Dispose();
    }

    public class ZabaVerifoneTests : IClassFixture<ZabaTerminalFixture>
    {
        private const int Com = ZabaTerminalFixture.ComPort;
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own adapter while the
        /// terminal stays shared.
        /// </summary>
        private readonly ComPaymentGatewayAdapter _adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.ZabaVerifone, "HR", false);

        [Fact]
        public void Pay_is_approved()
        {
            var pay = _adapter.Pay(8.20m, Com, seq: 3);

            var transaction = pay.PaymentGatewayTransaction;
            Assert.True(pay.Success, pay.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Sale, transaction.TransactionType);
            Assert.Equal(8.20m, transaction.Amount);
            // The terminal's transaction number is six digits, and the authorisation code is
            // expected to be that number with its first digit replaced by Z.
            Assert.Matches("^[0-9]{6}$", transaction.TransactionNumberString);
            Assert.Equal("Z" + transaction.TransactionNumberString.Substring(1), transaction.AuthorizationCode);
            Assert.Equal("VISA", transaction.CardCompanyName);
            Assert.Equal("A0000000031010", transaction.AID);
            Assert.Equal(PaymentGatewayCardDataSource.SmartCard, transaction.CardDataSource);
            Assert.True(transaction.RequiresSignature);
        }

        [Fact]
        public void Reversal_names_the_transaction_it_reverses()
        {
            var sale = _adapter.Pay(6.10m, Com, seq: 4).PaymentGatewayTransaction;

            // The reversal keeps the sale's transaction number, negates its amount and links back
            // to the sale's TransactionGuid.
            var reversal = _adapter.Cancel(sale, Com, seq: 5);

            Assert.True(reversal.Success, reversal.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.Success, reversal.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal(PaymentGatewayTransactionType.Storno, reversal.PaymentGatewayTransaction.TransactionType);
            Assert.Equal(sale.TransactionNumberString, reversal.PaymentGatewayTransaction.TransactionNumberString);
            Assert.Equal(-6.10m, reversal.PaymentGatewayTransaction.Amount);
            Assert.Equal(sale.TransactionGuid, reversal.PaymentGatewayTransaction.LinkedTransaction);
        }

        [Fact]
        public void Declined_and_user_cancelled_return_codes_fail_the_payment()
        {
            // The amount 1.99 is declined and 1.98 is cancelled at the terminal. Both exchanges
            // still report Success, and the outcome is carried in TransactionResult, with return
            // code 72 appended to the result info for the cancel.
            var declined = _adapter.Pay(1.99m, Com, seq: 6);
            var cancelled = _adapter.Pay(1.98m, Com, seq: 7);

            Assert.True(declined.Success, declined.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("ODBIJENO: PREKORAČEN LIMIT", declined.PaymentGatewayTransaction.TransactionDisclaimer);
            Assert.True(cancelled.Success, cancelled.ErrorMessage);
            Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.PaymentGatewayTransaction.TransactionResult);
            Assert.Equal("CanceledByUser|72", cancelled.PaymentGatewayTransaction.TransactionResultInfo);
        }

        [Fact]
        public void Sequence_number_out_of_range_and_missing_device_are_refused()
        {
            // The sequential number must lie between 1 and 9999, so 10000 is refused with a
            // message that names the bad value.
            var outOfRange = _adapter.Pay(1m, Com, seq: 10000);
            // The request has no DeviceConfiguration, so no ECR device is assigned to the
            // terminal.
            var noDevice = _adapter.Authorize(new Com.Messaging.AuthorizeRequest { AuthorizeAmount = 1m, User = new Com.Models.User(), EcrSequentialNumber = 1, POS = new Com.Models.POS() });

            Assert.False(outOfRange.Success);
            Assert.Equal("Sequential number [10000] must be between 1 and 9999 for transaction", outOfRange.ErrorMessage);
            Assert.False(noDevice.Success);
            Assert.Equal("Niti jedan ECR uređaj nije pridružen terminalu", noDevice.ErrorMessage);
        }

        [Fact]
        public void Request_is_framed_with_its_LRC_and_an_answer_with_a_bad_LRC_is_NAKed_unless_verification_is_off()
        {
            // This is the terminal's answer, with every field followed by FS, empty ones included.
            // Each field's position decides the property it fills; for example, the sixth field
            // 000042 becomes TransactionNumber and the tenth field 10 becomes
            // ReturnCodeRCOrStatusCode.
            var result = string.Concat(new[] { "5100********0001", "MC=MASTERCARD", "2901", "T ", "1250", "000042", "", "2612101011", "AB1234", "10", "ZV000056", "MID000000000056", "", "", "", "1;1", "RRN42", "" }.Select(f => f + FS));
            using (var line = new RawSerialTerminal(56))
            {
                (ZabaVerifoneResponse, byte) Exchange(bool disableLrcVerification)
                {
                    // Each exchange opens and disposes its own device, which releases port 56 so
                    // the next device can open it.
                    using (var device = new ZabaVerifoneSerialDevice(56, disableLrcVerification, null, false))
                    {
                        device.Open();
                        // SendRequest waits for the answer, so it runs on another task while the
                        // test plays the terminal side of the line.
                        var send = Task.Run(() => device.SendRequest(new ZabaVerifoneRequest { TransactionType = "1", TransactionAmount = "1250", ECRID = "1", ECRTransactionId = "5" }, out _));
                        // The request frame is the request's fields, each followed by FS, with
                        // empty ones kept in place.
                        Assert.Equal((1, "1" + FS + "1250" + FS + FS + "1" + FS + FS + "5" + FS + FS + "3.23" + FS, true), line.ReadFrame());
                        line.Write(ACK);
                        // Sends the answer with a wrong LRC. If the device replies NAK, the test
                        // resends a correct frame and then expects ACK.
                        line.SendFrame(result, badLrc: true);
                        var reply = line.ReadByte();
                        if (reply == NAK)
                        {
                            line.SendFrame(result);
                            Assert.Equal(ACK, line.ReadByte());
                        }
                        return ((ZabaVerifoneResponse)send.Result, reply);
                    }
                }

                // With verification on, the reply is NAK and the resent good frame is parsed. With
                // verification off, the bad-LRC frame itself is ACKed and parsed.
                var (verified, verifiedReply) = Exchange(false);
                var (unverified, unverifiedReply) = Exchange(true);

                Assert.Equal(NAK, verifiedReply);
                Assert.Equal(("000042", "1250", "2612101011", "AB1234", "10", "1;1"),
                    (verified.TransactionNumber, verified.TransactionAmount, verified.TransactionDateAndTime, verified.AuthorisationCode, verified.ReturnCodeRCOrStatusCode, verified.InformationalField));
                Assert.Equal(ACK, unverifiedReply);
                Assert.Equal("MC=MASTERCARD", unverified.CardName);

                using (var device = new ZabaVerifoneSerialDevice(56, false, null, false))
                {
                    device.Open();
                    var send = Task.Run(() => device.SendRequest(new ZabaVerifoneRequest { TransactionType = "1", TransactionAmount = "1250", ECRID = "1", ECRTransactionId = "6" }, out _));
                    line.ReadFrame();
                    // Instead of the separate Write(ACK) used in Exchange, the ACK goes through
                    // SendFrame with ackFirst set, and the device must still acknowledge and parse
                    // the answer.
                    line.SendFrame(result, ackFirst: true);
                    Assert.Equal(ACK, line.ReadByte());
                    Assert.Equal("000042", ((ZabaVerifoneResponse)send.Result).TransactionNumber);
                }
            }
        }
    }
}
