/*
 * Carries receipt data exchanged as JSON with the M2Pay SoftPOS gateway. Each JsonProperty
 * attribute fixes the JSON key used when Newtonsoft writes this type, so the C# property names can
 * change without changing the JSON. Every value, including amount, date and time, is held as text,
 * so any numeric or date handling has to parse it. Fields missing from the JSON stay null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.M2PaySoftPos
{
	public class M2PaySoftPosSlipResponse
    {
        /// <summary>
        /// Changing a key string here changes the JSON this type produces and the JSON it reads.
        /// </summary>
        [JsonProperty("receiptMode")]
        public string ReceiptMode { get; set; }

        /// <summary>
        /// Stays null, not an empty array, when the key is absent.
        /// </summary>
        [JsonProperty("merchantHeaders")]
        public string[] MerchantHeaders { get; set; }

        [JsonProperty("amount")]
        public string Amount { get; set; }

        /// <summary>
        /// This key is all lowercase, unlike the camel case used by the other keys.
        /// </summary>
        [JsonProperty("minorunits")]
        public string Minorunits { get; set; }

        [JsonProperty("currency")]
        public string Currency { get; set; }

        [JsonProperty("currencyNumeric")]
        public string CurrencyNumeric { get; set; }

        [JsonProperty("date")]
        public string Date { get; set; }

        [JsonProperty("time")]
        public string Time { get; set; }

        [JsonProperty("tid")]
        public string Tid { get; set; }

        [JsonProperty("receiptNumber")]
        public string ReceiptNumber { get; set; }

        [JsonProperty("traceNumber")]
        public string TraceNumber { get; set; }

        [JsonProperty("originalTraceNumber")]
        public string OriginalTraceNumber { get; set; }

        [JsonProperty("transactionType")]
        public string TransactionType { get; set; }

        [JsonProperty("mid")]
        public string Mid { get; set; }

        [JsonProperty("cardBrand")]
        public string CardBrand { get; set; }

        [JsonProperty("paymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("maskedPan")]
        public string MaskedPan { get; set; }

        [JsonProperty("cardSequenceNumber")]
        public string CardSequenceNumber { get; set; }

        [JsonProperty("authorizationCode")]
        public string AuthorizationCode { get; set; }

        [JsonProperty("emvDol")]
        public string EmvDol { get; set; }

        [JsonProperty("emvAid")]
        public string EmvAid { get; set; }

        [JsonProperty("cardDataEntryMode")]
        public string CardDataEntryMode { get; set; }

        [JsonProperty("answerCode")]
        public string AnswerCode { get; set; }

        [JsonProperty("externalResponseCode")]
        public string ExternalResponseCode { get; set; }

        [JsonProperty("internalTid")]
        public string InternalTid { get; set; }

        [JsonProperty("transactionId")]
        public string TransactionId { get; set; }
	}
}
