/*
 * Payment method with an id, a name and a payment type.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;

namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class PaymentMethod
	{
		public int Id { get; set; }

		public string Name { get; set; }

		public PaymentType Type { get; set; }
	}
}
