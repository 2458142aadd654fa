using Lorvodor.Ecr.Payments.Sdk.Attributes;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Messaging
{
    /// <summary>
    /// ZABA request object
    /// </summary>
    public class ZabaVerifoneRequest
    {
        /// <summary>
        /// Every new request carries this protocol version unless a caller overwrites it.
        /// </summary>
        public ZabaVerifoneRequest()
        {
            ECRSpecificationVersion = "3.23";
        }

        /// <summary>
        /// Transaction type:
        /// 1 - Payment transaction
        /// 2 - Closing
        /// 3 - Available Amount
        /// 5 - Refund transaction
        /// 6 - Reversal transaction
        /// </summary>
        [EcrField(Ordinal = 1)]
        public string TransactionType { get; set; }

        /// <summary>
        /// Transaction amount in cents
        /// </summary>
        [EcrField(Ordinal = 2)]
        public string TransactionAmount { get; set; }

        /// <summary>
        /// Request extra
        /// </summary>
        [EcrField(Ordinal = 3)]
        public Dictionary<string, string> RequestConditionalField1 { get; set; }

        /// <summary>
        /// Point of sale code
        /// </summary>
        [EcrField(Ordinal = 4)]
        public string ECRID { get; set; }


        /// <summary>
        /// Card details
        /// </summary>
        [EcrField(Ordinal = 5)]
        public Dictionary<string, string> Trak2CardDetails { get; set; }

        /// <summary>
        /// Sits between the card details (5) and the terminal commands (7) in the ordinal sequence.
        /// </summary>
        [EcrField(Ordinal = 6)]
        public string ECRTransactionId { get; set; }

        /// <summary>
        /// Additional terminal commands
        /// </summary>
        [EcrField(Ordinal = 7)]
        public string TerminalCommands { get; set; }

        /// <summary>
        /// Used protocol version
        /// </summary>
        [EcrField(Ordinal = 8)]
        public string ECRSpecificationVersion { get; set; }
    }
}
