/*
 * Data classes exchanged as JSON with the KEKS service. The gateway fills the request classes and
 * sends them, and the service's replies are deserialized into the response classes. JsonProperty
 * attributes map selected properties to snake_case field names, and in some classes a differently
 * named wire field is mapped onto a common property such as TransactionId or StatusCode.
 * BaseResponse gives the basket, status and refund responses a shared Exception field.
 * BasketItem.FromOrderItems turns order lines into the basket item list sent with a basket
 * request.
 */
using Lorvodor.Ecr.Payments.Sdk.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS.Helpers
{
    /// <summary>
    /// Base class for the basket, status and refund responses; the gateway uses Exception as
    /// fallback failure text when a refund reply has no Message.
    /// </summary>
    public class BaseResponse
    {
        public string Exception { get; set; }
    }

    public class BasketRequest
    {
        public string Hash { get; set; }

        public DateTime Epochtime { get; set; }

        /// <summary>
        /// The wire name is spelled "timeout_in_miliseconds"; the gateway fills this with its
        /// transaction timeout in milliseconds, 30000 by default.
        /// </summary>
        [JsonProperty("timeout_in_miliseconds")]
        public int TimeoutInMilliseconds { get; set; }

        public string Tid { get; set; }

        public decimal Amount { get; set; }

        [JsonProperty("bill_id")]
        public string BillId { get; set; }

        public string Currency { get; set; }

        public List<BasketItem> Basket { get; set; }
    }

    public class BasketItem
    {
        public int OrderNum { get; set; }

        public string ItemName { get; set; }

        public int Quantity { get; set; }

        public decimal Price { get; set; }

        /// <summary>
        /// Numbers items from 1 in enumeration order; an empty sequence gives an empty list, and a
        /// null sequence or an item without a Product throws NullReferenceException.
        /// </summary>
        public static List<BasketItem> FromOrderItems(IEnumerable<OrderItem> orderItems)
        {
            List<BasketItem> list = new List<BasketItem>();

            int index = 1;
            foreach (OrderItem orderItem in orderItems)
            {
                list.Add(new BasketItem()
                {
                    OrderNum = index,
                    ItemName = orderItem.Product.Name,
                    Quantity = orderItem.Quantity == Math.Truncate(orderItem.Quantity) ? (int)orderItem.Quantity : 1,
                    Price = orderItem.Quantity == Math.Truncate(orderItem.Quantity) ? orderItem.Total / orderItem.Quantity : orderItem.Total
                });
                index++;
            }

            return list;
        }
    }

    public class BasketResponse: BaseResponse
    {
        public string Hash { get; set; }

        [JsonProperty("transaction_id")]
        public string TransactionId { get; set; }

        /// <summary>
        /// Nullable, so a reply without status_code leaves null, which never equals the approved
        /// code 0.
        /// </summary>
        [JsonProperty("status_code")]
        public int? StatusCode { get; set; }

        public string Message { get; set; }
    }

    public class StatusRequest
    {
        public string Hash { get; set; }

        public DateTime Epochtime { get; set; }

        public string Tid { get; set; }

        public decimal Amount { get; set; }

        [JsonProperty("bill_id")]
        public string BillId { get; set; }

        [JsonProperty("transaction_id")]
        public string TransactionId { get; set; }
    }

    public class StatusResponse : BaseResponse
    {
        public DateTime Epochtime { get; set; }

        [JsonProperty("transaction_id")]
        public string TransactionId { get; set; }

        [JsonProperty("keks_id")]
        public string KeksId { get; set; }

        [JsonProperty("status_code")]
        public int? StatusCode { get; set; }

        public string Message { get; set; }

        public List<LoyaltyCardUsed> LoyaltyCards { get; set; }
    }

    public class RefundRequest
    {
        public string Hash { get; set; }

        public string Tid { get; set; }

        public decimal Amount { get; set; }

        [JsonProperty("bill_id")]
        public string BillId { get; set; }

        [JsonProperty("transaction_id")]
        public string TransactionId { get; set; }
    }

    public class RefundResponse : BaseResponse
    {
        public DateTime Epochtime { get; set; }

        [JsonProperty("bill_id")]
        public string BillId { get; set; }

        /// <summary>
        /// The service's refund id lands in TransactionId; CancelTransaction records it as the
        /// storno transaction's id.
        /// </summary>
        [JsonProperty("keks_refund_id")]
        public string TransactionId { get; set; }

        public decimal Amount { get; set; }

        public string Currency { get; set; }

        /// <summary>
        /// Refund replies carry their code in "status" rather than "status_code".
        /// </summary>
        [JsonProperty("status")]
        public int? StatusCode { get; set; }

        public string Message { get; set; }

        [JsonProperty("message_type")]
        public string MessageType { get; set; }
    }

    public class AdviceResponse
    {
        /// <summary>
        /// keks_id is mapped onto TransactionId here as well.
        /// </summary>
        [JsonProperty("keks_id")]
        public string TransactionId { get; set; }

        [JsonProperty("bill_id")]
        public string BillId { get; set; }

        public decimal Amount { get; set; }

        [JsonProperty("status")]
        public int Status { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class AdviceConfirmRequest
    {
        [JsonProperty("keks_id")]
        public string TransactionId { get; set; }

        public string OriginalInvoiceHtml { get; set; }

        public string StornoInvoiceHtml { get; set; }

        public string FinalInvoiceHtml { get; set; }

        /// <summary>
        /// Reuses BasketItem, so FromOrderItems can build this list too.
        /// </summary>
        public List<BasketItem> Basket { get; set; }
    }

    public class AdviceConfirmResponse
    {
        [JsonProperty("status")]
        public int? StatusCode { get; set; }

        public string Message { get; set; }
    }

    public class LoyaltyCardUsed
    {
        public int OrderNum { get; set; }

        public string CardNum { get; set; }
    }
}
