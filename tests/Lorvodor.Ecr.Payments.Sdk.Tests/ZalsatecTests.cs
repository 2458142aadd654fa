/*
 * Runs the Zalsatec gateway types through ComPaymentGatewayAdapter against a ZalsatecTerminal
 * started once for the class on a local TCP port, and once on a pseudo serial pair. End-to-end
 * tests pay, reverse, add tips, decline and cancel, then check the results, device events, logs
 * and printed slips. Lower-level tests build a ZalsatecDevice directly to check frame
 * serialization, LRC checking and parsing of result, hold and error frames. The terminal keeps
 * state across calls in the shared fixture, so a reversed sale stays reversed for later requests
 * in the same test.
 */
using System;
using System.IO;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Com;
using Lorvodor.Ecr.Payments.Sdk.Com.Mapping;
using Lorvodor.Ecr.Payments.Sdk.Com.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Gateways.ZalsatecZaba;
using Lorvodor.Ecr.Payments.Sdk.Helpers.Events;
using Newtonsoft.Json.Linq;
using Terminals;
using Xunit;
using EcrDeviceEventType = Lorvodor.Ecr.Payments.Sdk.Com.Models.EcrDeviceEventType;

namespace Lorvodor.Ecr.Payments.Sdk.Tests
{
    /// <summary>The Zalsatec family (ZalsatecZaba, ZalsatecPoba, ZalsatecNLB, ZalsatecIKB, JaldavanZalsatecV2) against the stand-in terminal on 127.0.0.1:41010 and serial port 41.</summary>
    public class ZalsatecTests : IClassFixture<ZalsatecTests.TcpTerminal>
    {
        /// <summary>
        /// Shared by the fixture that starts the terminal and by every TCP device configuration, so
        /// all TCP tests reach the same listener.
        /// </summary>
        const int Port = 41010;
        /// <summary>
        /// Field separator between frame fields, used to build expected frames and to turn the
        /// readable '|' samples into real frames.
        /// </summary>
        const char FS = (char)0x1C;

        /// <summary>
        /// xUnit creates this fixture once for the test class and disposes it after the last test,
        /// so one terminal serves all TCP tests.
        /// </summary>
        public class TcpTerminal : IDisposable
        {
            readonly ZalsatecTerminal _terminal = ZalsatecTerminal.StartTcp(Port);
            public void Dispose() => _terminal.Dispose();
        }

        /// <summary>
        /// Every gateway type gets the same device and terminal identifiers; only the type varies.
        /// </summary>
        static PaymentGatewayDeviceConfiguration Tcp(PaymentGatewayType type) => new PaymentGatewayDeviceConfiguration
        { PaymentGatewayType = type, DeviceId = "7", TerminalId = 1, InterfaceType = PaymentGatewayInterfaceType.Tcp, TcpDeviceIpAddress = "127.0.0.1", TcpDeviceIpPort = Port };

        /// <summary>
        /// ExtraInfo is always a new object so a test can set ForcedTipAmount on the returned
        /// request before sending it.
        /// </summary>
        static AuthorizeRequest Pay(PaymentGatewayDeviceConfiguration device, decimal amount, int seq = 1, params PosCustomConfiguration[] configs) => new AuthorizeRequest
        { AccountingDate = DateTime.Now, AuthorizeAmount = amount, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = new POS { Id = 1, Name = "POS 1" }, ExtraInfo = new PaymentGatewayExtraInfo() };

        /// <summary>
        /// The default sequence of 2 follows the default of 1 used by Pay, so a sale and its storno
        /// go out with different sequence numbers.
        /// </summary>
        static CancelTransactionRequest Storno(PaymentGatewayDeviceConfiguration device, PaymentGatewayTransaction sale, int seq = 2, params PosCustomConfiguration[] configs) => new CancelTransactionRequest
        { AccountingDate = DateTime.Now, DeviceConfiguration = device, PosCustomConfigurations = configs, EcrSequentialNumber = seq, POS = new POS { Id = 1, Name = "POS 1" }, Transaction = sale };

        /// <summary>
        /// Joins each log entry's message and exception text; it is passed as the failure text of
        /// Assert.True, so the adapter's log only shows when a check fails.
        /// </summary>
        static string Logs(ComPaymentGatewayAdapter adapter) => string.Join("\n", adapter.FetchLogs().Select(l => l.Message + " " + l.ExceptionMessage));

