/*
 * Six card data sources, with Unknown as 0, the default.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum PaymentGatewayCardDataSource
    {
        Unknown,
        MagneticStripe,
        SmartCard,
        Contactless,
        ContactlessPin,
        Keyboard
    }
}
