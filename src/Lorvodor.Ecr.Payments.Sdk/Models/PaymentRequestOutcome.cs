/*
 * Result of a payment request; HasStatusCode is false whenever status_code is null, whatever
 * number is passed.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class PaymentRequestOutcome
    {
        public string status { get; set; }
        public int? status_code { get; set; }
        public long amount { get; set; }
        public string pos_tid { get; set; }

        public bool HasStatusCode(int statusCode)
        {
            return status_code == statusCode;
        }
    }
}
