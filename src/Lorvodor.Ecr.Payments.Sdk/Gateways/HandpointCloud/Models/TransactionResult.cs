namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class TransactionResult
    {
        /// <summary>
        /// Transaction result id
        /// </summary>
        public string transactionResultId { get; set; }
    }
}
