/*
 * Calls a REST invoice service through HttpWebRequest to create, read, poll and delete invoices,
 * each call carrying a bearer token. Every public method first gets a token from GetAccessToken.
 * That method reads a static cache keyed by terminal id and, when the token is missing or expired,
 * authenticates under a per-terminal lock, retrying with backoff. All HTTP traffic goes through
 * SendRequest, which turns an error status with a body into a null result plus that body, so
 * callers treat a non-null error message as failure. Public methods reject a null argument with
 * ArgumentNullException, then return exceptions raised in their try blocks inside a result object
 * with Failed set. PollInvoiceStatus repeats GetInvoice while the status is in_process, until the
 * timeout runs out.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.StudentMZaba.Helpers
{
    public class StudentMZabaServiceClient
    {

        /// <summary>
        /// Static, so every instance in the process shares it: one cached token per terminal id,
        /// read without a lock in GetAccessToken and replaced by AuthenticateWithRetry. Two
        /// instances built with the same terminal id use the same token.
        /// </summary>
        private static ConcurrentDictionary<string, CachedToken> _tokenCache = new ConcurrentDictionary<string, CachedToken>();
        /// <summary>
        /// One lock object per terminal id, created on first use by GetOrAdd and kept for the life
        /// of the process. Only token refreshes for the same terminal wait on each other.
        /// </summary>
        private static ConcurrentDictionary<string, object> _authLocks = new ConcurrentDictionary<string, object>();
        private string _apiUrl;
        private string _clientId;
        private string _clientSecret;
        private EcrSdkLogFactory _logFactory;
        /// <summary>
        /// Polling limit in seconds, compared in PollInvoiceStatus after multiplying by 1000, so
        /// the default 180 allows 180000 ms.
        /// </summary>
        private int _responseTimeout;
        /// <summary>
        /// Pause between status reads in PollInvoiceStatus, in milliseconds. The default 250 gives
        /// at most about four reads per second.
        /// </summary>
        private int _checkResponseIntervalMs;
        private string _countryCode;
        private string _terminalId;
        
        // Token expiration safety buffer - refresh token 30 seconds before actual expiration
        private const int TOKEN_EXPIRATION_BUFFER_SECONDS = 30;
        
        // Retry configuration for authentication
        private const int MAX_AUTH_RETRY_ATTEMPTS = 3;
        private const int AUTH_RETRY_BASE_DELAY_MS = 500;
        /// <summary>
        /// ExpiresAt is a UTC time that already has the safety buffer subtracted, so comparing it
        /// with DateTime.UtcNow is the only freshness check needed.
        /// </summary>
        private class CachedToken
        {
            public TokenResponse Token { get; set; }
            public DateTime ExpiresAt { get; set; }
        }

        /// <summary>
        /// Only stores the settings and does no validation or network work. The first token request
        /// happens on the first public call.
        /// </summary>
        public StudentMZabaServiceClient(string terminalId, string apiUrl, string clientId, string clientSecret, string countryCode, EcrSdkLogFactory logFactory, int responseTimeout = 180, int checkResponseIntervalMs = 250)
        {
            _apiUrl = apiUrl;
            _clientId = clientId;
            _clientSecret = clientSecret;
            _logFactory = logFactory;
            _responseTimeout = responseTimeout;
            _checkResponseIntervalMs = checkResponseIntervalMs;
            _countryCode = countryCode;
            _terminalId = terminalId;
        }

        public StudentMZabaRestResult<SaveInvoiceResponse> StartTransaction(SaveInvoiceRequest transactionRequest)
        {
            // A null request is rejected before the try block, so it reaches the caller as an
            // exception instead of a failed result.
            if (transactionRequest == null) throw new ArgumentNullException("transactionRequest");

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.StartTransaction: started");

            StudentMZabaRestResult<SaveInvoiceResponse> result = new StudentMZabaRestResult<SaveInvoiceResponse>();

            try
            {
                // The invoice is created by a POST to the collection path. Reads and deletes use
                // the same path with the invoice guid appended.
                string url = $"{_apiUrl}/invoice";
                int? responseCode = null;
                string responseMessage = null;

                // A null token means authentication failed after its retries. Throwing here lands
                // in the catch below, so the caller gets Failed with the message "Token retrieval
                // failed".
                TokenResponse accessToken = GetAccessToken();
                if (accessToken == null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.StartTransaction: Access token is null");
                    throw new Exception("Token retrieval failed");
                }

                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"Authorization", "Bearer " + accessToken.AccessToken }
                };

                // The request is sent as JSON with null properties left out. On an HTTP error
                // status, response is null and responseMessage holds the server's error body.
                SaveInvoiceResponse response = SendRequest<SaveInvoiceResponse>(url, "POST", transactionRequest, out responseCode, out responseMessage, headers);

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.StartTransaction: HTTP code: {responseCode}");
                
                // Failure is judged only by the presence of an error body: a 2xx status leaves
                // responseMessage null, and any error status with a body sets it.
                if (responseMessage != null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.StartTransaction: Error message: {responseMessage}");
                    result.Failed = true;
                }

                if (response != null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, JsonConvert.SerializeObject(response));

                }

            }
            catch (Exception e)
            {
                // GetBaseException unwraps inner exceptions, so the message stored is from the
                // innermost cause, for example a socket error under a WebException.
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.StartTransaction: exception: {result.ErrorMessage}");
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.StartTransaction: finished");

            return result;
        }

        /// <summary>
        /// Blocks the calling thread with Thread.Sleep between reads, so the call can last up to
        /// the response timeout plus the duration of the last request.
        /// </summary>
        public StudentMZabaRestResult<GetInvoiceResponse> PollInvoiceStatus(string invoiceGuid)
        {
            if (invoiceGuid == null) throw new ArgumentNullException("invoiceGuid");

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: started, invoiceGuid: {invoiceGuid}");

            StudentMZabaRestResult<GetInvoiceResponse> result = new StudentMZabaRestResult<GetInvoiceResponse>();

            try
            {
                string url = $"{_apiUrl}/invoice/{invoiceGuid}";

                // Local clock time is used only as a start mark for the elapsed-time check below,
                // so only the difference matters.
                DateTime loopStart = DateTime.Now;
                int consecutiveNullResults = 0;
                int maxNullsAllowed = 3;

                while (true)
                {
                    // The timeout is checked at the top of each pass, so a read that starts just
                    // before the limit still finishes. With 180 seconds and 250 ms pauses, that is
                    // roughly 700 passes or fewer.
                    if ((DateTime.Now - loopStart).TotalMilliseconds > _responseTimeout * 1000)
                    {
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: timeout occured");
                        result.Failed = true;
                        result.ErrorMessage = "Timeout occured while waiting for invoice status";
                        break;
                    }

                    // Fetches or refreshes the token on every pass. When the cached token is still
                    // valid, this is a dictionary lookup.
                    TokenResponse accessToken = GetAccessToken();
                    if (accessToken == null)
                    {
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: Access token is null");
                        throw new Exception("Token retrieval failed");
                    }

                    Dictionary<string, string> headers = new Dictionary<string, string>();
                    headers.Add("Authorization", "Bearer " + accessToken.AccessToken);

                    // GetInvoice sends its own request with its own token lookup, and returns a
                    // result object rather than throwing for HTTP or network errors.
                    StudentMZabaRestResult<GetInvoiceResponse> getInvoiceResult = GetInvoice(invoiceGuid);

                    if (getInvoiceResult != null)
                    {
                        consecutiveNullResults = 0;

                        // A failed read usually has a null Result, which gives a null status. That
                        // does not match in_process, so an HTTP error ends polling at once instead
                        // of retrying.
                        string invoiceStatus = getInvoiceResult.Result?.InvoiceStatus;

                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: invoice status: {invoiceStatus ?? "null"}");

                        // Case is ignored, so "IN_PROCESS" also keeps polling. Any other status,
                        // including unknown ones, is treated as final.
                        if (invoiceStatus != null && invoiceStatus.Equals("in_process", System.StringComparison.OrdinalIgnoreCase))
                        {
                            Thread.Sleep(_checkResponseIntervalMs);
                            continue;
                        }

                        // A final status copies the whole GetInvoice result, so Failed and the
                        // HTTP code reflect that last read.
                        result.HttpCode = getInvoiceResult.HttpCode;
                        result.ErrorMessage = getInvoiceResult.ErrorMessage;
                        result.Result = getInvoiceResult.Result;
                        result.Failed = getInvoiceResult.Failed;

                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: HTTP code: {getInvoiceResult.HttpCode}");

                        if (getInvoiceResult.ErrorMessage != null)
                        {
                            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: Error message: {getInvoiceResult.ErrorMessage}");
                        }

                        break;
                    }
                    else
                    {
                        // The counter resets to zero on any non-null result, so only three null
                        // results in a row end polling, not three in total.
                        consecutiveNullResults++;
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: Result is not returned. Consecutive null count: {consecutiveNullResults}");

                        if (consecutiveNullResults >= maxNullsAllowed)
                        {
                            _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.WaitTransactionResponse: Received {maxNullsAllowed} consecutive null results. Breaking loop.");

                            // Set appropriate error state
                            result.Failed = true;
                            result.ErrorMessage = $"Failed to retrieve invoice status after {maxNullsAllowed} consecutive null responses";
                            // result has not been given an HTTP code on this path, so
                            // GetValueOrDefault yields 0 as the status code, and InvoiceStatus
                            // "error" marks the synthetic response.
                            result.Result = new GetInvoiceResponse
                            {
                                Status = new Models.Status
                                {
                                    Code = result.HttpCode.GetValueOrDefault(),
                                    Message = result.ErrorMessage
                                },
                                InvoiceStatus = "error"
                            };

                            _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.WaitTransactionResponse: {result.ErrorMessage}");
                            
                            return result;
                        }
                    }

                    // Reached only after a null result that is still under the limit, so a pause
                    // happens before the next read.
                    Thread.Sleep(_checkResponseIntervalMs);
                }
            }
            catch (Exception e)
            {
                // Catches the "Token retrieval failed" exception above and anything thrown while
                // polling. Polling stops and the partial result is returned with Failed set.
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;
                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.WaitTransactionResponse: exception: {result.ErrorMessage}");
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.WaitTransactionResponse: finished");

            return result;
        }

        /// <summary>
        /// One GET of the invoice by guid with no retry. A non-2xx answer with a body yields
        /// Failed, the HTTP code, and the body as ErrorMessage.
        /// </summary>
        public StudentMZabaRestResult<GetInvoiceResponse> GetInvoice(string invoiceGuid)
        {
            if (invoiceGuid == null) throw new ArgumentNullException("invoiceGuid");
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetInvoice: started, invoiceGuid: {invoiceGuid}");

            StudentMZabaRestResult<GetInvoiceResponse> result = new StudentMZabaRestResult<GetInvoiceResponse>();

            try
            {
                string url = $"{_apiUrl}/invoice/{invoiceGuid}";
                int? responseCode = null;
                string responseMessage = null;

                TokenResponse accessToken = GetAccessToken();
                if (accessToken == null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetInvoice: Access token is null");
                    throw new Exception("Token retrieval failed");

                }
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"Authorization", "Bearer " + accessToken.AccessToken }
                };

                // Passing null as the body and using a non-POST method means SendRequest writes no
                // request body.
                GetInvoiceResponse response = SendRequest<GetInvoiceResponse>(url, "GET", null, out responseCode, out responseMessage, headers);

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetInvoice: HTTP code: {responseCode}");

                // As in StartTransaction, an error body marks failure. On a 2xx response, Failed
                // stays false even when the body did not deserialize to any fields.
                if (responseMessage != null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetInvoice: Error message: {responseMessage}");
                    result.Failed = true;
                }
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetTransaction: exception: {e.Message}");

            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetTransaction: finished");

            return result;
        }

        /// <summary>
        /// Deletes the invoice by guid. The result never carries data and is judged by the status
        /// code alone.
        /// </summary>
        public StudentMZabaRestResult<Object> DeleteInvoice(string invoiceGuid)
        {
            if (invoiceGuid == null) throw new ArgumentNullException("invoiceGuid");
            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.DeleteInvoice: started, invoiceGuid: {invoiceGuid}");

            StudentMZabaRestResult<object> result = new StudentMZabaRestResult<object>();

            try
            {
                string url = $"{_apiUrl}/invoice/{invoiceGuid}";
                int? responseCode = null;
                string responseMessage = null;

                TokenResponse accessToken = GetAccessToken();

                if (accessToken == null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.DeleteInvoice: Access token is null");
                    throw new Exception("Token retrieval failed");
                }

                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"Authorization", "Bearer " + accessToken.AccessToken }
                };

                // The deserialized body is ignored, and only the status code and error body are
                // used.
                SendRequest<Object>(url, "DELETE", null, out responseCode, out responseMessage, headers);

                // Only 204 counts as success. A 200 reply, or a missing code from a path that
                // stopped before a response, gives Failed true.
                if(responseCode != 204) result.Failed = true;

                result.Result = null;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.DeleteInvoice: HTTP code: {responseCode}");

                if (responseMessage != null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.DeleteInvoice: Error message: {responseMessage}");
                    result.Failed = true;
                }
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.DeleteInvoice: exception: {e.Message}");
            }

            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.DeleteInvoice: finished");

            return result;
        }

        /// <summary>
        /// Fixes the attempt count at MAX_AUTH_RETRY_ATTEMPTS (3). It is called only from
        /// GetAccessToken while holding the terminal's lock.
        /// </summary>
        private bool Authenticate()
        {
            return AuthenticateWithRetry(MAX_AUTH_RETRY_ATTEMPTS);
        }
        
        /// <summary>
        /// Returns true only after a token has been stored in _tokenCache, because GetAccessToken
        /// reads the token back from there. A false return means nothing new was cached.
        /// </summary>
        private bool AuthenticateWithRetry(int maxRetries)
        {
            int attempt = 0;
            Exception lastException = null;
            
            // attempt is raised before each try, so with maxRetries 3 the attempts are numbered 1,
            // 2 and 3. A retry happens only while attempt is less than maxRetries.
            while (attempt < maxRetries)
            {
                attempt++;
                try
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Attempt {attempt}/{maxRetries} for terminal {_terminalId}");
                    
                    string url = $"{_apiUrl}/auth";
                    int? responseCode = null;
                    string responseMessage = null;

                    AuthRequest authRequest = new AuthRequest()
                    {
                        grant_type = "client_credentials",
                        client_id = _clientId,
                        client_secret = _clientSecret
                    };

                    // Credentials go out form-encoded, not as JSON, and no Authorization header is
                    // sent. SendRequest redacts this body and the token reply in its logs.
                    TokenResponse response = SendRequest<TokenResponse>(url, "POST", authRequest, out responseCode, out responseMessage, null, "application/x-www-form-urlencoded");

                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: HTTP code: {responseCode}");
                    
                    if (responseMessage != null)
                    {
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Error message: {responseMessage}");
                    }

                    // Example: ExpiresIn of 3600 seconds is stored as 3570 seconds from now. An
                    // ExpiresIn of 30 or less gives a time already reached, so the next
                    // GetAccessToken authenticates again.
                    if (response != null)
                    {
                        // Apply buffer to expiration time to prevent edge cases
                        DateTime expiresAt = DateTime.UtcNow.AddSeconds(response.ExpiresIn - TOKEN_EXPIRATION_BUFFER_SECONDS);

                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Token expires at {expiresAt} UTC");

                        CachedToken tokenToCache = new CachedToken()
                        {
                            Token = response,
                            ExpiresAt = expiresAt
                        };

                        // The new entry replaces any older one for this terminal, whatever it
                        // held.
                        _tokenCache.AddOrUpdate(_terminalId, tokenToCache, (key, oldValue) => tokenToCache);
                        
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Successfully authenticated on attempt {attempt}");
                        return true;
                    }
                    else
                    {
                        // A null token with an error body lands here. For example, 503 is retried
                        // after a backoff pause, while 401 returns false at once without the final
                        // log line below.
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: No result on attempt {attempt}");
                        
                        // Check if we should retry based on HTTP response
                        if (IsRetryableHttpCode(responseCode) && attempt < maxRetries)
                        {
                            // Example: failure on attempt 1 waits 500 ms and failure on attempt 2
                            // waits 1000 ms. Attempt 3 never waits, so three attempts sleep at
                            // most 1500 ms in total.
                            int delayMs = CalculateRetryDelay(attempt);
                            _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Retrying after {delayMs}ms");
                            Thread.Sleep(delayMs);
                            continue;
                        }
                        
                        return false;
                    }
                }
                catch (WebException webEx)
                {
                    // SendRequest rethrows a WebException only when there is no server response,
                    // so this path covers network failures such as DNS or connect errors.
                    lastException = webEx;
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.Authenticate: WebException on attempt {attempt}: {webEx.Message}");
                    
                    // Check if this is a retryable error
                    if (IsRetryableWebException(webEx) && attempt < maxRetries)
                    {
                        int delayMs = CalculateRetryDelay(attempt);
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Retrying after {delayMs}ms due to retryable error");
                        Thread.Sleep(delayMs);
                        continue;
                    }
                    
                    // Non-retryable or final attempt failed
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception, for example a JSON parse error in the token reply, is
                    // retried up to the limit regardless of its type.
                    lastException = ex;
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.Authenticate: Exception on attempt {attempt}: {ex.GetBaseException().Message}");
                    
                    // For non-WebException errors, only retry if not the last attempt
                    if (attempt < maxRetries)
                    {
                        int delayMs = CalculateRetryDelay(attempt);
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.Authenticate: Retrying after {delayMs}ms");
                        Thread.Sleep(delayMs);
                        continue;
                    }
                    
                    break;
                }
            }
            
            // All retries exhausted
            _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.Authenticate: Failed after {attempt} attempts for terminal {_terminalId}. Last error: {lastException?.Message ?? "Unknown"}");
            
            return false;
        }
        
        /// <summary>
        /// A null code means no HTTP status was received, so it counts as retryable. Examples: 503
        /// and 429 retry, while 400, 401 and 404 do not.
        /// </summary>
        private bool IsRetryableHttpCode(int? httpCode)
        {
            if (!httpCode.HasValue) return true; // No response = network error, retryable
            
            // Retry on 5xx server errors, 408 and 429 (rate limit), but not on other 4xx client errors
            return httpCode.Value >= 500 || 
                   httpCode.Value == 408 || // Timeout
                   httpCode.Value == 429;   // Too Many Requests
        }
        
        /// <summary>
        /// Sorts WebException status values into transient network failures, which retry, and
        /// everything else, which does not.
        /// </summary>
        private bool IsRetryableWebException(WebException webEx)
        {
            // Retry on network-level errors
            switch (webEx.Status)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.PipelineFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                case WebExceptionStatus.Timeout:
                    return true;
                
                // A ProtocolError carries the server's response, so the decision falls back to its
                // HTTP code, for example 500 retries and 403 does not.
                case WebExceptionStatus.ProtocolError:
                    // Check HTTP status code for protocol errors
                    if (webEx.Response != null)
                    {
                        HttpWebResponse httpResponse = webEx.Response as HttpWebResponse;
                        if (httpResponse != null)
                        {
                            return IsRetryableHttpCode((int)httpResponse.StatusCode);
                        }
                    }
                    return false;
                
                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Integer power of two times 500 ms: attempt 1 gives 500, attempt 2 gives 1000. With three
        /// attempts, values past 1000 are never used.
        /// </summary>
        private int CalculateRetryDelay(int attemptNumber)
        {
            // Exponential backoff: baseDelay * 2^(attempt-1)
            // Attempt 1 = 500ms, Attempt 2 = 1000ms, Attempt 3 = 2000ms, etc.
            return AUTH_RETRY_BASE_DELAY_MS * (int)Math.Pow(2, attemptNumber - 1);
        }

        /// <summary>
        /// Returns the deserialized 2xx body, with responseCode set and responseMessage null. An
        /// error status with a response returns default(T), the status code, and the raw body as
        /// responseMessage. Network failures and all other exceptions are logged and rethrown.
        /// </summary>
        private T SendRequest<T>(string url, string httpMethod, object requestBody, out int? responseCode, out string responseMessage, Dictionary<string, string> headers = null, string contentType = "application/json")
        {
            // Cleared first so a rethrown failure leaves no stale code behind. responseMessage is
            // set only on the two returning paths.
            responseCode = null;

            try
            {
                // The URL is used as given. A malformed URL throws here and goes through the
                // general catch, which logs and rethrows.
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                httpWebRequest.Method = httpMethod;
                httpWebRequest.ContentType = contentType;

                // Headers are added by name. The callers pass only Authorization, which
                // HttpWebRequest accepts in its header collection.
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        httpWebRequest.Headers.Add(header.Key, header.Value);
                    }
                }

                // Only POST writes a body. GET and DELETE send none, and both are logged as GET
                // requests in the else branch.
                if (httpMethod.ToUpper() == "POST")
                {
                 
                    var jsonRequestBody = string.Empty;
                    // Form mode turns every public property of the body object into name=value
                    // pairs joined by '&', with names and values escaped by Uri.EscapeDataString.
                    // A null value becomes an empty value, for example client_secret=.
                    if (contentType == "application/x-www-form-urlencoded")
                    {
                        // Serialize to form-urlencoded format
                        var formData = requestBody.GetType().GetProperties()
                            .Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.GetValue(requestBody, null)?.ToString() ?? string.Empty));
                        jsonRequestBody = string.Join("&", formData);
                    }
                    else
                    {
                        // Default to JSON serialization
                        jsonRequestBody = JsonConvert.SerializeObject(requestBody, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore,});
                    }

                    // The credentials body is never written to the log, whichever encoding was
                    // used.
                    string loggedRequestBody = requestBody is AuthRequest ? "[redacted]" : jsonRequestBody;
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Sending POST request, URL: {url}, Body: {loggedRequestBody}");

                    // ContentLength is set from the UTF-8 byte count, not the character count, so
                    // non-ASCII text is measured correctly.
                    byte[] byteArray = Encoding.UTF8.GetBytes(jsonRequestBody);
                    httpWebRequest.ContentLength = byteArray.Length;

                    using (var stream = httpWebRequest.GetRequestStream())
                    {
                        stream.Write(byteArray, 0, byteArray.Length);
                    }
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Sending GET request, URL: {url}");
                }

                // HttpWebRequest throws WebException with a ProtocolError status for non-success
                // codes, so this block only sees successful responses.
                using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    responseCode = (int)response.StatusCode;

                    using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    {
                        var responseBody = streamReader.ReadToEnd();

                        // Token replies are redacted by response type, so the access token never
                        // reaches the log.
                        string loggedResponseBody = typeof(T) == typeof(TokenResponse) ? "[redacted]" : responseBody;
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"Received response, Body: {loggedResponseBody}");

                        // An empty or mismatched body can deserialize to null or to an object with
                        // default fields. Callers cannot tell this apart from success, because
                        // responseMessage is null.
                        T responseObject = JsonConvert.DeserializeObject<T>(responseBody);

                        responseMessage = null;

                        return responseObject;
                    }
                }

            }
            catch (WebException webEx)
            {
                // Logs the request for diagnosis, serialized again as JSON even when it was sent
                // form-encoded, with credentials redacted.
                if (requestBody != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.SendRequest: Url: {url}, Request: {(requestBody is AuthRequest ? "[redacted]" : JsonConvert.SerializeObject(requestBody))}");
                else
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.SendRequest: Url: {url}, Request: empty");

                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"Exception: {webEx.Message}");

                // With no response there is no status or body to report, so the exception goes to
                // the caller. Auth retry logic and the public methods' catch blocks handle it.
                if (webEx.Response == null) throw;

                // The error body is read in full and handed back as responseMessage. Callers use
                // its non-null value as their failure signal.
                using (StreamReader streamReader = new StreamReader(webEx.Response.GetResponseStream()))
                {
                    var responseBody = streamReader.ReadToEnd();

                    // The cast is guarded with as, so a non-HTTP response leaves responseCode
                    // null.
                    responseCode = (int?)(webEx.Response as HttpWebResponse)?.StatusCode;
                    responseMessage = responseBody;

                    return default(T);
                }
            }
            catch (Exception e)
            {
                // Serialization, deserialization, stream and URL errors all come here. They are
                // logged with the redacted request and then rethrown.
                if (requestBody != null)
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.SendRequest: Url: {url}, Request: {(requestBody is AuthRequest ? "[redacted]" : JsonConvert.SerializeObject(requestBody))}");
                else
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.SendRequest: Url: {url}, Request: empty");

                _logFactory?.Invoke(EcrSdkLogLevel.Error, $"Exception: {e.Message}");

                throw e;
            }
        }

        /// <summary>
        /// Returns a valid cached token, or authenticates and returns the new one, or returns null
        /// when authentication fails. Callers turn null into a thrown "Token retrieval failed".
        /// </summary>
        private TokenResponse GetAccessToken()
        {
            // First check without lock for performance
            if (_tokenCache.TryGetValue(_terminalId, out CachedToken cachedToken))
            {
                // Validity is checked against UTC with the 30-second buffer already applied at
                // caching time.
                if (DateTime.UtcNow < cachedToken.ExpiresAt)
                {
                    return cachedToken.Token;
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetAccessToken: Access token expired for terminal {_terminalId}");
                }
            }
            else
            {
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetAccessToken: No cached token for terminal {_terminalId}");
            }

            // Token doesn't exist or is expired, acquire lock for this terminal
            var authLock = _authLocks.GetOrAdd(_terminalId, _ => new object());
            // Threads refreshing the same terminal wait here, while other terminals proceed. The
            // cache is checked again inside so that a token refreshed by an earlier holder is
            // reused without another auth call.
            lock (authLock)
            {
                // Double-check lock pattern: another thread might have refreshed the token while we were waiting
                if (_tokenCache.TryGetValue(_terminalId, out cachedToken) && DateTime.UtcNow < cachedToken.ExpiresAt)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetAccessToken: Token was refreshed by another thread for terminal {_terminalId}");
                    return cachedToken.Token;
                }

                // We're the thread that gets to refresh the token
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetAccessToken: Acquiring new access token for terminal {_terminalId}");
                
                // Authentication stores its token in the cache instead of returning it, so the new
                // token is read back from the cache afterwards.
                if (!Authenticate())
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.GetAccessToken: Authentication failed for terminal {_terminalId}");
                    return null;
                }

                // Get the newly cached token
                if (_tokenCache.TryGetValue(_terminalId, out cachedToken))
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, $"StudentMZabaServiceClient.GetAccessToken: AuthToken acquired for terminal {_terminalId}");
                    return cachedToken.Token;
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, $"StudentMZabaServiceClient.GetAccessToken: Failed to retrieve cached token after authentication for terminal {_terminalId}");
                    return null;
                }
            }
        }
    }
}
