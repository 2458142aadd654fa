/*
 * Result of a command execution; it adds nothing to EcrResponseBase beyond tying it to
 * ExecuteCommandRequest.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class ExecuteCommandResponse : EcrResponseBase<ExecuteCommandRequest>
    {
    }
}
