/*
 * Wraps the Handpoint Cloud REST API for card payments. StartTransaction posts a transaction
 * request. WaitTransactionResponse polls the transaction-result endpoint until a final status
 * arrives or a timeout passes. GetTransactionResponseByTransactionReference reads status from a
 * separate status host. MapToPaymentGatewayTransaction copies a response into the SDK's gateway
 * transaction model. Every network call goes through SendRequest, using the ApiKeyCloud header
 * built once in the constructor and Newtonsoft.Json for bodies. The three request methods catch
 * exceptions from the exchange and report them in a HandpointRestResult instead of throwing; only
 * their argument checks throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Models;
using Lorvodor.Ecr.Payments.Sdk.Models;
using Lorvodor.Ecr.Payments.Sdk.Resources;
using Newtonsoft.Json;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.HandpointCloud.Helpers
{
    public class HandpointRestServiceClient
    {
        private bool _isSandboxMode;
        /// <summary>
        /// Host for submitting transactions and polling results; the sandbox host below is used
        /// instead when isSandboxMode is true.
        /// </summary>
        public const string PRODUCTION_URL = "https://cloud.handpoint.com/";
        public const string SANDBOX_URL = "https://cloud.handpoint.io/";

        /// <summary>
        /// Status hosts, used only by GetTransactionResponseByTransactionReference.
        /// </summary>
        public const string STATUS_PRODUCTION_URL = "https://transactions.handpoint.com/";
        public const string STATUS_SANDBOX_URL = "https://transactions.handpoint.io/";
        /// <summary>
        /// Paths are appended with no separator (for example "transactions"), so any base URL,
        /// including a custom one, must end with "/".
        /// </summary>
        private string _baseUrl;
        private string _baseStatusUrl;

        private bool _verboseLoggingEnabled;
        private string _apiKey;
        /// <summary>
        /// Pause between polls in WaitTransactionResponse, passed straight to Thread.Sleep.
        /// </summary>
        private int _checkResponseIntervalMs;
        /// <summary>
        /// Poll limit in seconds; null disables the timeout, so WaitTransactionResponse polls until
        /// a final status or an exception.
        /// </summary>
        private int? _responseTimeoutSeconds;

        /// <summary>
        /// Built once from the API key and sent with every request.
        /// </summary>
        private Dictionary<string, string> _apiHeaders;

        /// <summary>
        /// Optional logger; every call goes through ?.Invoke, so null simply turns logging off.
        /// </summary>
        private EcrSdkLogFactory _logFactory;

        /// <summary>
        /// With the defaults, polling gives up after 180 seconds and checks every 200 ms against
        /// the production hosts.
        /// </summary>
        public HandpointRestServiceClient(string apiKey, int? responseTimeout = 180,
            int checkResponseIntervalMs = 200, bool isSandboxMode = false, bool verboseLoggingEnabled = false,
            EcrSdkLogFactory logFactory = null, string baseUrl = null)
        {
            // Whitespace-only keys are rejected too, still with ArgumentNullException.
            if (string.IsNullOrWhiteSpace(apiKey))
                throw new ArgumentNullException(nameof(apiKey));

            _apiKey = apiKey;

            _baseUrl = isSandboxMode ? SANDBOX_URL : PRODUCTION_URL;
            _baseStatusUrl = isSandboxMode ? STATUS_SANDBOX_URL : STATUS_PRODUCTION_URL;
            // A non-blank baseUrl replaces both the transaction host and the status host with the
            // same value, whatever isSandboxMode says.
            if (!string.IsNullOrWhiteSpace(baseUrl))
                _baseUrl = _baseStatusUrl = baseUrl;

            _checkResponseIntervalMs = checkResponseIntervalMs;
            _responseTimeoutSeconds = responseTimeout;
            _verboseLoggingEnabled = verboseLoggingEnabled;

            _apiHeaders = new Dictionary<string, string>
            {
                { "ApiKeyCloud", _apiKey }
            };

            _logFactory = logFactory;
        }
        /// <summary>
        /// Starts transaction
        /// </summary>
        /// <param name="transactionRequest">Transaction Request</param>
        /// <returns></returns>
        public HandpointRestResult<TransactionResult> StartTransaction(TransactionRequest transactionRequest)
        {
            if (transactionRequest == null)
                throw new ArgumentNullException(nameof(transactionRequest));

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(StartTransaction)}: started, transactionReference: {transactionRequest.transactionReference}");
            if (transactionRequest.originalTransactionId != null)
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(StartTransaction)}: started, originalTransactionId: {transactionRequest.originalTransactionId}");

            // The result is returned in every case; exceptions below are folded into it rather
            // than thrown.
            var result = new HandpointRestResult<TransactionResult>();

            try
            {
                var url = $"{_baseUrl}transactions";


                int? responseCode;
                string responseMessage;

                // For an HTTP error status, SendRequest returns null with a null code and the
                // error body in responseMessage, so transactionResult can be null here.
                var transactionResult = SendRequest<TransactionResult>(url, "POST", transactionRequest, out responseCode,
                    out responseMessage, _apiHeaders);

                // Only 202 Accepted counts as success. A 200, or any HTTP error (which reaches
                // here as a null code), marks the result failed.
                if (responseCode != (int)HttpStatusCode.Accepted)
                {
                    result.Failed = true;
                }

                // Body, code and message are stored even when Failed is set, so callers can
                // inspect what the server sent.
                result.Result = transactionResult;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(StartTransaction)}: HTTP code: {responseCode}");

                if (responseMessage != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(StartTransaction)}: Error message: {responseMessage}");

                if (transactionResult != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, JsonConvert.SerializeObject(transactionResult));
            }
            catch (Exception ex)
            {
                // Reached for exceptions SendRequest rethrows (anything other than WebException,
                // such as a JSON parse failure); the innermost exception's message is kept.
                result.Failed = true;
                result.ErrorMessage = ex.GetBaseException().Message;
                
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(StartTransaction)}: exception: {result.ErrorMessage}");
            }


            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(StartTransaction)}: finished");

            return result;
        }
        /// <summary>
        /// Get transaction response by transaction reference
        /// </summary>
        /// <param name="transactionReference">Transaction reference</param>
        /// <returns></returns>
        public HandpointRestResult<TransactionStatus> GetTransactionResponseByTransactionReference(string transactionReference)
        {
            // Only null is rejected; an empty reference still builds a request to
            // "transactions//status".
            if (transactionReference == null)
                throw new ArgumentNullException(nameof(transactionReference));

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(GetTransactionResponseByTransactionReference)}: started, transactionReference: {transactionReference}");

            var transactionResponse = new HandpointRestResult<TransactionStatus>();

            try
            {

                // Uses the status host, not the transaction host used by the other two requests.
                var url = $"{_baseStatusUrl}transactions/{transactionReference}/status";
                int? responseCode;
                string responseMessage;

                var tranStatus = SendRequest<TransactionStatus>(url, "GET", null, out responseCode, out responseMessage, _apiHeaders);

                // Unlike StartTransaction, no status check sets Failed here. An HTTP error shows
                // up only as a null HttpCode with the response body in ErrorMessage.
                transactionResponse.HttpCode = responseCode;
                transactionResponse.ErrorMessage = responseMessage;
                transactionResponse.Result = tranStatus;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: HTTP code: {responseCode}");

                if (responseMessage != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: Error message: {responseMessage}");
            }
            catch (Exception ex)
            {
                transactionResponse.Failed = true;
                transactionResponse.ErrorMessage = ex.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"HandpointRestServiceClient.{nameof(GetTransactionResponseByTransactionReference)}: exception: {transactionResponse.ErrorMessage}");
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(GetTransactionResponseByTransactionReference)}: finished");

            return transactionResponse;
        }

        /// <summary>
        /// Wait for transaction response
        /// </summary>
        /// <param name="transactionResultId">Transaction result id</param>
        /// <param name="transactionReference">Transaction reference</param>
        /// <returns></returns>
        public HandpointRestResult<TransactionResponse> WaitTransactionResponse(string transactionResultId, string transactionReference)
        {
            // transactionReference may be null; it is used only in logs and in the synthetic
            // responses built on timeout or failure.
            if (transactionResultId == null)
                throw new ArgumentNullException(nameof(transactionResultId));

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: started, transactionResultId: {transactionResultId}, transactionReferenceId: {transactionReference}");

            var transactionResponse = new HandpointRestResult<TransactionResponse>();

            try
            {

                // The same URL is requested on every pass of the loop below.
                string url = $"{_baseUrl}transaction-result/{transactionResultId}";

                int? responseCode;
                string responseMessage;

                DateTime startDate = DateTime.Now;



                while (true)
                {
                    // The elapsed time is checked before each request, so the last request can
                    // start just under the limit and finish after it.
                    if (_responseTimeoutSeconds != null)
                    {
                        // With the default 180, the loop stops once more than 180000 ms have
                        // passed since startDate.
                        if ((DateTime.Now - startDate).TotalMilliseconds > _responseTimeoutSeconds * 1000)
                        {
                            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: timeout occured");
                            // On timeout a synthetic response with finStatus
                            // "NoResponseFromTerminal" is returned. Failed stays false and
                            // HttpCode stays null, and MapToPaymentGatewayTransaction turns this
                            // status into NoResponseFromTerminal.
                            transactionResponse.Result = new TransactionResponse
                            {
                                transactionReference = transactionReference,
                                finStatus = "NoResponseFromTerminal",
                                statusMessage = Handpoint.NoResponseFromTerminalMessage
                            };
                            break;
                        }
                    }

                    // A WebException inside SendRequest returns null, which is handled like "no
                    // result yet", so polling continues. Only other exceptions leave the loop,
                    // through the catch.
                    var tranResponse = SendRequest<TransactionResponse>(url, "GET", null, out responseCode,
                   out responseMessage, _apiHeaders);

                    if (tranResponse != null)
                    {
                        // Lower-cased so the comparison ignores case; a null finStatus matches
                        // neither value below and therefore counts as final.
                        var finStatus = tranResponse.finStatus?.ToLower();

                        // These two statuses mean the terminal has not finished; any other value
                        // ends polling with this response.
                        if (finStatus == "in_progress" || finStatus == "undefined")
                        {
                            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: finStatus: {finStatus}");
                        }
                        else
                        {
                            transactionResponse.HttpCode = responseCode;
                            transactionResponse.ErrorMessage = responseMessage;
                            transactionResponse.Result = tranResponse;

                            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: HTTP code: {responseCode}");

                            if (responseMessage != null)
                                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: Error message: {responseMessage}");

                            break;
                        }
                    }
                    else
                    {
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: Result is not returned");
                    }

                    // Blocks the calling thread between polls.
                    System.Threading.Thread.Sleep(_checkResponseIntervalMs);
                }

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: TransactionResponse is retrieved from handpoint server");
            }
            catch (Exception ex)
            {
                // A synthetic "FAILED" response keeps the reference, so mapping it yields
                // AuthorizationFailed rather than leaving Result null.
                transactionResponse.Result = new TransactionResponse
                {
                    transactionReference = transactionReference,
                    finStatus = "FAILED",
                };
                transactionResponse.Failed = true;
                transactionResponse.ErrorMessage = ex.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"HandpointRestServiceClient.{nameof(GetTransactionResponseByTransactionReference)}: exception: {transactionResponse.ErrorMessage}");
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"HandpointRestServiceClient.{nameof(WaitTransactionResponse)}: finished");

            return transactionResponse;
        }
        /// <summary>
        /// Map transaction response to Payment Gateway Transaction
        /// </summary>
        /// <param name="transaction">Empty transaction</param>
        /// <param name="transactionReponse">Transaction response from Handpoint Cloud</param>
        /// <returns></returns>
        public Sdk.Models.PaymentGatewayTransaction MapToPaymentGatewayTransaction(Sdk.Models.PaymentGatewayTransaction transaction, TransactionResponse transactionReponse)
        {
            // A null response leaves the passed transaction unchanged; when the response is not
            // null, transaction must be non-null.
            if (transactionReponse != null)
            {
                transaction.AID = transactionReponse.aid;
                transaction.SlipText = transactionReponse.customerReceipt;
                transaction.AuthorizationCode = transactionReponse.authorisationCode;
                transaction.AuthorizationProvider = PaymentGatewayType.HandpointCloud;
                transaction.Currency = transactionReponse.currency;
                transaction.EcrSequence = transactionReponse.originalEFTTransactionID;
                transaction.CardExpiration = transactionReponse.expiryDateMMYY;
                transaction.TransactionDisclaimer = transactionReponse.errorMessage;
                transaction.TransactionResultInfo = transactionReponse.statusMessage;
                transaction.CardCompanyName = transactionReponse.cardSchemeName;
                // Amounts arrive in minor units: totalAmount 1250 becomes 12.50.
                transaction.Amount = Convert.ToDecimal(transactionReponse.totalAmount) / 100;
                // A zero tip becomes null rather than 0; a tipAmount of 150 becomes 1.50.
                transaction.TipAmount = transactionReponse.tipAmount == 0 ? (decimal?)null : Convert.ToDecimal(transactionReponse.tipAmount) / 100;
                transaction.TransactionId = transactionReponse.transactionID;
                transaction.CardId = transactionReponse.maskedCardNumber;
                transaction.EncryptedPAN = transactionReponse.unMaskedPan;
                transaction.CardId = transactionReponse.maskedCardNumber;
                transaction.TransactionSequence = transactionReponse.transactionID;

                // Values not listed below, such as "in_progress", leave TransactionResult as it
                // was, because this switch has no default.
                if (transactionReponse.finStatus != null)
                {
                    // undefined | authorised | declined | cancelled | failed | NoResponseFromTerminal
                    switch (transactionReponse.finStatus.ToLower())
                    {
                        case "undefined":
                            transaction.TransactionResult = PaymentGatewayResultCode.None;
                            break;
                        case "authorised":
                            transaction.TransactionResult = PaymentGatewayResultCode.Success;
                            break;
                        case "declined":
                        case "failed":
                            transaction.TransactionResult = PaymentGatewayResultCode.AuthorizationFailed;
                            break;
                        case "cancelled":
                            transaction.TransactionResult = PaymentGatewayResultCode.CanceledByUser;
                            break;
                        // Lower-case form of the synthetic timeout status set in
                        // WaitTransactionResponse.
                        case "noresponsefromterminal":
                            transaction.TransactionResult = PaymentGatewayResultCode.NoResponseFromTerminal;
                            break;
                    }

                    
                }

                // A null type leaves TransactionType unchanged. Any unlisted non-null type becomes
                // Unknown.
                if (transactionReponse.type != null)
                {
                    // sale | void_sale
                    switch (transactionReponse.type.ToLower())
                    {
                        case "sale":
                            transaction.TransactionType = PaymentGatewayTransactionType.Sale;
                            break;
                        // A voided sale maps to the SDK's Storno type.
                        case "void_sale":
                            transaction.TransactionType = PaymentGatewayTransactionType.Storno;
                            break;
                        default:
                            transaction.TransactionType = PaymentGatewayTransactionType.Unknown;
                            break;
                    }

                }

                transaction.MerchantSlipText = transactionReponse.merchantReceipt;
                transaction.SlipText = transactionReponse.customerReceipt;
                // The full response is kept as JSON, so fields without a mapping above remain
                // available.
                transaction.ExtraInfo = JsonConvert.SerializeObject(transactionReponse);


            }

            return transaction;
        }


        /// <summary>
        /// Performs one HTTP exchange and deserialises the body into T. An HTTP error or network
        /// failure (WebException) returns default(T), with responseCode null and responseMessage
        /// set to the error body or the exception text. Any other exception is logged and rethrown
        /// to the calling method's catch.
        /// </summary>
        private T SendRequest<T>(string url, string httpMethod, object requestBody, out int? responseCode, out string responseMessage, Dictionary<string, string> headers = null)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = httpMethod;
                // Set for GET as well, even though only POST writes a body.
                request.ContentType = "application/json";

                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }
                

                // Any method other than POST sends no body, and requestBody is then ignored.
                if (httpMethod.ToUpper() == "POST")
                {
                    // Null properties are left out of the JSON, so optional request fields are not
                    // sent at all.
                    var jsonRequest = JsonConvert.SerializeObject(requestBody, Formatting.None,
                        new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Sending POST request, URL: {url}, Body: {jsonRequest}");

                    byte[] data = Encoding.UTF8.GetBytes(jsonRequest);

                    // The length is the UTF-8 byte count, not the character count, and it must be
                    // set before the request stream is opened.
                    request.ContentLength = data.Length;

                    using (var requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Sending GET request, URL: {url}");
                }
                    

                // HttpWebRequest throws a WebException for error status codes, so only successful
                // responses are read here.
                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                {
                    responseCode = (int)httpResponse.StatusCode;
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Received response, Length: {result.Length}");

                        var response = JsonConvert.DeserializeObject<T>(result);
                        // A null message on success is how callers tell this path apart from the
                        // error paths.
                        responseMessage = null;
                        return response;
                    }
                }
            }
            catch (WebException ex)
            {
                if (requestBody != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"HandpointRestServiceClient.{nameof(SendRequest)}: Url: {url}, Request: {JsonConvert.SerializeObject(requestBody)}");
                else
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"HandpointRestServiceClient.{nameof(SendRequest)}: Url: {url}, Request: empty");

                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"Exception: {ex.Message}");

                // No HTTP response exists, for example after a connection failure or timeout, so
                // only the exception text is available.
                if (ex.Response == null)
                {
                    responseCode = null;
                    responseMessage = ex.Message;
                    return default(T);
                }

                // The server answered with an error status. Its body becomes the message, but the
                // status code is not passed on (responseCode stays null).
                using (var sr = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var result = sr.ReadToEnd();

                    responseCode = null;

                    responseMessage = result;

                    return default(T);
                }
            }
            catch (Exception ex)
            {
                // Non-web failures, such as a body that does not deserialise into T, are logged
                // with the request and then propagated.
                if (requestBody != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"HandpointRestServiceClient.{nameof(SendRequest)}: Url: {url}, Request: {JsonConvert.SerializeObject(requestBody)}");
                else
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"HandpointRestServiceClient.{nameof(SendRequest)}: Url: {url}, Request: empty");

                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"Exception: {ex.Message}");

                throw ex;
            }
        }
    }
}
