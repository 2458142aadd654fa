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

        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "1", "Present any card" },
            { "2", "Insert or swipe card" },
            { "3", "Insert card" },
            { "4", "Swipe card" },
            { "5", "Present NFC card" },
            { "6", "Try NFC reader again" },
            { "7", "Remove card from reader" },
            { "8", "Remove card from NFC field" },
            { "9", "Present one NFC card only" },
            { "10", "Use another card" },
            { "11", "See phone for instructions" }
        };
    }
}
