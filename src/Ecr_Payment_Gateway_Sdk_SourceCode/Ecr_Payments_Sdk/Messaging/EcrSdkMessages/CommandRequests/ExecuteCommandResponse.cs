using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Models.Result;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class ExecuteCommandResponse : EcrResponseBase<ExecuteCommandRequest>
    {
    }
}
