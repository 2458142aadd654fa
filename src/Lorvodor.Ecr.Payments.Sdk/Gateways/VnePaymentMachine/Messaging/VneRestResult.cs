/*
 * Wraps one client call's outcome: HTTP status, failure flag, error text, and any parsed reply.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging
{
    public class VneRestResult<T>
    {
        public int? HttpCode { get; set; }

        public bool Failed { get; set; }

        public string ErrorMessage { get; set; }

        public T Result { get; set; }
    }
}
