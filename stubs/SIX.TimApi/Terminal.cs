// Stand-in for SIX.TimApi.Terminal (SIX TIM API, not served by any registry): only the members the SDK's
// SixPaymentsPaymentV2Gateway calls. It does the terminal's part itself, plainly, from its inputs (no protocol of the
// maker's; the connection settings are kept, nothing is dialled). It keeps the session state the gateway drives:
// activation (a transaction on a terminal not yet activated activates it first), the transaction, the commit (done at
// once when AutoCommit is set) and the balance, which closes the period. It raises the status changes a card goes
// through (WaitForCard, ReadingCard, PinEntry, Processing, Idle; reader empty, card inserted, ejected) and completes
// each call on a worker thread. Rules: a purchase whose cents are 99 is declined (DeclinedGeneric), 98 is refused by
// the cardholder (RefusedByUserContinueTransaction), 97 times out (Timeout); with Dcc set, 100.00 or more is paid in
// USD at 1.0850; a tip is taken when TipAllowed; a reversal needs a SixTrxRefNum this terminal issued. Journal, periods
// and counters live as long as the process, per terminal id.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SIX.TimApi.Constants;

namespace SIX.TimApi
{
    public class Terminal : IDisposable
    {
        class DeviceState
        {
            public bool Activated;
            public int ActSeqCounter;
            public int Period = 1;
            public int Sequence = (int)DateTime.Now.TimeOfDay.TotalSeconds;
            public string Currency = "";
            public readonly Dictionary<string, decimal> Journal = new Dictionary<string, decimal>();
        }

        static readonly Dictionary<string, DeviceState> Devices = new Dictionary<string, DeviceState>();

        readonly TerminalSettings _settings;
        readonly DeviceState _device;

        public Terminal(TerminalSettings settings)
        {
            _settings = settings;
            lock (Devices)
            {
                if (!Devices.TryGetValue(settings.TerminalId ?? "", out _device))
                    Devices[settings.TerminalId ?? ""] = _device = new DeviceState();
            }
            TerminalStatus = new TerminalStatus { TransactionStatus = TransactionStatus.Idle, CardReaderStatus = CardReaderStatus.CardReaderEmpty };
        }

        public event EventHandler<TransactionCompletedEventArgs> TransactionCompleted;
        public event EventHandler<TerminalStatus> TerminalStatusChanged;
        public event EventHandler<ActivateCompletedEventArgs> ActivateCompleted;
        public event EventHandler<DeactivateCompletedEventArgs> DeactivateCompleted;
        public event EventHandler<BalanceCompletedEventArgs> BalanceCompleted;
        public event EventHandler<TimException> ConnectCompleted;
        public event EventHandler<TimException> Disconnected;

        public string TerminalId => _settings.TerminalId;
        public int ActSeqCounter => _device.ActSeqCounter;
        public TerminalStatus TerminalStatus { get; private set; }
        public TransactionData TransactionData { get; set; }

