/*
 * Names the card reader states as string constants whose values equal their names. Messages maps
 * each constant to a human-readable description.
 */
using System.Collections.Generic;
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.SixPayments.Messaging
{
    internal static class CardReaderStatuses
    {
        public const string CardEjected = "CardEjected";

        public const string CardInserted = "CardInserted";

        public const string CardSwiped = "CardSwiped";

        public const string CardReaderEmpty = "CardReaderEmpty";

        public const string CardPresented = "CardPresented";
        /// <summary>
        /// Built once by the static initializer through Add, so a repeated key would throw when the
        /// class is first used. Looking up a status string that is not a key with the indexer
        /// throws KeyNotFoundException, while TryGetValue avoids that.
        /// </summary>
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { CardReaderStatuses.CardEjected, "Card has been ejected by the application" },
            { CardReaderStatuses.CardInserted, "Card in the chip reader" },
            { CardReaderStatuses.CardSwiped, "Card has been swiped. Valid for Mag-Stripe" },
            { CardReaderStatuses.CardReaderEmpty, "The card reader is empty and accepts cards" },
            { CardReaderStatuses.CardPresented, "Contactless card has been presented" }
        };

    }
}
