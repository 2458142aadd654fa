/*
 * One order line: quantity, line total and the product sold.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Com.Models
{
	public class OrderItem
	{
		public decimal Quantity { get; set; }

		public decimal Total { get; set; }

		public Product Product { get; set; }
	}
}
