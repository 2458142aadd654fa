/*
 * Holds the reply to starting a transaction; its transactionResultId is what
 * WaitTransactionResponse polls with.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class TransactionResult
    {
        public string statusMessage { get; set; }
        /// <summary>
        /// Transaction result id
        /// </summary>
        public string transactionResultId { get; set; }
        public string transactionReference { get; set; }
    }
}
