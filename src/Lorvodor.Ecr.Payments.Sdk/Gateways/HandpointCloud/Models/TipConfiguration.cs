/*
 * Tip screen settings sent as TransactionRequest.tipConfiguration. Authorize fills tipPercentages,
 * skipEnabled and enterAmountEnabled, and leaves baseAmount and footer null.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class Tipconfiguration
    {
        public string baseAmount { get; set; }
        public int[] tipPercentages { get; set; }
        public bool enterAmountEnabled { get; set; }
        public bool skipEnabled { get; set; }
        public string footer { get; set; }
    }
}
