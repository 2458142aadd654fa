/*
 * Reports a saved order's outcome: the gateway's authorization message and result code, a failure
 * flag and error text.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class SaveOrderResult
    {
        public string PaymentGatewayAuthorizationMessage { get; set; }

        public int PaymentGatewayResultCode { get; set; }

        public bool Failed { get; set; }

        public string ErrorMessage { get; set; }
    }
}
