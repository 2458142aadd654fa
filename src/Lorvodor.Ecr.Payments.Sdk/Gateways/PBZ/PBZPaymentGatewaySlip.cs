/*
 * A PBZ gateway variant that reports the PBZ_SLIP type and otherwise inherits the base PBZ
 * behaviour.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.PBZ
{
    public class PBZSlipPaymentGateway : PBZPaymentGateway
    {
        public override PaymentGatewayType PaymentGatewayType => PaymentGatewayType.PBZ_SLIP;

        /// <summary>
        /// Forwards both arguments to the base constructor without adding any setup of its own.
        /// </summary>
        public PBZSlipPaymentGateway(string countryCode, bool isDebugMode) : base(countryCode, isDebugMode)
        {
        }
    }
}
