// Stand-in for tk_eft.Driver (SIX v1 EFT driver, not served by any registry): only the members the SDK's
// SixPaymentsPaymentGateway calls. It does the terminal's part itself, plainly, from its inputs (no protocol of the
// maker's): connect, open the device, run a debit (with the DCC query/accept/reject steps) or a reversal, commit it to
// the device's journal, close the day and print the balance. Rules: a debit whose cents are 99 is declined (603), 98 is
// cancelled by the cardholder (604), 97 times out (101); DCC is offered for 100.00 or more (USD at 1.0850); a reversal
// needs a reference this terminal issued (607 otherwise). Close ends the shift; Balance prints the period's totals and
// starts the next period. The journal lives as long as the process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace tk_eft
{
    public class Driver : IDisposable
    {
        const string DccCurrencyCode = "USD";
        const string DccRate = "10850";
        const int DccRateExponent = 4;

        static readonly object Sync = new object();
        static readonly Dictionary<string, List<KeyValuePair<string, int>>> Journals = new Dictionary<string, List<KeyValuePair<string, int>>>();
        static readonly Dictionary<string, int> Periods = new Dictionary<string, int>();
        static int _sequence = (int)DateTime.Now.TimeOfDay.TotalSeconds;

        bool _connected, _open;
        KeyValuePair<string, int>? _pending;

        public int PrinterWidth { get; set; } = 40;
        public int PrintCharSet { get; set; }
        public string Currency { get; set; }
        public string Language { get; set; }
        public int ReceiptOptions { get; set; }
        public string DeviceId { get; set; }
        public int DccMode { get; set; }
        public string RefNumber { get; set; }

        public int ExceptionCode { get; private set; }
        public string ExceptionMessage { get; private set; }
        public string NativeMessage { get; private set; }
        public string TerminalId { get; private set; }
        public string AID { get; private set; }
        public string AuthCode { get; private set; }
        public int BrandId { get; private set; }
        public string ApplicationName { get; private set; }
        public string TrxRefNum { get; private set; }
        public string TrxSeqNum { get; private set; }
        public string EncryptedPan { get; private set; }
        public int ECRSequence { get; private set; }
        public string PrintableCardNumber { get; private set; }
        public string CardExpiration { get; private set; }
        public string DccCurrency { get; private set; }
        public string DccExrate { get; private set; }
        public int DccExrateExp { get; private set; }
        public int DccAmount { get; private set; }
        public string DccDisclaimerText { get; private set; }
        public string FeeDisclaimerText { get; private set; }
        public string ActivationSequence { get; private set; }
        public string BookingPeriod { get; private set; }
        public int ReceiptSignatureFlag { get; private set; }
        public int ReceiptCopyCount { get; private set; } = 1;
        public string ReceiptText { get; private set; }
        public string Time { get; private set; }

        public int Connect()
        {
            _connected = true;
            return Ok();
        }

        public int Open()
        {
            if (!_connected)
                return Fail(DriverConstants.EFT_ERR_NOT_CONNECTED, "Driver not connected");
            if (!int.TryParse(DeviceId, out var device) || device < 0)
                return Fail(DriverConstants.EFT_ERR_NOT_OPEN, $"Unknown device '{DeviceId}'");
            _open = true;
            TerminalId = "21" + device.ToString("000000");
            lock (Sync)
            {
                if (!Periods.ContainsKey(TerminalId)) Periods[TerminalId] = 1;
                BookingPeriod = Periods[TerminalId].ToString();
            }
            ActivationSequence = BookingPeriod;
            return Ok();
        }

        public int Transaction(string type, int amount, int amountOther)
        {
            if (!_open)
                return Fail(DriverConstants.EFT_ERR_NOT_OPEN, "Device not open");
            Time = DateTime.Now.ToString("yyyyMMdd HH:mm:ss", CultureInfo.InvariantCulture);
            if (type == "reversal")
            {
                if (string.IsNullOrEmpty(RefNumber) || !RefNumber.StartsWith(TerminalId) || !RefNumber.Substring(TerminalId.Length).All(char.IsDigit))
                    return Fail(DriverConstants.EFT_ERR_UNKNOWN_REFERENCE, $"Unknown transaction reference '{RefNumber}'");
                Book("REVERSAL", -amount);
                return Ok();
            }
            if (type != "debit")
                return Fail(DriverConstants.EFT_ERR_DECLINED, $"Unsupported transaction type '{type}'");
            if (amount <= 0 || amount % 100 == 99)
                return Fail(DriverConstants.EFT_ERR_DECLINED, "Transaction declined");
            if (amount % 100 == 98)
                return Fail(DriverConstants.EFT_ERR_CANCELLED, "Transaction cancelled by cardholder");
            if (amount % 100 == 97)
                return Fail(DriverConstants.EFT_ERR_TIMEOUT, "Timeout waiting for card");
            if (DccMode == DriverConstants.EFT_DCC_QUERY)
            {
                DccMode = amount >= 10000 ? DriverConstants.EFT_DCC_AVAILABLE : DriverConstants.EFT_DCC_NONE;
                return Ok();
            }
            if (DccMode == DriverConstants.EFT_DCC_ACCEPTED)
            {
                DccCurrency = DccCurrencyCode;
                DccExrate = DccRate;
                DccExrateExp = DccRateExponent;
                DccAmount = (int)Math.Round(amount * decimal.Parse(DccRate) / 10000m);
                DccDisclaimerText = $"Cardholder chose {DccCurrencyCode}; rate {DccRate.Insert(1, ".")} {DccCurrencyCode}/{Currency}";
            }
            Book("DEBIT", amount);
            return Ok();
        }

        public int Commit(bool commit)
        {
            if (_pending == null)
                return Fail(DriverConstants.EFT_ERR_NO_TRANSACTION, "No transaction to commit");
            if (commit)
                lock (Sync)
                    Journal().Add(_pending.Value);
            _pending = null;
            return Ok();
        }

        public int DeviceControl(int command, int parameter)
        {
            if (!_open)
                return Fail(DriverConstants.EFT_ERR_NOT_OPEN, "Device not open");
            ReceiptText = Lines($"Terminal {TerminalId}", $"Device control {command}/{parameter}", "INITIALISATION OK");
            return Ok();
        }

        public int Close()
        {
            if (!_open)
                return Fail(DriverConstants.EFT_ERR_NOT_OPEN, "Device not open");
            ReceiptText = Lines($"Terminal {TerminalId}", $"SHIFT CLOSED period {BookingPeriod}");
            return Ok();
        }

        public int Balance()
        {
            if (!_open)
                return Fail(DriverConstants.EFT_ERR_NOT_OPEN, "Device not open");
            lock (Sync)
            {
                ReceiptText = Totals("BALANCE");
                Journal().Clear();
                Periods[TerminalId]++;
            }
            return Ok();
        }

        public void Disconnect()
        {
            _open = _connected = false;
        }

        public void Dispose()
        {
            Disconnect();
        }

        void Book(string type, int amount)
        {
            var sequence = System.Threading.Interlocked.Increment(ref _sequence);
            TrxSeqNum = sequence.ToString("000000");
            TrxRefNum = TerminalId + TrxSeqNum;
            if (type == "DEBIT")
                RefNumber = TrxRefNum;
            ECRSequence = sequence;
            AuthCode = ((uint)(TrxRefNum + amount).GetHashCode() % 1000000).ToString("000000");
            AID = "A0000000041010";
            BrandId = 2;
            ApplicationName = "MASTERCARD";
            PrintableCardNumber = "541333******0019";
            EncryptedPan = Convert.ToBase64String(Encoding.ASCII.GetBytes("5413330000000019")).Substring(0, 16);
            CardExpiration = "12/30";
            _pending = new KeyValuePair<string, int>(type, amount);
            var money = (Math.Abs(amount) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
            ReceiptText = Lines($"Terminal {TerminalId}", $"{type} {Currency} {(amount < 0 ? "-" : "")}{money}",
                DccAmount != 0 ? $"DCC {DccCurrency} {(DccAmount / 100m).ToString("0.00", CultureInfo.InvariantCulture)}" : null,
                $"{ApplicationName} {PrintableCardNumber}", $"AID {AID}", $"Auth {AuthCode}  Ref {TrxRefNum}", $"Period {BookingPeriod}", Time);
        }

        string Totals(string title)
        {
            var journal = Journal();
            var debits = journal.Where(t => t.Key == "DEBIT").ToList();
            var reversals = journal.Where(t => t.Key == "REVERSAL").ToList();
            return Lines($"Terminal {TerminalId}", $"{title} period {BookingPeriod}",
                $"Debits {debits.Count} {Currency} {(debits.Sum(t => t.Value) / 100m).ToString("0.00", CultureInfo.InvariantCulture)}",
                $"Reversals {reversals.Count} {Currency} {(reversals.Sum(t => t.Value) / 100m).ToString("0.00", CultureInfo.InvariantCulture)}",
                $"Total {Currency} {(journal.Sum(t => t.Value) / 100m).ToString("0.00", CultureInfo.InvariantCulture)}");
        }

        List<KeyValuePair<string, int>> Journal()
        {
            if (!Journals.TryGetValue(TerminalId, out var journal))
                Journals[TerminalId] = journal = new List<KeyValuePair<string, int>>();
            return journal;
        }

        string Lines(params string[] lines)
        {
            return string.Join("\r\n", lines.Where(l => l != null).Select(l => l.Length > PrinterWidth ? l.Substring(0, PrinterWidth) : l));
        }

        int Ok()
        {
            ExceptionCode = 0;
            ExceptionMessage = NativeMessage = null;
            return 0;
        }

        int Fail(int code, string message)
        {
            ExceptionCode = code;
            ExceptionMessage = message;
            NativeMessage = $"EFT {code}: {message}";
            return code;
        }
    }
}
