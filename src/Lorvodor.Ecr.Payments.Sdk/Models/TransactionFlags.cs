namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    /// <summary>
    /// Transaction flag of a card terminal's result message (Zalsatec, Jaldavan Zalsatec and B-Payment protocols).
    /// </summary>
    public class TransactionFlags
    {
        /// <summary>
        /// Two-character string codes; compare as strings, leading zero included.
        /// </summary>
        public const string ApprovedOnline = "01";
        public const string ApprovedOffline = "02";
        public const string Declined = "03";
        public const string Canceled = "04";
    }
}
