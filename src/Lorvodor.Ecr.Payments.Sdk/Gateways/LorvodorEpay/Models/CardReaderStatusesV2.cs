/*
 * Defines the card reader prompt codes as the string constants "1" to "11" and maps each one to
 * its English display text in Messages.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models
{
    internal static class CardReaderStatusesV2
    {
        public const string PresentAnyCard = "1";
        public const string InsertOrSwipeCard = "2";
        public const string InsertCard = "3";
        public const string SwipeCard = "4";
        public const string PresentNFCCard = "5";
        public const string TryNFCReaderAgain = "6";
        public const string RemoveCardFromReader = "7";
        public const string RemoveCardFromNFCField = "8";
        public const string PresentOneNFCCardOnly = "9";
        public const string UseAnotherCard = "10";
        public const string SeePhoneForInstructions = "11";

        /// <summary>
        /// Messages is keyed only by the constants above, so its indexer throws
        /// KeyNotFoundException for any other code, such as "0" or "12", while TryGetValue returns
        /// false.
        /// </summary>
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { PresentAnyCard, "Present any card" },
            { InsertOrSwipeCard, "Insert or swipe card" },
            { InsertCard, "Insert card" },
            { SwipeCard, "Swipe card" },
            { PresentNFCCard, "Present NFC card" },
            { TryNFCReaderAgain, "Try NFC reader again" },
            { RemoveCardFromReader, "Remove card from reader" },
            { RemoveCardFromNFCField, "Remove card from NFC field" },
            { PresentOneNFCCardOnly, "Present one NFC card only" },
            { UseAnotherCard, "Use another card" },
            { SeePhoneForInstructions, "See phone for instructions" }
        };
    }
}
