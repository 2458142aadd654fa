/*
 * Request and response bodies for the Settle service: an empty short-link request, a payment
 * request, and the id each response returns. The lower-case snake-case property names are the
 * names JSON serialization writes and reads.
 */
namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Settle.Messaging
{
    public class ShortLinkRequest
    {
    }

    public class ShortLinkResponse
    {
        public string id { get; set; }
    }

    public class PaymentRequest
    {
        public string action { get; set; }
        public long amount { get; set; }
        public string currency { get; set; }
        public bool allow_credit { get; set; }
        public string pos_tid { get; set; }
        public string pos_id { get; set; }
        public int? max_scan_age { get; set; }
        public string customer { get; set; }
        public string text { get; set; }
        public string capture_id { get; set; }
        public string refund_id { get; set; }
    }

    public class PaymentRequestResponse
    {
        public string id { get; set; }
    }
}
