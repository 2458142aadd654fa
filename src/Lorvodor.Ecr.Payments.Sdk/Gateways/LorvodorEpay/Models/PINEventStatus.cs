/*
 * Maps the PIN event codes "0" and "6" to display text through a public static dictionary keyed by
 * the constants below.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpay.Models
{
    public class PINEventStatus
    {
        public static Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { PIN_OK, "PIN OK" },
            { INCORRECT_PIN, "INCORRECT PIN" }
        };

        public const string PIN_OK = "0";
        public const string INCORRECT_PIN = "6";
    }
}
