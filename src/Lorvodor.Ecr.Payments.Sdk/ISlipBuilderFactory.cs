/*
 * Builds the SlipBuilderBase that fits a gateway type and a country code.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk
{
    public interface ISlipBuilderFactory
    {
        SlipBuilderBase CreateSlipBuilder(PaymentGatewayType paymentGatewayType, string countryCode, bool isDebugMode = false);
    }
}
