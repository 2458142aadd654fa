/*
 * Holds three single-character string codes naming authorization outcomes, by host or referral.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Models
{
    public class AuthStatus
    {
        public const string HostAuthorized = "0";
        public const string HostDeclined = "1";
        public const string ReferalAuthorized = "3";
    }
}
