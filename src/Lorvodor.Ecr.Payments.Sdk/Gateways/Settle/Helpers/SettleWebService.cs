/*
 * Calls a merchant REST API to create short links, to sell, abort, capture and refund payment
 * requests, and to read their outcome. Each public operation builds a PaymentRequest or a path and
 * passes it to MakeRequest. MakeRequest serialises the body to JSON and adds merchant and user or
 * integrator headers, a UTC timestamp and a SHA-256 body digest. It then calls SignRequest to sign
 * those headers with the PEM private key before sending, and deserialises the JSON reply into the
 * requested type. Amounts go out in minor units, currency comes from the country settings for the
 * accounting date, and the customer field is normalised to a shortlink id.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.Settle.Messaging;
using Lorvodor.Ecr.Payments.Sdk.Helpers;
using Lorvodor.Ecr.Payments.Sdk.Models.Settings.Countries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.Settle.Helpers
{
    public class SettleWebService
    {
        string _aukaUser;
        string _aukaMerchant;
        string _privateKey;
        string _tid;
        /// <summary>
        /// Chooses whether the user id is sent as X-Auka-Integrator or as X-Auka-User, and either
        /// header then becomes part of the signature.
        /// </summary>
        bool _isIntegrator = false;
        string _countryCode;
        bool _isDebugMode = true;
        string _apiUrl = string.Empty;
        /// <summary>
        /// Optional log sink, always invoked through ?. so a null logger just disables logging.
        /// </summary>
        private EcrSdkLogFactory _logger = null;

        public SettleWebService(string AukaUser, string AukaMerchant, string PrivateKeyPemString, string TID, bool IsIntegrator, EcrSdkLogFactory logger, string countryCode, bool isDebugMode = true, string apiUrl = null)
        {
            _aukaUser = AukaUser;
            _aukaMerchant = AukaMerchant;
            _privateKey = PrivateKeyPemString;
            _tid = TID;
            _isIntegrator = IsIntegrator;
            _countryCode = countryCode;
            _isDebugMode = isDebugMode;
            // Debug mode picks the sandbox base URL and otherwise the production one, and a
            // non-blank apiUrl overrides both.
            _apiUrl = _isDebugMode? "https://api.sandbox.settle.eu/merchant/v1/" : "https://api.settle.eu/merchant/v1/";
            if (!string.IsNullOrWhiteSpace(apiUrl))
                _apiUrl = apiUrl;
            
            _logger = logger;
        }
        /// <summary>
        /// POSTs an empty ShortLinkRequest, and CreateRequest normalises away the leading slash in
        /// the path.
        /// </summary>
        public ShortLinkResponse CreateShortLink()
        {
            ShortLinkRequest request = new ShortLinkRequest();
            return MakeRequest<ShortLinkResponse>("/shortlink/", request, "POST");
        }
        /// <summary>
        /// Creates a new SALE payment request by POST. amount * 100 is truncated to long, e.g.
        /// 12.50 gives 1250. A shortlink such as "abc" becomes "shortlink_id:abc", while one
        /// already starting with "shortlink" in any case is sent as is; a null shortlink throws
        /// before any request is made.
        /// </summary>
        public PaymentRequestResponse PaymentRequest(string transactionId,decimal amount, string shortlink, string infoText = "",int? maxScanAge = null, DateTime? transactionAccountingDate = null)
        {
            PaymentRequest request = new PaymentRequest
            {
                action = "SALE",
                amount = (long)(amount * 100),
                currency = CountrySettingsFactory.GetCountrySettings(_countryCode).GetValuteISO4217(accuntingDate: transactionAccountingDate),
                allow_credit = true,
                pos_tid = transactionId,
                pos_id = _tid,
                max_scan_age = maxScanAge,
                customer = shortlink.ToLower().StartsWith("shortlink")? shortlink : $"shortlink_id:{shortlink}",
                text = infoText
            };
            return MakeRequest<PaymentRequestResponse>($"/payment_request/", request, "POST");
        }
        /// <summary>
        /// ABORT, CAPTURE and REFUND all PUT to the existing payment request named by
        /// settleTransactionId, reusing the same amount, currency and customer rules as
        /// PaymentRequest.
        /// </summary>
        public PaymentRequestResponse AbortPaymentRequest(string settleTransactionId,string transactionId, decimal amount, string shortlink, DateTime? transactionAccountingDate = null)
        {
            PaymentRequest request = new PaymentRequest
            {
                action = "ABORT",
                amount = (long)(amount * 100),
                currency = CountrySettingsFactory.GetCountrySettings(_countryCode).GetValuteISO4217(accuntingDate: transactionAccountingDate),
                allow_credit = true,
                pos_tid = transactionId,
                pos_id = _tid,
                customer = shortlink.ToLower().StartsWith("shortlink") ? shortlink : $"shortlink_id:{shortlink}"
            };
            return MakeRequest<PaymentRequestResponse>($"/payment_request/{settleTransactionId}/", request, "PUT");

        }
        /// <summary>
        /// The capture id is derived from the POS transaction id, e.g. "T42" gives "CAPTURE_T42",
        /// so a repeated capture for the same transaction sends the same id.
        /// </summary>
        public PaymentRequestResponse PaymentRequestCapture(string settleTransactionId, string transactionId, decimal amount, string shortlink, DateTime? transactionAccountingDate = null)
        {
            PaymentRequest request = new PaymentRequest
            {
                action = "CAPTURE",
                amount = (long)(amount * 100),
                currency = CountrySettingsFactory.GetCountrySettings(_countryCode).GetValuteISO4217(accuntingDate: transactionAccountingDate),
                allow_credit = true,
                pos_tid = transactionId,
                pos_id = _tid,
                customer = shortlink.ToLower().StartsWith("shortlink") ? shortlink : $"shortlink_id:{shortlink}",
                capture_id = $"CAPTURE_{transactionId}"
            };
            return MakeRequest<PaymentRequestResponse>($"/payment_request/{settleTransactionId}/", request, "PUT");

        }

        /// <summary>
        /// The refund id follows the same pattern, "REFUND_" plus transactionId.
        /// </summary>
        public PaymentRequestResponse Refund(string settleTransactionId, string transactionId, decimal amount, string shortlink, string infoText = null, DateTime? transactionAccountingDate = null)
        {
            PaymentRequest request = new PaymentRequest
            {
                action = "REFUND",
                amount = (long)(amount * 100),
                currency = CountrySettingsFactory.GetCountrySettings(_countryCode).GetValuteISO4217(accuntingDate: transactionAccountingDate),
                allow_credit = true,
                pos_tid = transactionId,
                pos_id = _tid,
                customer = shortlink.ToLower().StartsWith("shortlink") ? shortlink : $"shortlink_id:{shortlink}",
                refund_id = $"REFUND_{transactionId}",
                text = infoText
            };

           
            return MakeRequest<PaymentRequestResponse>($"/payment_request/{settleTransactionId}/", request, "PUT");
        }

        /// <summary>
        /// Makes a single GET of the outcome; with a null payload no body is sent and the digest is
        /// taken over an empty string.
        /// </summary>
        public Models.PaymentRequestOutcome Outcome(string paymentRequestId)
        {
            return MakeRequest<Models.PaymentRequestOutcome>($"/payment_request/{paymentRequestId}/outcome/", null,"GET");
        }

        /// <summary>
        /// Polls once a second while the outcome still carries status code 1003, returning the
        /// first other outcome or the last one seen when the deadline passes. The deadline is
        /// checked only before each call, so the wait can run over by up to a second plus one
        /// request, and a negative Timeout returns null without calling the service.
        /// </summary>
        public Models.PaymentRequestOutcome Outcome(string paymentRequestId, TimeSpan Timeout)
        {
            DateTime TimeoutEndTime = DateTime.Now.Add(Timeout);
            Models.PaymentRequestOutcome response = null;
            while(true)
            {
                if (TimeoutEndTime < DateTime.Now)
                    break;
                response = Outcome(paymentRequestId);
                if (!response.HasStatusCode(1003))
                    break;
                Thread.Sleep(1000);
            }
            return response;
        }

        /// <summary>
        /// Shared transport for every call. All headers must be added before SignRequest, because
        /// the signature covers the X-Auka headers present at that moment, and ContentLength must
        /// be set before the request stream is opened.
        /// </summary>
        public T MakeRequest<T>(string url, object requestPayload, string METHOD = "POST")
        {
            if(requestPayload != null)
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SettleWebService.MakeRequest<{requestPayload.GetType().ToString()}>");
            }
            else
            {
                _logger?.Invoke(EcrSdkLogLevel.Information, $"SettleWebService.MakeRequest");
            }
            _logger?.Invoke(EcrSdkLogLevel.Debug, url);
            HttpWebRequest request = CreateRequest(url, METHOD);
            // A null payload serialises to the text null, which is logged but neither sent nor
            // used for the digest.
            string requestJson = JsonConvert.SerializeObject(requestPayload, Formatting.Indented);
            _logger?.Invoke(EcrSdkLogLevel.Debug, requestJson);
            byte[] BodyData = Encoding.UTF8.GetBytes(requestJson);

            string result;
            try
            {
                // Only POST and PUT carry a body, GET gets length 0, and any other method leaves
                // ContentLength at its unset default, so nothing is written for it.
                if (METHOD.ToUpper() == "POST" || METHOD.ToUpper() == "PUT")
                {
                    request.ContentLength = BodyData.Length;
                }
                else if (METHOD.ToUpper() == "GET")
                {
                    request.ContentLength = 0;
                }
                
                
                request.Headers.Add("X-Auka-Merchant", _aukaMerchant);
                if(_isIntegrator)
                    request.Headers.Add("X-Auka-Integrator", _aukaUser);
                else
                    request.Headers.Add("X-Auka-User", _aukaUser);
                // The timestamp is UTC to the second and is signed along with the other X-Auka
                // headers.
                request.Headers.Add("X-Auka-Timestamp", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                request.Headers.Add("X-Auka-Content-Digest", "SHA256=" + CryptographyHelper.SHA256Hash(requestPayload!=null ? requestJson : "")); // computed from the entire body of the HTTP request
                // Signing happens after every X-Auka header is set and before the body is written,
                // and the Authorization header it adds is not itself signed.
                SignRequest(request);

                if (request.ContentLength > 0)
                    request.GetRequestStream().Write(BodyData, 0, BodyData.Length);
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (var responseStream = response.GetResponseStream())
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                }
                _logger?.Invoke(EcrSdkLogLevel.Debug, result);
                // The reply is deserialised into T with no status check beyond GetResponse, which
                // throws WebException for error statuses.
                return JsonConvert.DeserializeObject<T>(result);
            }
            catch (WebException ex)
            {
                // When the server answered, its body is read and logged but not put into the
                // thrown exception. An empty body yields "Server returned empty response", and any
                // other body leads to the WebException being wrapped. Without a response, such as
                // on a connection failure, the WebException is rethrown.
                if (ex.Response != null)
                {
                    using (var responseStream = ((HttpWebResponse)ex.Response).GetResponseStream())
                    {
                        using (var reader = new StreamReader(responseStream))
                        {
                            result = reader.ReadToEnd();
                        }
                    }
                    _logger?.Invoke(EcrSdkLogLevel.Debug, result);
                    if (string.IsNullOrEmpty(result))
                        throw new Exception("Server returned empty response");
                    throw new Exception(ex.Message, ex);
                }
                else
                    throw ex;
            }
        }

        /// <summary>
        /// Builds the string METHOD|absolute URI|NAME=value pairs joined by &amp;, with X-Auka
        /// header names sorted and upper-cased, e.g.
        /// POST|uri|X-AUKA-CONTENT-DIGEST=..&amp;X-AUKA-MERCHANT=..&amp;X-AUKA-TIMESTAMP=..&amp;X-AUKA-USER=..,
        /// and signs it with the private key.
        /// </summary>
        void SignRequest(HttpWebRequest request)
        {
            StringBuilder SigningData = new StringBuilder();
            SigningData.Append(request.Method.ToUpper());
            SigningData.Append("|");
            SigningData.Append(request.RequestUri.AbsoluteUri);
            SigningData.Append("|");
            List<string> Headers = new List<string>();
            foreach (string headerKey in request.Headers.AllKeys)
            {
                if (headerKey.ToUpper().StartsWith("X-AUKA"))
                    Headers.Add(headerKey);
            }
            // Sorting fixes the header order, so the signed string does not depend on the order in
            // which headers were added.
            Headers = Headers.OrderBy(x => x).ToList();
            string separator = "";
            foreach (string headerKey in Headers)
            {
                SigningData.Append($"{separator}{headerKey.ToUpper()}={request.Headers[headerKey]}");
                separator = "&";
            }
            string signedData = CryptographyHelper.SignContent(SigningData.ToString(), _privateKey);
            request.Headers.Add("Authorization", "RSA-SHA256 " + signedData); // The Authorization header combines the name of the signing algorithm with the signed signature
        }
        /// <summary>
        /// Joins the base URL and the path with exactly one slash, e.g. a base ending in "v1/" and
        /// the path "/shortlink/" give "v1/shortlink/".
        /// </summary>
        HttpWebRequest CreateRequest(string url, string HttpMethod = "GET")
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_apiUrl.TrimEnd("/".ToCharArray()) + "/" + url.TrimStart("/".ToCharArray()));
            request.Method = HttpMethod;
            request.ContentType = "application/json";
            request.UserAgent = "SolnenorJsonApiClient;2.113.4.0";
            // Redirects are not followed, and Expect100Continue is off so the body goes with the
            // headers instead of waiting for a 100 reply.
            request.AllowAutoRedirect = false;
            request.ServicePoint.Expect100Continue = false;
            return request;
        }
    }
}
