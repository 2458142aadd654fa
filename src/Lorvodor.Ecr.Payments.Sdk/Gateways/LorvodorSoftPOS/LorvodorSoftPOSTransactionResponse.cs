/*
 * Models a transaction response in which card-level detail arrives as a JSON string that is parsed
 * into further models on each read. TransRespData parses into LorvodorSoftPOSTransRespData, whose
 * CustomData string parses again into LorvodorSoftPOSCustomData, so reaching the acquirer fields
 * takes two parse steps in that order. Both parse steps yield null rather than throwing when the
 * text is empty or malformed.
 */
using System.Linq;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorSoftPOS
{
    public class LorvodorSoftPOSTransactionResponse
    {
        public string Code { get; set; }
        public string EmvRequestSignature { get; set; }
        /// <summary>
        /// A null array and an empty array are treated alike by IsEMVTransaction.
        /// </summary>
        public LorvodorSoftPOSEmvTag[] EmvTags { get; set; }
        public string CardholderVerificationMethod { get; set; }
        /// <summary>
        /// True only when EmvTags is non-null and holds at least one element; the tag names and
        /// values are not checked.
        /// </summary>
        public bool IsEMVTransaction { 
            get
            {
                if (EmvTags != null && EmvTags.Any())
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Raw JSON text; it is kept as a string and parsed only through TransRespDataObject.
        /// </summary>
        public string TransRespData { get; set; }
        /// <summary>
        /// Deserializes TransRespData again on every read, with no caching, so changes made to the
        /// returned object are never written back to TransRespData. Null, empty or unparsable text
        /// all give null, so callers cannot tell a missing payload from a malformed one.
        /// </summary>
        public LorvodorSoftPOSTransRespData TransRespDataObject
        {
            get
            {
                if (string.IsNullOrEmpty(TransRespData))
                {
                    return null;
                }
                try
                {
                    // Any exception from the parse is caught below and turned into null.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<LorvodorSoftPOSTransRespData>(TransRespData);
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    public class LorvodorSoftPOSEmvTag
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LorvodorSoftPOSTransRespData
    {
        /// <summary>
        /// A JSON document nested as a string inside the TransRespData JSON, so it needs its own
        /// parse through CustomDataObject.
        /// </summary>
        public string CustomData { get; set; }
        public LorvodorSoftPOSPublicData PublicData { get; set; }
        /// <summary>
        /// Same pattern as TransRespDataObject: a fresh parse on each read, and null for empty or
        /// invalid text.
        /// </summary>
        public LorvodorSoftPOSCustomData CustomDataObject
        {
            get
            {
                if (string.IsNullOrEmpty(CustomData))
                {
                    return null;
                }

                try
                {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<LorvodorSoftPOSCustomData>(CustomData);
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// All fields stay strings, so amounts, dates and times are not converted to numbers or dates
    /// here.
    /// </summary>
    public class LorvodorSoftPOSPublicData
    {
        public string ResponseCode { get; set; }
        public string Sn { get; set; }
        public string MerchantNo { get; set; }
        public string TerminalNo { get; set; }
        public string Cmd { get; set; }
        public string Amount { get; set; }
        public string CurrencyCode { get; set; }
        public string TraceNo { get; set; }
        public string BatchNo { get; set; }
        public string ReferNo { get; set; }
        public string Pan { get; set; }
        public string Date { get; set; }
        public string Time { get; set; }
        public string TransType { get; set; }
    }

    /// <summary>
    /// Each value, including amounts, counts and rates, is kept as a string exactly as parsed, with
    /// no numeric conversion.
    /// </summary>
    public class LorvodorSoftPOSCustomData
    {
        public string AcqReferenceNumber { get; set; }
        public string Acquirer { get; set; }
        public string AcquirerName { get; set; }
        public string AcquirerResponseCode { get; set; }
        public string AcquirerResponseMessage { get; set; }
        public string Amount { get; set; }
        public string ApprovalCode { get; set; }
        public string AuthorizeAmount { get; set; }
        public string AuthorizeCount { get; set; }
        public string BatchId { get; set; }
        public string BillingAmount { get; set; }
        public string BillingCurrency { get; set; }
        public string Currency { get; set; }
        public string CurrencyExchangeMargin { get; set; }
        public string CurrencyExchangeRate { get; set; }
        public string DccPerformed { get; set; }
        public string Issuer { get; set; }
        public string Mid { get; set; }
        public string PreAuthCompletionAmount { get; set; }
        public string PreAuthCompletionCount { get; set; }
        public string PreAuthVoidAmount { get; set; }
        public string PreAuthVoidCount { get; set; }
        public string PurchaseAmount { get; set; }
        public string PurchaseCount { get; set; }
        public string ReferenceNumber { get; set; }
        public string RefundAmount { get; set; }
        public string RefundCount { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string ServerTime { get; set; }
        public string Status { get; set; }
        public string Systan { get; set; }
        public string Tid { get; set; }
        public string TransactionId { get; set; }
        public string TransactionType { get; set; }
    }
}
