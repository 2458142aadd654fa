/*
 * Groups an order's items with its payment method and a flag for receipt printing.
 */
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class Order
    {
        public IEnumerable<OrderItem> OrderItems { get; set; }
        public PaymentMethod PaymentMethod { get; set; }
        public bool OrdermanPrintReceipt { get; set; }
    }
}
