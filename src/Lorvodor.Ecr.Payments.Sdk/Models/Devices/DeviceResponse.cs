/*
 * Carries a device's reply text, flags for sending success and error, and an error message.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models.Devices
{
	public class DeviceResponse
	{
		public string Response { get; set; }
		public bool SentSuccesfully { get; set; }
		public bool IsError { get; set; }
		public string ErrorMessage { get; set; }
	}
}
