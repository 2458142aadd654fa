/*
 * Defines the pin pad status codes "1" to "7" and a dictionary that maps each code to display
 * text.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models
{
    public static class PinPadStatuses
    {
        public const string Error = "1";
        public const string EnterPIN = "2";
        public const string KeyPressed = "3";
        public const string CommandCancelPressed= "4";
        public const string CommandClearPressed = "5";
        public const string CommandEnterPressed = "6";
        public const string CommandCorrectPressed = "7";

        /// <summary>
        /// The keys reuse the constants so that each code has one text. Looking up an unknown code
        /// with the indexer throws KeyNotFoundException. "6" means something different here than in
        /// PINEventStatus.
        /// </summary>
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { Error, "Error" },
            { EnterPIN, "Enter PIN" },
            { KeyPressed, "Key pressed" },
            { CommandCancelPressed, "Command Cancel pressed" },
            { CommandClearPressed, "Command Clear pressed" },
            { CommandEnterPressed, "Command Enter pressed" },
            { CommandCorrectPressed, "Command Correct pressed" }
        };
    }
}
