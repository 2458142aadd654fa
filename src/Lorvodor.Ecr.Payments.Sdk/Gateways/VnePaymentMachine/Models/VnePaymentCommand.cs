namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Models
{
    /// <summary>
    /// The "tipo" of a VNE cash machine API request, sent as its number.
    /// </summary>
    public enum VnePaymentCommand
    {
        /// <summary>
        /// Values come from declaration order, 0 to 5. Reordering changes the numbers sent.
        /// </summary>
        PaymentRequest,
        PoolPaymentStatus,
        DeletePendingPayment,
        Refund,
        PoolRefundStatus,
        ListPendingPayments
    }
}
