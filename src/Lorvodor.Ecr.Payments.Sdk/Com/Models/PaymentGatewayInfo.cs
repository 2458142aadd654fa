/*
 * Describes a payment gateway and the features it supports, as a set of capability flags.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class PaymentGatewayInfo
	{
		public int Type { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsEnabled { get; set; }
		public string WebUrl { get; set; }
		public bool HasSeparateSlipForMerchant { get; set; }
		public bool PrintSlipOnPosTerminal { get; set; }
		public bool IsCloseDayAndShiftSupported { get; set; }
		public bool IsInitializeSupported { get; set; }
		public bool EventsSupported { get; set; }
		public bool TipSupported { get; set; }
		public bool IsSequentialNumberRequired { get; set; }
		/// <summary>
		/// Both sequential-number bounds default to -1 rather than 0, so an unset bound can be told
		/// apart from a real zero.
		/// </summary>
		public int SequentialNumberStartValue { get; set; } = -1;
		public int SequentialNumberMaxValue { get; set; } = -1;
	}
}
