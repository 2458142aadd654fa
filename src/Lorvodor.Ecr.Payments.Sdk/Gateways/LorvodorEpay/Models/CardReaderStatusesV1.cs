using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models
{
    /*
         DISPLAY ON
         SCREEN: INSERT CARD
         A FAILED ATTEMPT TO READ THE BANK CARD

        DISPLAY ON
        SCREEN: CHECK CARD
        A) THE BANK CARD IS INSERTED
        B) THE BANK CARD HAS BEEN PULLED THROUGH THE MAGNETIC READER

        SCREEN: USING MAGNETIC READING
        READING CARD CHIP WAS NOT SUCCESSFUL, THE CARD IS BEING READ BY THE MAGNETIC BELT)

        DISPLAY ON
        SCREEN: USE CHIP
        READING CARD CHIP WAS NOT SUCCESSFUL, CARD USE CHIP

        DISPLAY ON
        SCREEN: THE CARD IS CAPTURED
        BANK CARD IS CAPTURED

        DISPLAY ON
        SCREEN: PULL OUT THE CARD
        THE DEVICE IS NOT BLOCKED, THE CARD IS READ

        DISPLAY ON
        SCREEN: THE CARD HAS BEEN PRESENTED
        THE CONTACTLESS CARD HAS BEEN CORRECTLY PRESENTED

        DISPLAY ON
        SCREEN: TRY PRESENTING THE CARD AGAIN
        THE PROCEDURE FOR PRESENTING THE CONTACTLESS CARD WAS UNSUCCESSFUL, TRY TO PRESENT A CARD AGAIN

        DISPLAY ON
        SCREEN: The machine displays the message SCREEN: THE CARD HAS BEEN MAGNETIC
    */

    public class CardReaderStatusesV1
    {
        /// <summary>
        /// Maps a reader status code, written as a decimal string without leading zeros, to its
        /// display text. Status 9 must be looked up as "9", not "09" or the number 9. Codes outside
        /// 0 to 12 are absent, so the indexer throws and TryGetValue returns false. The field is
        /// static and writable, so changes affect every caller.
        /// </summary>
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "0", "Error" },
            { "1", "Insert card" },
            { "2", "Card inserted" },
            { "3", "Using magnetic" },
            { "4", "Using chip" },
            { "5", "Card captured" },
            { "6", "Card ejected" },
            { "7", "Remove card" },
            { "8", "NFC Present card" },
            { "9", "NFC Present only one card" },
            { "10", "NFC Error use another card" },
            { "11", "NFC See your phone" },
            { "12", "NFC Try again" }
        };
    }
}
