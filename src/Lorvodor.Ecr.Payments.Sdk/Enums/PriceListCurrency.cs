/*
 * Single member EUR, value 0, which is also the default.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum PriceListCurrency
    {
        EUR,
    }
}
