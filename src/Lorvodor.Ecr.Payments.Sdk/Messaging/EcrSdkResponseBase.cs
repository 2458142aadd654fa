/*
 * Pairs a request with a success flag and error message.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class EcrResponseBase<T> where T : class
    {
        public T Request { get; set; }
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
