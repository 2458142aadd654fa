// Stand-in for the SIX.TimApi request/response and status classes (SIX TIM API, not served by any registry): only the
// members the SDK's SixPaymentsPaymentV2Gateway and SixPaymentsV2TransactionResponseDecorator use.
using System;
using System.Collections.Generic;
using System.Globalization;
using SIX.TimApi.Constants;

namespace SIX.TimApi
{
    /// <summary>
    /// Property bags that hold settings, amounts, card data and results, with only a few derived
    /// values. Amount keeps the decimal and its currency and derives Value in hundredths through
    /// Math.Round on the decimal, which rounds halves to even, so 12.345 gives 1234.5 and then
    /// 1234. wasDcc is true only when AmountDcc is set, and NeedsSignature returns
    /// SignatureRequired. The ToString overrides give short one-line texts, and TimException
    /// carries a ResultCode together with its message.
    /// </summary>
    public class TerminalSettings
    {
        public string TerminalId { get; set; }
        public ConnectionMode ConnectionMode { get; set; }
        public string ConnectionIPString { get; set; }
        public int ConnectionIPPort { get; set; }
        public bool FetchBrands { get; set; }
        public bool AutoCommit { get; set; }
        public bool Dcc { get; set; }
        public List<Guides> Guides { get; set; }
        public string LogDir { get; set; }
        public string IntegratorId { get; set; }
        public bool TipAllowed { get; set; }
    }

    public class Amount
    {
        public Amount(decimal value, string currency)
        {
            DecValue = value;
            Currency = currency;
        }

        public decimal DecValue { get; }
        public string Currency { get; }
        public long Value => (long)Math.Round(DecValue * 100);

        public override string ToString() => DecValue.ToString("0.00", CultureInfo.InvariantCulture) + " " + Currency;
    }

    public class AmountDcc : Amount
    {
        public AmountDcc(decimal value, string currency, long rate, int rateExponent) : base(value, currency)
        {
            Rate = rate;
            RateExponent = rateExponent;
        }

        public long Rate { get; }
        public int RateExponent { get; }

        public override string ToString() => base.ToString() + " rate=" + Rate + "e-" + RateExponent;
    }

    public class TransactionData
    {
        public string SixTrxRefNum { get; set; }
    }

    public class TransactionRequest
    {
        public Amount Amount { get; set; }
        public Amount AmountTip { get; set; }
        public TransactionData TransactionData { get; set; }

        public override string ToString() => $"TransactionRequest(amount={Amount} amountTip={AmountTip} sixTrxRefNum={TransactionData?.SixTrxRefNum})";
    }

    public class PrintData
    {
        public string MerchantReceipt { get; set; }
        public string CardholderReceipt { get; set; }
    }

    public class CardData
    {
        public string Aid { get; set; }
        public string BrandName { get; set; }
        public string TokenPan { get; set; }
        public string CardNumberPrintable { get; set; }
        public DateTime? CardExpiryDate { get; set; }
        public PosEntryMode PosEntryMode { get; set; }

        public override string ToString() => $"CardData({BrandName} {CardNumberPrintable} {PosEntryMode})";
    }

    public class TransactionInformation
    {
        public string AuthCode { get; set; }
        public string TransRef { get; set; }
        public string SixTrxRefNum { get; set; }
        public string TransSeq { get; set; }
        public DateTime? TimeStamp { get; set; }
        public int AcqId { get; set; }
        public bool SignatureRequired { get; set; }

        public bool NeedsSignature() => SignatureRequired;

        public override string ToString() => $"TransactionInformation(authCode={AuthCode} transRef={TransRef} sixTrxRefNum={SixTrxRefNum} transSeq={TransSeq})";
    }

    public class TransactionResponse
    {
        public TransactionType TransactionType { get; set; }
        public Amount Amount { get; set; }
        public Amount AmountOther { get; set; }
        public Amount AmountTip { get; set; }
        public Amount AmountDue { get; set; }
        public AmountDcc AmountDcc { get; set; }
        public Amount AmountSaldo { get; set; }
        public Amount AmountLoyaltyCashback { get; set; }
        public Amount AmountSurcharge { get; set; }
        public TransactionInformation TransactionInformation { get; set; }
        public string DccDisclaimer { get; set; }
        public CardData CardData { get; set; }
        public Dictionary<string, string> AdditionalInfo { get; set; }
        public string Basket { get; set; }
        public PrintData PrintData { get; set; }

        public bool wasDcc() => AmountDcc != null;
    }

    public class Counters
    {
        public int SeqCounter { get; set; }
    }

    public class BalanceResponse
    {
        public Counters Counters { get; set; }
        public PrintData PrintData { get; set; }

        public override string ToString() => $"BalanceResponse(seqCounter={Counters?.SeqCounter})";
    }

    public class ActivateResponse
    {
        public int ActSeqCounter { get; set; }

        public override string ToString() => $"ActivateResponse(actSeqCounter={ActSeqCounter})";
    }

    public class DeactivateResponse
    {
        public override string ToString() => "DeactivateResponse()";
    }

    public class TerminalStatus
    {
        public TransactionStatus TransactionStatus { get; set; }
        public CardReaderStatus CardReaderStatus { get; set; }
    }

    public class TimException : Exception
    {
        public TimException(ResultCode resultCode, string errorMessage) : base(errorMessage)
        {
            ResultCode = resultCode;
            ErrorMessage = errorMessage;
        }

        public ResultCode ResultCode { get; }
        public string ErrorMessage { get; }

        public override string ToString() => $"TimException({ResultCode}: {ErrorMessage})";
    }
}
