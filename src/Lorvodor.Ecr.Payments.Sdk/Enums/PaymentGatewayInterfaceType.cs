/*
 * Four interface types; Serial is 0, so an unset field reads as Serial.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum PaymentGatewayInterfaceType
    {
        Serial,
        Tcp,
        DLL,
        Handheld
    }
}
