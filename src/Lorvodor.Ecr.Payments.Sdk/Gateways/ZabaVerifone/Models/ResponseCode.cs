namespace Lorvodor.Ecr.Payments.Sdk.Gateways.ZabaVerifone.Models
{
    /// <summary>
    /// Return codes (RC) of the ZabaVerifone terminal's response, by the values its response handling checks.
    /// </summary>
    public class ResponseCode
    {
        public const string Approved = "10";
        public const string CanceledByUser = "72";
    }
}
