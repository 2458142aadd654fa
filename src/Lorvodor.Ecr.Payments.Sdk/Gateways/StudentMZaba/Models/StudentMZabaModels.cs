/*
 * Holds the JSON models for the student-centre invoice service. These are a generic result wrapper
 * with HTTP code, error text and a Failed flag, the token request and reply, and the invoice save
 * and query replies, each carrying a code and message Status. Newtonsoft attributes map the
 * snake_case wire names onto the C# properties, while AuthRequest uses the wire names directly.
 */
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Models
{
    public class StudentMZabaRestResult<T>
    {
        public T Result { get; set; }
        public int? HttpCode { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// HttpServices.MZaba checks this before reading Result, and returns 1 when it is set.
        /// </summary>
        public bool Failed { get; set; }
    }

    /// <summary>
    /// OAuth client-credentials request, sent form-urlencoded.
    /// </summary>
    public class AuthRequest
    {
        public string grant_type { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
    }

    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }
    }

    /// <summary>
    /// The student-centre invoice that the service is asked to pay.
    /// </summary>
    public class SaveInvoiceRequest : Sdk.Models.StudentCenterHrInvoice
    {
    }

    public class SaveInvoiceResponse
    {
        [JsonProperty("invoice_guid")]
        public string InvoiceGuid { get; set; }

        [JsonProperty("status")]
        public Status Status { get; set; }
    }

    public class GetInvoiceResponse
    {
        /// <summary>
        /// HttpServices.MZaba treats only the value "paid" as a successful payment.
        /// </summary>
        [JsonProperty("invoice_status")]
        public string InvoiceStatus { get; set; }

        [JsonProperty("status")]
        public Status Status { get; set; }
    }

    public class Status
    {
        [JsonProperty("code")]
        public int Code { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
