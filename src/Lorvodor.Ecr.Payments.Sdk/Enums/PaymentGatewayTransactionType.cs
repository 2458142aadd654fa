/*
 * Fourteen transaction types, with Unknown as 0 so an unset type reads Unknown; Sale is 1.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Enums
{
    public enum PaymentGatewayTransactionType
    {
        Unknown,
        Sale,
        Storno,
        Balance,
        TopUpAdd,
        TopUpStorno,
        TopUpSale,
        Cashout,
        SixBalance,
        ActivateCard,
        DccSale,
        DccPayment,
        Debit,
        CashIn
    }
}
