/*
 * Names eight event kinds, TransactionStarted through CustomEvent, valued 0 to 7 in order.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum EcrDeviceEventType
    {
        TransactionStarted,
        TransactionInProgress,
        WaitingForUserInput,
        PinOk,
        TransactionCompleted,
        TransactionFailed,
        TransactionCanceled,
        CustomEvent
    }
}
