/*
 * Pairs an integer code with a name for a gateway command.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Models
{
    public class PaymentGatewayCommand
    {
        public int Code { get; set; }

        public string Name { get; set; }
    }
}
