/*
 * One named custom setting whose value may be held as a string, decimal, byte array or date-time.
 */
using System;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
	public class PosCustomConfiguration
	{
		public string Name { get; set; }
		public string StringValue { get; set; }
		public decimal? DecimalValue { get; set; }
		public byte[] Blob { get; set; }
		public DateTime? DateTimeValue { get; set; }

	}
}
