/*
 * Wraps the outcome of a HandpointRestServiceClient call. Callers check Failed first, then read
 * Result, ErrorMessage or HttpCode; Result can be non-null even when Failed is true.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models
{
    public class HandpointRestResult<T> where T: class
    {
        public int? HttpCode { get; set; }
        public bool Failed { get; set; }
        public string ErrorMessage { get; set; }
        public T Result { get; set; }
    }
}