        /// <summary>
        /// Shared by the TCP and serial tests: pays with sequence 41, reverses with 42, then tries
        /// a second reversal with 43 against the same terminal state.
        /// </summary>
        static void AssertPayAndStorno(ComPaymentGatewayAdapter adapter, PaymentGatewayDeviceConfiguration device, PaymentGatewayType type)
        {
            var pay = adapter.Authorize(Pay(device, 12.50m, 41));
            var sale = pay.PaymentGatewayTransaction;
            Assert.True(pay.Success && sale?.TransactionResult == PaymentGatewayResultCode.Success, Logs(adapter));
            Assert.Equal(PaymentGatewayTransactionType.Sale, sale.TransactionType);
            Assert.Equal(type, sale.AuthorizationProvider);
            Assert.Equal(12.50m, sale.Amount);
            // The sequence number goes out zero-padded to four digits, so 41 becomes "0041".
            Assert.Equal("0041", sale.TransactionSequence);
            Assert.Matches("^[0-9]{6}$", sale.TransactionNumberString);

            // The storno carries the whole sale, and the assertions below expect it to come back
            // negated and linked to the sale's GUID.
            var storno = adapter.CancelTransaction(Storno(device, sale, 42)).PaymentGatewayTransaction;
            Assert.True(storno?.TransactionResult == PaymentGatewayResultCode.Success, Logs(adapter));
            Assert.Equal(PaymentGatewayTransactionType.Storno, storno.TransactionType);
            Assert.Equal(-12.50m, storno.Amount);
            Assert.Equal(sale.TransactionGuid, storno.LinkedTransaction);
            // The terminal gives the storno a transaction number of its own instead of echoing the
            // sale's.
            Assert.NotEqual(sale.TransactionNumberString, storno.TransactionNumberString);

            // the terminal reverses a sale once: a second storno of it is refused with an error frame
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, adapter.CancelTransaction(Storno(device, sale, 43)).PaymentGatewayTransaction.TransactionResult);
        }

        [Theory]
        [InlineData(PaymentGatewayType.ZalsatecZaba)]
        [InlineData(PaymentGatewayType.ZalsatecPoba)]
        [InlineData(PaymentGatewayType.ZalsatecNLB)]
        [InlineData(PaymentGatewayType.ZalsatecIKB)]
        [InlineData(PaymentGatewayType.JaldavanZalsatecV2)]
        public void Pay_and_storno_over_tcp(PaymentGatewayType type)
        {
            // Each case starts a new adapter, but all of them talk to the same fixture terminal.
            AssertPayAndStorno(new ComPaymentGatewayAdapter(type, "HR", false), Tcp(type), type);
        }

