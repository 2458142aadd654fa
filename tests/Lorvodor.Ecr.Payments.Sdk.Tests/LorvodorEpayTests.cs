/*
 * Tests the ePay gateway family through the COM adapter against terminals reached over TCP, a
 * cloud WebSocket and a serial pty. They also check the device base class's framing and response
 * lookup directly. The Epay helper builds the adapter, device configurations and request objects
 * that the tests pass to Authorize or CancelTransaction. Tests that need the protocol internals go
 * through EPayProbe, which forwards to EPayDevice's Serialize, Deserialize and
 * ResponseIdentifierToType. Each test uses its own TCP port or COM number, and each terminal or
 * pty sits in a using block so it is disposed when its test ends. Assertions cover result codes,
 * amounts, the exact request lines a terminal received, popped device events and slip text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOfflineCashless.Messaging;
using Terminals;
using Xunit;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>Requests through the COM adapter for the ePay family (ports 43000-43099, serial COM61-69).</summary>
    static class Epay
    {
        /// <summary>
        /// Makes a new adapter and sets its gateway with the arguments "HR" and false before
        /// returning it. A test that calls this twice gets two separate instances, each configured
        /// on its own.
        /// </summary>
        public static ComPaymentGatewayAdapter Adapter(PaymentGatewayType type)
        {
            var adapter = new ComPaymentGatewayAdapter();
            adapter.SetPaymentGateway(type, "HR", false);
            return adapter;
        }

        public static PaymentGatewayDeviceConfiguration Tcp(PaymentGatewayType type, int port, string eventKey = null) => new PaymentGatewayDeviceConfiguration
        {
            PaymentGatewayType = type, DeviceId = "1", TerminalId = 7, CashierPassword = eventKey,
            InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpDeviceIpAddress = "127.0.0.1", TcpDeviceIpPort = port,
        };

        /// <summary>
        /// A sale dated now with ECR sequence 1 and POS 1. A null extraInfo is replaced by an empty
        /// PaymentGatewayExtraInfo. Because configurations is a params array, it is empty rather
        /// than null when the caller passes none.
        /// </summary>
        public static AuthorizeRequest Pay(decimal amount, PaymentGatewayDeviceConfiguration device, PaymentGatewayExtraInfo extraInfo = null, params PosCustomConfiguration[] configurations) => new AuthorizeRequest
        {
            AccountingDate = DateTime.Now, AuthorizeAmount = amount, DeviceConfiguration = device, PosCustomConfigurations = configurations,
            EcrSequentialNumber = 1, POS = new POS { Id = 1 }, ExtraInfo = extraInfo ?? new PaymentGatewayExtraInfo(),
        };

        /// <summary>
        /// A void of a given transaction with the same fixed sequence number and POS as Pay and an
        /// empty configuration array. TopUp, Cashout and Status below follow the same shape and
        /// differ only in request type and, for TopUp, the amount.
        /// </summary>
        public static CancelTransactionRequest Cancel(PaymentGatewayTransaction transaction, PaymentGatewayDeviceConfiguration device) => new CancelTransactionRequest
        {
            AccountingDate = DateTime.Now, Transaction = transaction, DeviceConfiguration = device, PosCustomConfigurations = new PosCustomConfiguration[0], EcrSequentialNumber = 1, POS = new POS { Id = 1 },
        };

        public static TopUpRequest TopUp(decimal amount, PaymentGatewayDeviceConfiguration device) => new TopUpRequest
        {
            AccountingDate = DateTime.Now, Amount = amount, DeviceConfiguration = device, PosCustomConfigurations = new PosCustomConfiguration[0], EcrSequentialNumber = 1, POS = new POS { Id = 1 },
        };

        public static CashoutRequest Cashout(PaymentGatewayDeviceConfiguration device) => new CashoutRequest
        {
            AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = new PosCustomConfiguration[0], EcrSequentialNumber = 1, POS = new POS { Id = 1 },
        };

        public static CardStatusRequest Status(PaymentGatewayDeviceConfiguration device) => new CardStatusRequest
        {
            AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = new PosCustomConfiguration[0], EcrSequentialNumber = 1, POS = new POS { Id = 1 },
        };

        /// <summary>
        /// Builds the slip with a 40-character row length through a separate slip builder adapter.
        /// If the builder reports no success, the calling test fails with the builder's error
        /// message, so a caller only ever receives the printable text.
        /// </summary>
        public static string SlipText(PaymentGatewayType type, PaymentGatewayTransaction transaction)
        {
            var slip = new ComSlipBuilderAdapter(type, "HR", false).BuildSlip(new BuildSlipRequest { PaymentGatewayTransaction = transaction, RowLength = 40, PosCustomConfigurations = new PosCustomConfiguration[0] });
            Assert.True(slip.Success, slip.ErrorMessage);
            return slip.PrintDocument;
        }
    }

    /// <summary>Opens the device base class's framing and response lookup to the tests.</summary>
    class EPayProbe : EPayDevice
    {
        /// <summary>
        /// The probe never opens a connection: SendRequest throws and Dispose has nothing to
        /// release.
        /// </summary>
        public override object SendRequest(object request) => throw new NotSupportedException();
        public override void Dispose() { }
        /// <summary>
        /// Frame and Parse only forward to the base class's Serialize and Deserialize and pass
        /// ignoreControlChars through unchanged. The tests therefore see exactly the framing the
        /// device itself uses.
        /// </summary>
        public string Frame(object request, bool ignoreControlChars = false) => Serialize(request, ignoreControlChars);
        public object Parse(Type type, string message, bool ignoreControlChars = false) => Deserialize(type, message, ignoreControlChars);
    }

    public class LorvodorEpayTests
    {
        const PaymentGatewayType Type = PaymentGatewayType.LORVODOREpay;

        [Fact]
        public void Sale_with_tip_and_restriction_is_approved_confirmed_and_printed()
        {
            // The device configuration below must name this same port, 43001, or the sale reaches
            // no terminal.
            using (var terminal = EpayTerminal.StartTcp(43001))
            {
                var adapter = Epay.Adapter(Type);
                // The sale is 12.50 with tip configuration "150" and restriction "DEBIT". The
                // expected total of 14.00 is 12.50 plus the 1.50 tip that the assertions read
                // back.
                var response = adapter.Authorize(Epay.Pay(12.50m, Epay.Tcp(Type, 43001), new PaymentGatewayExtraInfo { LorvodorEpayTipConfiguration = "150", LorvodorEpayPaymentRestriction = "DEBIT" }));

                Assert.True(response.Success, response.ErrorMessage);
                var t = response.PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.Success, t.TransactionResult);
                Assert.Equal(14.00m, t.Amount);
                Assert.Equal(1.50m, t.TipAmount);
                Assert.Equal("000001", t.TransactionId);
                Assert.Equal("541333******0434", t.CardId);
                // These are the exact request lines the terminal received, in order. First comes a
                // 040 status check. Next is the 010 sale, carrying the amount in cents (1250), the
                // restriction, the transaction guid and the tip 150. Last is the 030 confirm of
                // invoice 000001 with flag 1.
                Assert.Equal(new[] { "1|040", $"1|010||1250||||||||0|DEBIT|{t.TransactionGuid}|||150", "1|030|000001|1" }, terminal.Requests);
                // The events are taken once into a list, and the three checks below search that
                // list. They expect a PIN prompt, an NFC present-card message and a PIN OK event.
                var events = adapter.PopEvents();
                Assert.Contains(events, e => e.Type == Com.Models.EcrDeviceEventType.WaitingForUserInput && e.Message == "Enter PIN");
                Assert.Contains(events, e => e.Message == "NFC Present card");
                Assert.Contains(events, e => e.Type == Com.Models.EcrDeviceEventType.PinOk);
                // The approval code must appear in the slip text built from the returned
                // transaction.
                Assert.Contains(t.AuthorizationCode, Epay.SlipText(Type, t));
            }
        }

        [Fact]
        public void Void_reverses_an_approved_sale_once()
        {
            using (EpayTerminal.StartTcp(43002))
            {
                var adapter = Epay.Adapter(Type);
                // The returned sale transaction is passed unchanged into both void requests below.
                var sale = adapter.Authorize(Epay.Pay(20.00m, Epay.Tcp(Type, 43002))).PaymentGatewayTransaction;

                var voided = adapter.CancelTransaction(Epay.Cancel(sale, Epay.Tcp(Type, 43002)));
                Assert.True(voided.Success, voided.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, voided.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(PaymentGatewayTransactionType.Storno, voided.PaymentGatewayTransaction.TransactionType);
                // A successful void comes back as a Storno with the negated amount, 20.00 becoming
                // -20.00. It is linked to the sale by the sale's guid.
                Assert.Equal(-20.00m, voided.PaymentGatewayTransaction.Amount);
                Assert.Equal(sale.TransactionGuid, voided.PaymentGatewayTransaction.LinkedTransaction);

                // Voiding the same sale a second time must fail with the already-voided text
                // rather than succeed twice.
                var again = adapter.CancelTransaction(Epay.Cancel(sale, Epay.Tcp(Type, 43002))).PaymentGatewayTransaction;
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, again.TransactionResult);
                Assert.Equal("Original transaction already voided.", again.TransactionResultInfo);
            }
        }

        [Fact]
        public void Declined_and_user_cancelled_sales_fail()
        {
            using (EpayTerminal.StartTcp(43003))
            {
                var adapter = Epay.Adapter(Type);
                // Only the amount differs between these two sales. The test expects 5.99 to be
                // declined with ODBIJENO carried in SaveOrderResult. It expects 5.98 to be
                // cancelled by the user and to raise a TransactionCanceled event.
                var declined = adapter.Authorize(Epay.Pay(5.99m, Epay.Tcp(Type, 43003)));
                Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, declined.PaymentGatewayTransaction.TransactionResult);
                Assert.True(declined.SaveOrderResult.Failed);
                Assert.Equal("ODBIJENO", declined.SaveOrderResult.ErrorMessage);

                var cancelled = adapter.Authorize(Epay.Pay(5.98m, Epay.Tcp(Type, 43003)));
                Assert.Equal(PaymentGatewayResultCode.CanceledByUser, cancelled.PaymentGatewayTransaction.TransactionResult);
                Assert.Contains(adapter.PopEvents(), e => e.Type == Com.Models.EcrDeviceEventType.TransactionCanceled);
            }
        }

        [Fact]
        public void Status_check_rejects_a_transaction_left_waiting_for_confirm()
        {
            using (var terminal = EpayTerminal.StartTcp(43004))
            {
                // A raw TCP client sends a 010 sale for 700 without going through the SDK. It
                // reads until a 010 reply arrives and then closes without sending any 030 confirm,
                // leaving invoice 000001 unconfirmed.
                using (var ecr = new TcpClient("127.0.0.1", 43004))
                {
                    var stream = ecr.GetStream();
                    // The frame is STX, the fields, ETX and a newline, which is the same framing
                    // the framing test expects Serialize to produce.
                    var request = Encoding.UTF8.GetBytes("\x02" + "1|010||700\x03\n");
                    stream.Write(request, 0, request.Length);
                    var answer = "";
                    var buffer = new byte[8192];
                    // Reads accumulate until the text holds STX followed by "010|", because a
                    // single Read can return only part of the reply.
                    while (!answer.Contains("\x02" + "010|"))
                        answer += Encoding.UTF8.GetString(buffer, 0, stream.Read(buffer, 0, buffer.Length));
                }

                var adapter = Epay.Adapter(Type);
                // The SDK sale for 3.00 still succeeds. Skip(1) passes over the raw 010 already
                // recorded. The next two requests must be the 040 status check and a 030 with flag
                // 0 for invoice 000001, which rejects the transaction left waiting.
                var sale = adapter.Authorize(Epay.Pay(3.00m, Epay.Tcp(Type, 43004)));

                Assert.Equal(PaymentGatewayResultCode.Success, sale.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(new[] { "1|040", "1|030|000001|0" }, terminal.Requests.Skip(1).Take(2));
                // The transaction is built by hand with only an id and an amount. Voiding that
                // rejected invoice must fail with the not-approved text.
                var voidOfRejected = adapter.CancelTransaction(Epay.Cancel(new PaymentGatewayTransaction { TransactionId = "000001", Amount = 7.00m }, Epay.Tcp(Type, 43004)));
                Assert.Equal("Original transaction not approved.", voidOfRejected.PaymentGatewayTransaction.TransactionResultInfo);
            }
        }

        [Fact]
        public void Sale_over_the_cloud_websocket_logs_in_first()
        {
            using (var terminal = EpayTerminal.StartWebSocket(43005))
            {
                // This device uses InterfaceType DLL. The WebSocket URL, API key and a 5-second
                // timeout arrive as POS configurations instead of device fields. Cashier MASTER-1
                // is the value the second request below leaves out.
                var device = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = Type, DeviceId = "1", TerminalId = 7, Cashier = "MASTER-1", InterfaceType = PaymentGatewayInterfaceType.DLL };
                var configurations = new[]
                {
                    new PosCustomConfiguration { Name = "LorvodorEPay.WebSocket.Url", StringValue = "ws://127.0.0.1:43005/cloudecr" },
                    new PosCustomConfiguration { Name = "LorvodorEPay.WebSocket.ApiKey", StringValue = "api-key" },
                    new PosCustomConfiguration { Name = "LorvodorEPay.WebSocket.TimeoutSeconds", DecimalValue = 5 },
                };
                var response = Epay.Adapter(Type).Authorize(Epay.Pay(8.40m, device, null, configurations));

                Assert.True(response.Success, response.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, response.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(8.40m, response.PaymentGatewayTransaction.Amount);
                // Only the last request is checked here: the confirm of invoice 000001 with flag
                // 1.
                Assert.Equal("1|030|000001|1", terminal.Requests.Last());

                // The configurations are the same but there is no Cashier, so the sale must fail
                // with a message naming the missing Master ID.
                var noMaster = Epay.Adapter(Type).Authorize(Epay.Pay(8.40m, new PaymentGatewayDeviceConfiguration { PaymentGatewayType = Type, DeviceId = "1", InterfaceType = PaymentGatewayInterfaceType.DLL }, null, configurations));
                Assert.False(noMaster.Success);
                Assert.Contains("Master ID is not provided", noMaster.ErrorMessage);
            }
        }

        [Fact]
        public void Sale_over_serial()
        {
            // Pty links a path named like the device \\.\COM61 in the working folder to a terminal
            // end. A serial port opened as COM61 therefore reaches the terminal started on
            // pty.TerminalEnd.
            using (var pty = new Pty(Path.Combine(Environment.CurrentDirectory, @"\\.\COM61"), Path.Combine(Environment.CurrentDirectory, "epay-COM61")))
            using (EpayTerminal.StartSerial(pty.TerminalEnd))
            {
                // Port number 61 must match the COM61 link above. Baud 115200 and 8 data bits are
                // passed in the device configuration.
                var device = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = Type, DeviceId = "1", TerminalId = 7, InterfaceType = PaymentGatewayInterfaceType.Serial, SerialDeviceComPort = 61, SerialDeviceBaudRate = 115200, SerialDeviceDataBits = 8 };
                var response = Epay.Adapter(Type).Authorize(Epay.Pay(3.30m, device));

                Assert.True(response.Success, response.ErrorMessage);
                Assert.Equal(PaymentGatewayResultCode.Success, response.PaymentGatewayTransaction.TransactionResult);
                Assert.Equal(3.30m, response.PaymentGatewayTransaction.Amount);
            }
            // COM62 gets a pty but no terminal is started on its other end, so nothing ever
            // answers.
            using (new Pty(Path.Combine(Environment.CurrentDirectory, @"\\.\COM62"), Path.Combine(Environment.CurrentDirectory, "epay-COM62")))
            {
                // The sale runs on a task so the test can bound the wait. The adapter must give up
                // on its own within 60 seconds and report failure rather than hang.
                var silent = System.Threading.Tasks.Task.Run(() => Epay.Adapter(Type).Authorize(Epay.Pay(3.30m, new PaymentGatewayDeviceConfiguration { PaymentGatewayType = Type, DeviceId = "1", TerminalId = 7, InterfaceType = PaymentGatewayInterfaceType.Serial, SerialDeviceComPort = 62 })));
                Assert.True(silent.Wait(TimeSpan.FromSeconds(60)), "the wait for a terminal that never answers did not end");
                Assert.False(silent.Result.Success);
            }
        }

        [Fact]
        public void Response_identifiers_find_their_message_classes()
        {
            var probe = new EPayProbe();

            // Each three-digit response identifier must map to its message class.
            Assert.Equal(typeof(UnsolicitedInfoMessage), probe.ResponseIdentifierToType("001"));
            Assert.Equal(typeof(ErrorMessageResponse), probe.ResponseIdentifierToType("002"));
            Assert.Equal(typeof(TransactionResponse), probe.ResponseIdentifierToType("010"));
            Assert.Equal(typeof(TransactionConfirmResponse), probe.ResponseIdentifierToType("030"));
            Assert.Equal(typeof(TerminalStatusCheckResponse), probe.ResponseIdentifierToType("040"));
            Assert.Equal(typeof(UnsolicitedCardReaderStatus), probe.ResponseIdentifierToType("062"));
            Assert.Equal(typeof(UnsolicitedPinpadMessage), probe.ResponseIdentifierToType("065"));
            Assert.Equal(typeof(AdditionalInformationRequest), probe.ResponseIdentifierToType("070"));
            Assert.Equal(typeof(BalanceInquiryResponse), probe.ResponseIdentifierToType("102"));
            Assert.Equal(typeof(ModifyBalanceResponse), probe.ResponseIdentifierToType("103"));
            // An unknown identifier, 999, gives null rather than throwing.
            Assert.Null(probe.ResponseIdentifierToType("999"));
        }

        [Fact]
        public void Framing_serializes_requests_parses_fields_and_splits_batches()
        {
            var probe = new EPayProbe();
            var confirm = new TransactionConfirmRequest { TerminalIdentifier = "1", InvoiceNumber = "000123", ConfirmFlag = "1" };

            // Framed, a confirm is STX, the pipe-joined fields (terminal id, 030, invoice, flag),
            // ETX and a newline. With ignoreControlChars set to true, only the fields remain.
            Assert.Equal("\x02" + "1|030|000123|1\x03\n", probe.Frame(confirm));
            Assert.Equal("1|030|000123|1", probe.Frame(confirm, true));

            // Fields map by position after the identifier: terminal 1, event 1001, then invoice
            // 000007 after the text field, which the tuple skips. The empty field that follows
            // gives an empty Amount rather than null.
            var error = (ErrorMessageResponse)probe.Parse(typeof(ErrorMessageResponse), "\x02" + "002|1|1001|Waiting confirm command|000007||||\x03");
            Assert.Equal(("002", "1", "1001", "000007", ""), (error.Identifier, error.TerminalId, error.EventType, error.InvoiceNumber, error.Amount));
            Assert.Equal("0", ((TransactionConfirmResponse)probe.Parse(typeof(TransactionConfirmResponse), "\x02" + "031|1|0\x03")).ConfirmedFlag);
            // With ignoreControlChars set to true, the input carries no STX or ETX. The empty
            // field after 1550 gives an empty EcrData, and the ledger keeps its commas as one
            // field.
            var balance = (BalanceInquiryResponse)probe.Parse(typeof(BalanceInquiryResponse), "102|T|1|04A1|1550||10,9,5,-250,7|", true);
            Assert.Equal(("04A1", "1550", "", "10,9,5,-250,7"), (balance.CardNumber, balance.Balance, balance.EcrData, balance.Ledger));

            // SplitToMessages cuts after each ETX and drops the newline that follows it. A
            // trailing piece with no ETX, here "\x02030|1", is kept as it is rather than
            // discarded.
            var batch = EPayDevice.SplitToMessages("\x02" + "001|1|1|a|\x03\n\x02" + "010|1|5\x03\n\x02" + "030|1", '\x03');
            Assert.Equal(new[] { "\x02" + "001|1|1|a|\x03", "\x02" + "010|1|5\x03", "\x02" + "030|1" }, batch);
        }
    }
}
