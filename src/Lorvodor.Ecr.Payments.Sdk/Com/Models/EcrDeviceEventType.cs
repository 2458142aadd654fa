/*
 * Event kinds for device progress: transaction stages and outcomes, user input, PIN confirmation,
 * and a custom kind.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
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