        [Fact]
        public void Pay_and_storno_over_serial()
        {
            var cwd = Environment.CurrentDirectory;
            // The pty links the adapter-side COM41 name to a terminal end; the terminal is
            // disposed before the pty because the using blocks unwind in reverse.
            using (var pty = new Pty(Path.Combine(cwd, @"\\.\COM41"), Path.Combine(cwd, "zalsatec-com41")))
            using (ZalsatecTerminal.StartSerial(pty.TerminalEnd))
            {
                // SerialDeviceComPort 41 must match the COM41 name given to the pty above.
                var device = new PaymentGatewayDeviceConfiguration { PaymentGatewayType = PaymentGatewayType.ZalsatecNLB, DeviceId = "7", TerminalId = 1, InterfaceType = PaymentGatewayInterfaceType.Serial, SerialDeviceComPort = 41, SerialDeviceBaudRate = 9600, SerialDeviceDataBits = 8 };
                AssertPayAndStorno(new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecNLB, "HR", false), device, PaymentGatewayType.ZalsatecNLB);
            }
        }

        [Fact]
        public void Storno_by_rrn_when_the_sequential_number_is_omitted()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecZaba, "HR", false);
            var sale = adapter.Authorize(Pay(Tcp(PaymentGatewayType.ZalsatecZaba), 30.00m)).PaymentGatewayTransaction;
            // Clearing the logs makes the first "Sent:" entry found below belong to the storno,
            // not the sale.
            adapter.ClearLogs();

            // The custom configuration is matched by its exact name; a DecimalValue of 1 turns it
            // on.
            var storno = adapter.CancelTransaction(Storno(Tcp(PaymentGatewayType.ZalsatecZaba), sale, 2, new PosCustomConfiguration { Name = "Zalsatec.OmitSequentialNumber", DecimalValue = 1 }));

            // no transaction number goes out, so the terminal finds the sale by its RRN only
            Assert.Equal(PaymentGatewayResultCode.Success, storno.PaymentGatewayTransaction.TransactionResult);
            // Takes only the first outgoing frame logged after the clear.
            var sent = adapter.FetchLogs().Select(l => l.Message).First(m => m.StartsWith("Sent:"));
            // Sequence "0002", type "10", the flag fields, then FS right after them where the
            // six-digit transaction number would be, followed by 3000 for 30.00.
            Assert.Contains("0002" + "10" + "0" + "00" + FS + "3000" + FS, sent); // sequence 2, storno, empty transaction number
            // The RRN is read back from the sale's CardExtraInfo JSON and must show up as a field
            // of the storno frame.
            Assert.Contains(JObject.Parse(sale.CardExtraInfo)["RRN"].ToString() + FS, sent);
        }

        [Fact]
        public void Tip_goes_out_as_amount_2_and_comes_back_as_tip()
        {
            var request = Pay(Tcp(PaymentGatewayType.ZalsatecIKB), 10.00m);
            // The tip is set on the request's ExtraInfo after Pay has built it.
            request.ExtraInfo.ForcedTipAmount = 2.00m;

            var sale = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecIKB, "HR", false).Authorize(request).PaymentGatewayTransaction;

            Assert.Equal(PaymentGatewayResultCode.Success, sale.TransactionResult);
            // The returned Amount includes the tip: 10.00 plus 2.00 gives 12.00, while TipAmount
            // keeps the 2.00 separately.
            Assert.Equal(12.00m, sale.Amount);
            Assert.Equal(2.00m, sale.TipAmount);
        }

        [Fact]
        public void Adapter_gives_device_events_and_logs_of_a_payment()
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecPoba, "HR", false);
            adapter.Authorize(Pay(Tcp(PaymentGatewayType.ZalsatecPoba), 7.00m, 17));

            // PopEvents drains the adapter's queue, which is why the second call further down
            // returns nothing.
            var events = adapter.PopEvents();
            // One payment gives a start event, two in-progress updates, a custom event that
            // carries the approval text, and a completion event, in this order.
            Assert.Equal(new[] { EcrDeviceEventType.TransactionStarted, EcrDeviceEventType.TransactionInProgress, EcrDeviceEventType.TransactionInProgress, EcrDeviceEventType.CustomEvent, EcrDeviceEventType.TransactionCompleted },
                events.Select(e => e.Type).ToArray());
            // Display text comes padded to a fixed width, hence the Trim.
            Assert.Equal("PRINESITE KARTICU", events[1].Message.Trim());
            Assert.Equal("ODOBRENO", events[3].Message);
            Assert.Empty(adapter.PopEvents());

            var logs = adapter.FetchLogs().Select(l => l.Message).ToList();
            Assert.Contains("Connecting to 127.0.0.1:41010", logs);
            // The sale frame for sequence 17: six zeros, "0017", type "01", the flag fields, an
            // empty transaction number, then 700 for 7.00 in minor units.
            Assert.Contains(logs, m => m.StartsWith("Sent:") && m.Contains("0000000017010" + "00" + FS + "700" + FS + FS + "+2" + FS + "978" + FS));
        }

        [Theory]
        [InlineData(12.99, PaymentGatewayResultCode.AuthorizationFailed, "TRANSAKCIJA ODBIJENA", EcrDeviceEventType.TransactionFailed)] // error frame 22
        [InlineData(12.97, PaymentGatewayResultCode.AuthorizationFailed, "NEISPRAVNA KARTICA", EcrDeviceEventType.TransactionFailed)] // error frame 26
        [InlineData(12.98, PaymentGatewayResultCode.CanceledByUser, "PREKINUTO", EcrDeviceEventType.CustomEvent)] // result frame, flag 04
        public void Decline_and_user_cancel(decimal amount, PaymentGatewayResultCode result, string message, EcrDeviceEventType eventType)
        {
            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.JaldavanZalsatecV2, "HR", false);
            var sale = adapter.Authorize(Pay(Tcp(PaymentGatewayType.JaldavanZalsatecV2), amount)).PaymentGatewayTransaction;

            Assert.Equal(result, sale.TransactionResult);
            Assert.Equal(message, sale.TransactionDisclaimer.Trim());
            // A failed or cancelled sale still reports the amount that was requested.
            Assert.Equal(amount, sale.Amount);
            Assert.Contains(adapter.PopEvents(), e => e.Type == eventType && e.Message.Trim() == message);
        }

        /// <summary>
        /// Subclass that only exposes the protected GetNextSequentialNumber for direct testing.
        /// </summary>
        class ZabaGateway : ZalsatecZabaPaymentGateway
        {
            public ZabaGateway() : base("HR", false) { }
            public int Next(int sequentialNumber) => GetNextSequentialNumber(sequentialNumber);
        }

        [Fact]
        public void Sequential_number_wraps_and_out_of_range_is_refused()
        {
            // The next number is the given one plus one, and 9999 wraps back to 1 rather than
            // going to 10000.
            Assert.Equal(2, new ZabaGateway().Next(1));
            Assert.Equal(1, new ZabaGateway().Next(9999));

            var adapter = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecZaba, "HR", false);
            // 10000 is outside the 1 to 9999 range, so the adapter refuses the request with the
            // message checked below.
            var pay = adapter.Authorize(Pay(Tcp(PaymentGatewayType.ZalsatecZaba), 5.00m, 10000));
            Assert.False(pay.Success);
            Assert.Equal("Sequential number [10000] must be between 1 and 9999 for transaction", pay.ErrorMessage);
            // Sequence 0 is below the range, so a storno with it is refused too.
            Assert.False(adapter.CancelTransaction(Storno(Tcp(PaymentGatewayType.ZalsatecZaba), new PaymentGatewayTransaction { Amount = 5 }, 0)).Success);
            Assert.Empty(adapter.PopEvents()); // refused before the terminal is called
        }

        /// <summary>
        /// Builds a TCP device with no custom configurations; the tests below use it only to
        /// serialize, deserialize and check frames. Models here is a different type from the
        /// unqualified PaymentGatewayDeviceConfiguration used above.
        /// </summary>
        static ZalsatecDevice Device() => ZalsatecDeviceResolver.GetZalsatecDeviceByInterfaceEnum(
            new Models.PaymentGatewayDeviceConfiguration { InterfaceType = PaymentGatewayInterfaceType.Tcp }, new Models.PosCustomConfiguration[0], false, false, null, new EventAggregator());

        [Fact]
        public void Request_frame_has_fixed_fields_separators_and_lrc()
        {
            var device = Device();
            // SequentialNumber "7" is padded to "0007" in the frame, as the expected body below
            // shows.
            var frame = device.Serialize(new JaldavanZalsatecRequest("HR") { SequentialNumber = "7", TransactionType = "10", TransactionAmount1 = "1250", TransactionAmount2 = "200", TransactionNumber = "000123", RRN = "261210000123" });

            // Fixed-width fields come first and then FS-separated fields; the runs of FS are empty
            // fields, with amount 2 and the RRN each at a fixed place, and ETX (0x03) closes the
            // body.
            var body = "000000" + "0007" + "10" + "0" + "00" + "000123" + FS + "1250" + FS + FS + "+2" + FS + "978" + new string(FS, 4) + new string(FS, 3)
                + new string(FS, 7) + "200" + new string(FS, 8) + "261210000123" + new string(FS, 3) + (char)0x03;
            // The frame is STX (0x02), then the body, then one LRC character.
            Assert.Equal((char)0x02 + body, frame.Substring(0, frame.Length - 1));
            // The LRC is the XOR of every body character after STX, ETX included.
            Assert.Equal(body.Aggregate(0, (lrc, c) => lrc ^ c), frame[frame.Length - 1]);
            Assert.True(device.VerifyMessageLRC(frame));
            // Changing one amount digit from 1250 to 1251 makes the stored LRC stop matching.
            Assert.False(device.VerifyMessageLRC(frame.Replace("1250", "1251")));
        }

        [Fact]
        public void Result_hold_and_error_frames_are_parsed()
        {
            var device = Device();
            // Written with '|' for readability and turned into FS before parsing; the frame starts
            // with STX and the type digits "10".
            var result = device.Deserialize<ZalsatecResponse>(("\u0002100000000701010001230004261210153045|1500||+2|978|S|************0019|2512|||A1B2C3|TID1|MID1|VISA|||||||ODOBRENO||"
                + "|9F1205564953412095050000008000|0|ACQ|0||00|A|||||261210000123|1|300|").Replace('|', FS), null);

            Assert.Equal("0007", result.SequentialNumber);
            Assert.Equal("000123", result.TransactionNumber);
            Assert.Equal("9F1205564953412095050000008000", result.EMVData);
            Assert.Equal("261210000123", result.RRN);
            var transaction = result.ToPaymentGatewayTransaction(new Models.POS { Id = 1 }, 1, null);
            Assert.Equal(PaymentGatewayResultCode.Success, transaction.TransactionResult);
            // Amount and tip come from minor-unit fields: 1500 gives 15.00 and 300 gives a 3.00
            // tip.
            Assert.Equal(15.00m, transaction.Amount);
            Assert.Equal(3.00m, transaction.TipAmount);
            Assert.Equal("000123", transaction.TransactionNumberString);
            Assert.Equal("A1B2C3", transaction.AuthorizationCode);
            Assert.Equal("VISA", transaction.CardCompanyName);
            Assert.Equal(new DateTime(2026, 12, 10, 15, 30, 45), transaction.DateTime);
            Assert.Equal(PaymentGatewayCardDataSource.SmartCard, transaction.CardDataSource);
            Assert.True(transaction.RequiresSignature);

            // A hold frame starts with type 20 and a six-digit extension, followed by padded
            // display text.
            Assert.Equal("UNESITE PIN", device.Deserialize<ZalsatecHoldResponse20>("\u000220000055UNESITE PIN              ", null).DisplayMessage.Trim());

            // An error frame has the same layout with type 22; the six digits after the type
            // become IdentifierExtension.
            var error = device.Deserialize<ZalsatecErrorResponse22>("\u000222000013TRANSAKCIJA ODBIJENA     ", null);
            Assert.Equal("000013", error.IdentifierExtension);
            // The error frame's text becomes the failed transaction's disclaimer.
            var failed = error.ToPaymentGatewayTransaction(new Models.POS { Id = 1 }, 1);
            Assert.Equal(PaymentGatewayResultCode.AuthorizationFailed, failed.TransactionResult);
            Assert.Equal("TRANSAKCIJA ODBIJENA", failed.TransactionDisclaimer.Trim());
        }

        [Fact]
        public void Ikb_slip_of_a_sale_with_tip_and_of_its_storno()
        {
            var device = Tcp(PaymentGatewayType.ZalsatecIKB);
            var request = Pay(device, 10.00m);
            request.ExtraInfo.ForcedTipAmount = 1.50m;
            var sale = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecIKB, "HR", false).Authorize(request).PaymentGatewayTransaction;

            // SlipTests.Slip returns the slip as lines, so these Contains checks need an exact
            // whole-line match.
            var lines = SlipTests.Slip(PaymentGatewayType.ZalsatecIKB, sale, merchant: true);
            Assert.Contains("TERMINAL ID: TID00042", lines);
            Assert.Contains("BROJ POTVRDE: " + sale.TransactionNumberString, lines);
            Assert.Contains("AID: A0000000041010 APN: MASTERCARD", lines);
            Assert.Contains("Bill: 10.00 EUR", lines);
            Assert.Contains("Tip: 1.50 EUR", lines);
            // The total line is the bill plus the tip: 10.00 plus 1.50 gives 11.50.
            Assert.Contains("11.50 EUR", lines);
            Assert.Contains("AUTORIZIRANO PIN-OM", lines);
            Assert.Contains("*** PRIMJERAK ZA TRGOVCA ***", lines);

            // A new adapter reverses the sale, with Storno's default sequence of 2.
            var storno = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecIKB, "HR", false).CancelTransaction(Storno(device, sale)).PaymentGatewayTransaction;
            Assert.Contains("POTPIS TRGOVCA", SlipTests.Slip(PaymentGatewayType.ZalsatecIKB, storno));
            // Setting IKB.Storno.PrintSignatureLine to 0 drops the merchant signature line from
            // the storno slip.
            Assert.DoesNotContain("POTPIS TRGOVCA", SlipTests.Slip(PaymentGatewayType.ZalsatecIKB, storno, configs: new PosCustomConfiguration { Name = "IKB.Storno.PrintSignatureLine", DecimalValue = 0 }));
        }

        [Fact]
        public void Zaba_slip_of_a_sale()
        {
            var sale = new ComPaymentGatewayAdapter(PaymentGatewayType.ZalsatecZaba, "HR", false).Authorize(Pay(Tcp(PaymentGatewayType.ZalsatecZaba), 23.40m)).PaymentGatewayTransaction;

            var lines = SlipTests.Slip(PaymentGatewayType.ZalsatecZaba, sale);
            Assert.Contains("MID MID0000042", lines);
            Assert.Contains("TVR 0000008000 TSI E800", lines);
            // The expected line is built from the sale's own DateTime, so it uses the same
            // formatting as the slip.
            Assert.Contains($"Date/Time: {sale.DateTime}", lines);
            Assert.Contains("RESP 00", lines);
            Assert.Contains("23.40 EUR", lines);
            // The cryptogram line is checked by its prefix only, because its value comes from the
            // terminal.
            Assert.Contains(lines, l => l.StartsWith("ARQC (80) "));
        }
    }
}
