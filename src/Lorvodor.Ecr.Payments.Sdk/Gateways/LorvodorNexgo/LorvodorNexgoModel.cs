/*
 * Models the JSON response of the payment terminal, which the slip builder reads back. The
 * top-level response carries a code, EMV tags and a TransRespData string that itself holds JSON.
 * TransRespDataObject parses that string into public and custom sections, and CustomDataObject in
 * turn parses the custom section's own JSON string. Both parsing properties run on every read
 * without caching, and they return null for an empty string or any deserialization failure. Every
 * field is kept as a string, so amounts and counts are not parsed here.
 */
using System;
using System.Linq;
using Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorNexgo;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorNexgo
{
    public class LorvodorNexgoTransactionResponse
    {
        public string Code { get; set; }
        public string EmvRequestSignature { get; set; }
        public LorvodorNexgoEmvTag[] EmvTags { get; set; }
        /// <summary>
        /// True only when EmvTags is non-null and holds at least one tag; the slip builder uses it
        /// to decide whether to print the AID row.
        /// </summary>
        public Boolean IsEMVTransaction
        {
            get
            {
                if (EmvTags != null && EmvTags.Any())
                {
                    return true;
                }
                return false;
            }
        }
        public string TransRespData { get; set; }
        /// <summary>
        /// Deserializes TransRespData afresh on each get, so repeated reads parse the string again.
        /// A null or empty string, or JSON that fails to deserialize, yields null rather than an
        /// exception, so callers must null-check before reaching PublicData.
        /// </summary>
        public LorvodorNexgoTransRespData TransRespDataObject
        {
            get
            {
                if (string.IsNullOrEmpty(TransRespData))
                {
                    return null;
                }
                try
                {
                    return JsonConvert.DeserializeObject<LorvodorNexgoTransRespData>(TransRespData);
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    public class LorvodorNexgoEmvTag
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class LorvodorNexgoTransRespData
    {
        public string CustomData { get; set; }
        public LorvodorNexgoPublicData PublicData { get; set; }
        /// <summary>
        /// Same pattern one level down: CustomData is a nested JSON string, parsed on each read and
        /// turned into null on empty or malformed input.
        /// </summary>
        public LorvodorNexgoCustomData CustomDataObject
        {
            get
            {
                if (string.IsNullOrEmpty(CustomData))
                {
                    return null;
                }
                try
                {
                    return JsonConvert.DeserializeObject<LorvodorNexgoCustomData>(CustomData);
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Of these fields the slip builder reads only MerchantNo, for the MID row.
    /// </summary>
    public class LorvodorNexgoPublicData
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
    /// The slip builder reads only AcquirerResponseCode from here and prints it as the RC line at
    /// the foot of the slip.
    /// </summary>
    public class LorvodorNexgoCustomData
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