        public void ActivateAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var response = Activate();
                ActivateCompleted?.Invoke(this, new ActivateCompletedEventArgs { ActivateResponse = response });
            });
        }

        public void TransactionAsync(TransactionType type, TransactionRequest request)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                TransactionResponse response = null;
                TimException error = null;
                try
                {
                    if (!_device.Activated)
                        Activate();
                    // Any type other than Reversal runs as a purchase in this stub, whereas the
                    // TIM API handles Credit and its other transaction types as transactions of
                    // their own.
                    response = type == TransactionType.Reversal ? Reversal(request) : Purchase(request);
                }
                catch (TimException e)
                {
                    error = e;
                }
                SetStatus(TransactionStatus.Idle, CardReaderStatus.CardEjected);
                TransactionCompleted?.Invoke(this, new TransactionCompletedEventArgs { TransactionResponse = response, TimError = error });
            });
        }

        public void BalanceAsync()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                SetStatus(TransactionStatus.Processing, TerminalStatus.CardReaderStatus);
                BalanceResponse response;
                lock (_device)
                {
                    var receipt = Receipt("BALANCE", $"Transactions: {_device.Journal.Count}",
                        $"Total: {Money(_device.Journal.Values.Sum())} {_device.Currency}", $"Obračunsko razdoblje {_device.Period}");
                    response = new BalanceResponse { Counters = new Counters { SeqCounter = _device.Period }, PrintData = new PrintData { MerchantReceipt = receipt, CardholderReceipt = receipt } };
                    _device.Journal.Clear();
                    _device.Period++;
                    _device.Activated = false;
                }
                SetStatus(TransactionStatus.Idle, TerminalStatus.CardReaderStatus);
                BalanceCompleted?.Invoke(this, new BalanceCompletedEventArgs { BalanceResponse = response });
            });
        }

        /// <summary>
        /// The body is empty in this stub, whereas the TIM API's Terminal releases its connection
        /// and resources on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        ActivateResponse Activate()
        {
            lock (_device)
            {
                _device.Activated = true;
                return new ActivateResponse { ActSeqCounter = ++_device.ActSeqCounter };
            }
        }

        TransactionResponse Purchase(TransactionRequest request)
        {
            _device.Currency = request.Amount.Currency;
            SetStatus(TransactionStatus.WaitForCard, CardReaderStatus.CardReaderEmpty);
            SetStatus(TransactionStatus.ReadingCard, CardReaderStatus.CardInserted);
            var cents = (long)Math.Round(request.Amount.DecValue * 100) % 100;
            if (cents == 98)
                throw new TimException(ResultCode.RefusedByUserContinueTransaction, "Stop - Cardholder");
            if (cents == 97)
                throw new TimException(ResultCode.Timeout, "Timeout - Cardholder");
            SetStatus(TransactionStatus.PinEntry, CardReaderStatus.CardInserted);
            SetStatus(TransactionStatus.Processing, CardReaderStatus.CardInserted);
            if (request.Amount.DecValue <= 0 || cents == 99)
                throw new TimException(ResultCode.DeclinedGeneric, "Authorization declined - Generic");
            var response = Response(TransactionType.Purchase, request.Amount);
            if (_settings.TipAllowed && request.AmountTip != null)
                response.AmountTip = request.AmountTip;
            if (_settings.Dcc && request.Amount.DecValue >= 100)
            {
                response.AmountDcc = new AmountDcc(Math.Round(request.Amount.DecValue * 1.0850m, 2), "USD", 10850, 4);
                response.DccDisclaimer = $"Cardholder chose USD; rate 1.0850 USD/{request.Amount.Currency}";
            }
            var total = request.Amount.DecValue + (response.AmountTip?.DecValue ?? 0);
            return Commit(response, total, "PURCHASE", $"Amount: {request.Amount}", response.AmountTip != null ? $"Tip: {response.AmountTip}" : null,
                response.AmountDcc != null ? $"DCC: {response.AmountDcc.DecValue.ToString("0.00", CultureInfo.InvariantCulture)} USD" : null);
        }

        TransactionResponse Reversal(TransactionRequest request)
        {
            SetStatus(TransactionStatus.Processing, TerminalStatus.CardReaderStatus);
            var reference = request.TransactionData?.SixTrxRefNum;
            var prefix = "T" + TerminalId + "-";
            if (reference == null || !reference.StartsWith(prefix) || !reference.Substring(prefix.Length).All(char.IsDigit) || reference.Length == prefix.Length)
                throw new TimException(ResultCode.DeclinedGeneric, $"Original transaction {reference} not found");
            decimal original;
            lock (_device)
                _device.Journal.TryGetValue(reference, out original);
            return Commit(Response(TransactionType.Reversal, null), -original, "REVERSAL", $"Original: {reference}");
        }

        TransactionResponse Response(TransactionType type, Amount amount)
        {
            int sequence;
            lock (_device)
                sequence = ++_device.Sequence;
            var reference = "T" + TerminalId + "-" + sequence.ToString("000000");
            // Card data is fixed in this stub: every transaction reports the same MasterCard,
            // where a real terminal reports the card that was presented.
            return new TransactionResponse
            {
                TransactionType = type,
                Amount = amount,
                CardData = new CardData { Aid = "A0000000041010", BrandName = "MasterCard", TokenPan = "T5413" + TerminalId + "0019", CardNumberPrintable = "541333******0019", CardExpiryDate = new DateTime(2030, 12, 1), PosEntryMode = PosEntryMode.ContactlessMagneticStripe },
                TransactionInformation = new TransactionInformation
                {
                    AuthCode = ((uint)(reference + amount).GetHashCode() % 1000000).ToString("000000"),
                    TransRef = sequence.ToString("0000"),
                    SixTrxRefNum = reference,
                    TransSeq = sequence.ToString(),
                    TimeStamp = DateTime.Now,
                    AcqId = 1
                }
            };
        }

        TransactionResponse Commit(TransactionResponse response, decimal total, string title, params string[] lines)
        {
            var info = response.TransactionInformation;
            lock (_device)
            {
                // With AutoCommit off, this stub neither journals the transaction nor offers a
                // commit call, whereas the TIM API keeps such a transaction pending until the
                // caller commits or rolls it back.
                if (_settings.AutoCommit)
                    _device.Journal[info.SixTrxRefNum] = total;
                var body = lines.Concat(new[] { $"{response.CardData.BrandName} {response.CardData.CardNumberPrintable}", $"Auth: {info.AuthCode}  Ref: {info.SixTrxRefNum}" });
                response.PrintData = new PrintData
                {
                    CardholderReceipt = Receipt(title, body.ToArray()),
                    MerchantReceipt = Receipt(title, body.Concat(new[] { $"Obračunsko razdoblje {_device.Period}" }).ToArray())
                };
            }
            return response;
        }

        string Receipt(string title, params string[] lines) =>
            string.Join("\r\n", new[] { title, "Trm-Id: " + TerminalId }.Concat(lines.Where(l => l != null)).Concat(new[] { DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") }));

        static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        void SetStatus(TransactionStatus transactionStatus, CardReaderStatus cardReaderStatus)
        {
            TerminalStatus = new TerminalStatus { TransactionStatus = transactionStatus, CardReaderStatus = cardReaderStatus };
            TerminalStatusChanged?.Invoke(this, TerminalStatus);
        }

        public class TransactionCompletedEventArgs : EventArgs
        {
            public TransactionResponse TransactionResponse { get; set; }
            public TimException TimError { get; set; }
        }

        public class ActivateCompletedEventArgs : EventArgs
        {
            public ActivateResponse ActivateResponse { get; set; }
            public TimException TimError { get; set; }
        }

        public class DeactivateCompletedEventArgs : EventArgs
        {
            public DeactivateResponse DeactivateResponse { get; set; }
            public TimException TimError { get; set; }
        }

        public class BalanceCompletedEventArgs : EventArgs
        {
            public BalanceResponse BalanceResponse { get; set; }
            public TimException TimError { get; set; }
        }
    }
}
