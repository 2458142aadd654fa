/*
 * String constants for the PIN flag: 0 not entered, 1 entered.
 */
using Lorvodor.Ecr.Payments.Sdk.Attributes;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Zalsatec.Models
{
    class PINFlags
    {
        public const string PinNotEntered = "0";
        public const string PinEntered = "1";
    }
}
