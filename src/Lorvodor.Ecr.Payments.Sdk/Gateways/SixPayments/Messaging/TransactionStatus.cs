/*
 * Names terminal transaction states as string constants whose values equal their names. Messages
 * maps each state to a description that can be shown while a transaction is running.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments.Messaging
{
    internal static class TransactionStatus
    {
        public const string EnterTip = "EnterTip";

        public const string Idle = "Idle";

        public const string PinEntry = "PinEntry";

        public const string Processing = "Processing";

        public const string ReadingCard = "ReadingCard";

        public const string Unknown = "Unknown";

        public const string WaitForCard = "WaitForCard";

        public const string WaitForProceed = "WaitForProceed";
        /// <summary>
        /// Holds one entry per constant, eight in all. Adding a constant without an entry makes a
        /// lookup with the indexer throw KeyNotFoundException, and adding a duplicate key makes the
        /// static initializer throw.
        /// </summary>
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { TransactionStatus.EnterTip, "Tip Entry in progress" },
            { TransactionStatus.Idle, "No transaction running" },
            { TransactionStatus.PinEntry, "PIN entry in progress" },
            { TransactionStatus.Processing, "Payment processing in progress" },
            { TransactionStatus.ReadingCard, "Reading card data and matching applications" },
            { TransactionStatus.Unknown, "Invalid/unknown constant value" },
            { TransactionStatus.WaitForCard, "Transaction started, no card inserted. Please insert card..." },
            { TransactionStatus.WaitForProceed, "Terminal waits for another ECR command" }
        };

    }
}
