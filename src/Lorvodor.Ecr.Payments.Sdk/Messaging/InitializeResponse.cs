/*
 * Result of initialization, typed to InitializeRequest, carrying an order save result.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class InitializeResponse : EcrResponseBase<InitializeRequest>
    {
        public SaveOrderResult SaveOrderResult { get; set; }
    }
}
