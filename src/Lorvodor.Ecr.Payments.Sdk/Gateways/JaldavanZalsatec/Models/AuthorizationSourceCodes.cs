namespace Lorvodor.Ecr.Payments.Sdk.Gateways.JaldavanZalsatec.Models
{
    /// <summary>
    /// Two-digit codes are kept as strings so the leading zero is preserved.
    /// </summary>
    public class AuthorizationSourceCodes
    {
        /// <summary>Transaction authorized online</summary>
        public const string OnlineAuthorised = "01";

        /// <summary>Transaction authorized offline</summary>
        public const string OfflineAuthorised = "03";

        /// <summary>Transaction authorized manually</summary>
        public const string ManualEntry = "05";
    }
}
