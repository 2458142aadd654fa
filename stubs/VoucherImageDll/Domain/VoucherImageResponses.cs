// Stand-in for the reply types of VoucherImageDll.Domain (Trilix digital-goods voucher library, not served by any
// registry): only the members the SDK's TrilixDigitalGoodsPaymentGateway reads.
namespace VoucherImageDll.Domain
{
    public class VoucherImageResponse
    {
        public string ResponseCode { get; set; }
        public string TransactionId { get; set; }
        public string ProductSerialNumber { get; set; }
        public string Ticket { get; set; }
    }

    public class VoucherImagePurchaseResponse : VoucherImageResponse
    {
    }

    public class VoucherImageCancelResponse : VoucherImageResponse
    {
    }
}
