/*
 * Carries a cashier sign-in result and serializes the whole object to JSON.
 */
using Lorvodor.Ecr.Payments.Sdk.Com.Models;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Messaging
{
    public class CashierSignInResponse
    {
        public PaymentGatewayTransaction PaymentGatewayTransaction { get; set; }

        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Defaults to -1, so the JSON shows -1 when no number was ever assigned.
        /// </summary>
        public int CurrentEcrSequentialNumber { get; set; } = -1;

        public string SerializeToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

    }
}
