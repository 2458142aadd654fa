/*
 * Result of a slip build, typed to BuildSlipRequest, carrying the print document produced.
 */
using Lorvodor.Ecr.Payments.Sdk.Models.Printing;

namespace Lorvodor.Ecr.Payments.Sdk.Messaging
{
    public class BuildSlipResponse : EcrResponseBase<BuildSlipRequest>
    {
        public PrintDocument PrintDocument { get; set; }
    }

}
