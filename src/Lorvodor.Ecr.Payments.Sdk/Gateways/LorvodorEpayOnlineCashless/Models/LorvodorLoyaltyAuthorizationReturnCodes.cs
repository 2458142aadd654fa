/*
 * Loyalty authorization result codes kept as strings, so matching them is a text comparison, not a
 * numeric one.
 */
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.LorvodorEpayOnlineCashless.Models
{
    public class LorvodorLoyaltyAuthorizationReturnCodes
    {
        public const string TransactionApproved = "0";
        public const string CardNotActivated = "2"; // kartica nije aktivna
        public const string CardSuccessfullyActivated = "4"; // kartica uspješno aktivirana
        public const string Declined = "1050";
    }
}
