/*
 * Names a set of transaction result codes as string constants whose values equal their own names.
 * Messages maps each code to a short readable explanation, so a code string can be turned into
 * display text.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments.Messaging
{
    internal static class ResultCodeStatus
    {
        /// <summary>
        /// Every constant's value is the same text as its name. A code string obtained elsewhere,
        /// for example from an enum's ToString, can therefore be used directly as a key in
        /// Messages.
        /// </summary>
        public const string DeclinedGeneric = "DeclinedGeneric";

        public const string CardholderStop = "CardholderStop";

        public const string CardholderTimeout = "CardholderTimeout";

        public const string CardInsertionTimeout = "CardInsertionTimeout";

        public const string ApiTimeoutServer = "ApiTimeoutServer";

        public const string CardErrorNfc = "CardErrorNfc";

        public const string DeclinedReferralWrongAmount = "DeclinedReferralWrongAmount";

        public const string DeclinedSaldoTooLow = "DeclinedSaldoTooLow";

        public const string DeclinedWrongCardExpiryDate = "DeclinedWrongCardExpiryDate";   

        public const string DeclinedWrongPin = "DeclinedWrongPin";

        public const string EthernetDisconnected = "EthernetDisconnected";

        public const string TimConnectFailPaymentHost = "TimConnectFailPaymentHost";

        public const string TrxNoCommonApplications = "TrxNoCommonApplications";

        public const string BusyOtherController = "BusyOtherController";

        public const string ApiConnectFailTerminal = "ApiConnectFailTerminal";

        public const string TimCommunicationFailure = "TimCommunicationFailure";        

        /// <summary>
        /// The collection initializer calls Add for each pair, so listing the same code twice would
        /// throw inside the static initializer and make every use of the class fail with
        /// TypeInitializationException. The dictionary covers all sixteen constants declared above.
        /// Any other code string is absent: the indexer then throws KeyNotFoundException, and
        /// TryGetValue returns false. The field is public, static and mutable, so a change made by
        /// one caller is seen by all callers.
        /// </summary>
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { ResultCodeStatus.DeclinedGeneric, "Authorization declined - Generic" },
            { ResultCodeStatus.CardholderStop, "Stop - Cardholder" },
            { ResultCodeStatus.CardholderTimeout, "Timeout - Cardholder" },
            { ResultCodeStatus.CardInsertionTimeout, "Card insertion timeout" },
            { ResultCodeStatus.ApiTimeoutServer, "Timeout - Communication TIM Server" },
            { ResultCodeStatus.CardErrorNfc, "Card error - NFC" },
            { ResultCodeStatus.DeclinedReferralWrongAmount, "Referral declined - Wrong amount" },
            { ResultCodeStatus.DeclinedSaldoTooLow, "Authorization declined - Saldo too low" },
            { ResultCodeStatus.DeclinedWrongCardExpiryDate, "Authorization declined - Wrong card expiry date" },
            { ResultCodeStatus.DeclinedWrongPin, "Authorization declined - Wrong PIN" },
                
            { ResultCodeStatus.EthernetDisconnected, "Ethernet cable not connected" },
            { ResultCodeStatus.TimConnectFailPaymentHost, "Could not connect to payment host" },
            { ResultCodeStatus.TrxNoCommonApplications, "No common applications found" },
            { ResultCodeStatus.BusyOtherController, "Another controller is currently using the EFT" },
            { ResultCodeStatus.ApiConnectFailTerminal, "The ECR was not able to connect to the EFT Terminal" },
            { ResultCodeStatus.TimCommunicationFailure, "Communication failed" }
        };
    }
}
