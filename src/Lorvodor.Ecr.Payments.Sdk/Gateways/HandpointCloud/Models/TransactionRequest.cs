/*
 * The request passed to HandpointRestServiceClient.StartTransaction. Authorize sends operation
 * "sale" with a new GUID as transactionReference and an optional tipConfiguration.
 * CancelTransaction sends "saleReversal" with originalTransactionId and no reference. The amount
 * is a string of minor units, so 12.34 becomes "1234", and fields that neither method sets stay
 * null or false.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class TransactionRequest
    {
        public string operation { get; set; }
        public string amount { get; set; }
        public string currency { get; set; }
        public string terminal_type { get; set; }
        public string serial_number { get; set; }
        public string customerReference { get; set; }
        public string transactionReference { get; set; }
        public Tipconfiguration tipConfiguration { get; set; }
        public Bypassoptions bypassOptions { get; set; }
        public Merchantauth[] merchantAuth { get; set; }
        public bool duplicate_check { get; set; }
        public Metadata metadata { get; set; }
        public Moneyremittanceoptions moneyRemittanceOptions { get; set; }
        public string originalTransactionId { get; set; }
        public string callbackUrl { get; set; }
        public string token { get; set; }
    }
}
