/*
 * Eleven result codes; None is 0 and Success 1, so an unset result never reads as Success.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum PaymentGatewayResultCode
    {
        None,
        Success,
        AuthorizationFailed,
        CanceledByUser,
        UserTimeout,
        Unsuccessful,
        PaymentGatewayTimeout,
        NoResponseFromTerminal,
        LogonRequired,
        Error,
        SixPaymentsMpdDriverServiceNotStarted
    }
}
