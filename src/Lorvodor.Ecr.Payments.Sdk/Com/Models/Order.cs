/*
 * Order with a payment method, line items and a print-receipt flag.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class Order
	{
		public PaymentMethod PaymentMethod { get; set; }

		public OrderItem[] OrderItems { get; set; }

		public bool OrdermanPrintReceipt { get; set; }

		public Order()
		{
			// A new order starts with an empty array, not null.
			OrderItems = new OrderItem[0];
		}
	}
}
