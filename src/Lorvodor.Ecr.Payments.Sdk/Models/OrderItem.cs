/*
 * Pairs a product with its quantity and total, both held as decimals.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class OrderItem
    {
        public decimal Quantity { get; set; }
        public decimal Total { get; set; }
        public Product Product { get; set; }
    }
}
