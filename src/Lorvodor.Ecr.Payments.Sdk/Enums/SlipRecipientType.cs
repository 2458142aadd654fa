/*
 * Slip recipients; Customer is 0, the default, and Merchant is 1.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum SlipRecipientType
    {
        Customer,
        Merchant
    }
}
