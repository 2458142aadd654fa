/*
 * Plain data record of one device event: id, time, event type and message text.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class EcrDeviceEvent
	{
		public Guid EventId { get; set; }
		public DateTime Timestamp { get; set; }
		public EcrDeviceEventType Type { get; set; }
		public string Message { get; set; }
	}
}
