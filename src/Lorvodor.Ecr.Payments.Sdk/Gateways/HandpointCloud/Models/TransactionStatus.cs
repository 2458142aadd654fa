/*
 * Holds one transaction's status as a flat set of public get/set properties with no logic, so each
 * string starts as null and each number as zero until something assigns it.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class TransactionStatus
    {
        /// <summary>
        /// Property names keep their exact mixed casing, such as efttransactionID beside
        /// originalEFTTransactionID, so renaming one changes what any name-based mapping matches.
        /// </summary>
        public string aid { get; set; }
        public string arc { get; set; }
        public string iad { get; set; }
        public string tsi { get; set; }
        public string tvr { get; set; }
        public string cardEntryType { get; set; }
        public string cardLanguagePreference { get; set; }
        public string currency { get; set; }
        public string type { get; set; }
        /// <summary>
        /// These five amounts are int, so they hold whole numbers only, and an unassigned amount
        /// reads 0, just like a real zero.
        /// </summary>
        public int tipAmount { get; set; }
        public int totalAmount { get; set; }
        public int requestedAmount { get; set; }
        public int dueAmount { get; set; }
        public int tipPercentage { get; set; }
        /// <summary>
        /// The timestamp stays a string, so nothing here parses or checks it as a date.
        /// </summary>
        public string efttimestamp { get; set; }
        public string originalEFTTransactionID { get; set; }
        public string paymentScenario { get; set; }
        public string verificationMethod { get; set; }
        public string authorisationCode { get; set; }
        public string cardSchemeName { get; set; }
        public string cardToken { get; set; }
        public string maskedCardNumber { get; set; }
        public string cardTypeId { get; set; }
        public string customerReference { get; set; }
        public string efttransactionID { get; set; }
        public string transactionID { get; set; }
        public string errorMessage { get; set; }
        public string expiryDateMMYY { get; set; }
        public string issuerResponseCode { get; set; }
        public string rrn { get; set; }
        public string tenderType { get; set; }
        public string unMaskedPan { get; set; }
        public string merchantAddress { get; set; }
        public string merchantName { get; set; }
        public string mid { get; set; }
        public string cardHolderName { get; set; }
        public string chipTransactionReport { get; set; }
        /// <summary>
        /// Each receipt is a single string, kept exactly as assigned.
        /// </summary>
        public string customerReceipt { get; set; }
        public string merchantReceipt { get; set; }
        public string signatureUrl { get; set; }
        public string statusMessage { get; set; }
        public string tid { get; set; }
        public string transactionReference { get; set; }
        public string transactionOrigin { get; set; }
        /// <summary>
        /// finStatus is free text with no enum or check, so callers compare the raw string.
        /// </summary>
        public string finStatus { get; set; }

    }
}
