/*
 * Talks to a VNE payment machine over HTTPS. Each public method serializes one request message to
 * JSON, posts it to a single /selfcashapi endpoint built from the machine's IP address, and
 * deserializes the reply into the matching response type. The command value carried by the request
 * object selects the operation, not the URL. Every public method goes through SendRequest, which
 * logs the traffic with authKey masked and turns HTTP failures into an error text. The public
 * methods report failures through a VneRestResult, whose Failed flag is set unless the HTTP status
 * was exactly 200.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.VnePaymentMachine.Helpers
{
    /// <summary>
    /// Holds no per-call state besides the fixed endpoint and logger. One instance can therefore
    /// issue the six calls in any order, and at this level no call depends on an earlier one.
    /// </summary>
    public class VnePaymentMachineClient
    {
        /// <summary>
        /// Full URL that every request is posted to; set once in the constructor.
        /// </summary>
        private string _endpoint;

        /// <summary>
        /// Optional logging callback. Every use goes through ?., so a null factory simply turns
        /// logging off.
        /// </summary>
        private EcrSdkLogFactory _logFactory;

        /// <summary>
        /// The address is inserted into the URL as is, so a port can be passed in the form
        /// host:port.
        /// </summary>
        public VnePaymentMachineClient(
            string ipAddress,
            EcrSdkLogFactory logFactory = null)
        {
            // Null, empty or whitespace-only input is rejected here, before any request is
            // attempted.
            if (string.IsNullOrWhiteSpace(ipAddress))
            {
                throw new ArgumentNullException("IP address is not defined");
            }

            _endpoint = string.Format("https://{0}/selfcashapi", ipAddress);
            _logFactory = logFactory;
        }

        /// <summary>
        /// Starts a payment. On success, Result holds the parsed reply, HttpCode is 200 and
        /// ErrorMessage is null. On an HTTP or network error, Result is null, HttpCode is null and
        /// ErrorMessage carries the error body or exception text.
        /// </summary>
        public VneRestResult<VneBeginPaymentResponse> BeginPaymentRequest(
            VneBeginPaymentRequest request)
        {
            var result = new VneRestResult<VneBeginPaymentResponse>();
            try
            {
                // Both locals are filled through SendRequest's out parameters. responseCode stays
                // null whenever no successful HTTP response was read.
                int? responseCode = null;
                string errorMessage = null;
                var response = this.SendRequest<Messaging.VneBeginPaymentResponse>(
                    this._endpoint,
                    "POST",
                    requestBody: request,
                    responseCode: out responseCode,
                    responseMessage: out errorMessage);

                // A null code from a transport or HTTP error also differs from 200, so it marks
                // the result failed. A 2xx status other than 200 is flagged failed too, even
                // though Result may hold a parsed body.
                if (responseCode != 200)
                {
                    result.Failed = true;
                }

                // These values are copied even on failure, so callers must check Failed before
                // using Result.
                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = errorMessage;
            }
            catch (Exception e)
            {
                // Reached when SendRequest rethrows a non-web exception, such as a failure to
                // deserialize the reply. HttpCode is left null here even if the server answered.
                result.Failed = true;
                // GetBaseException strips wrapping exceptions, so the innermost message is
                // reported.
                result.ErrorMessage = e.GetBaseException().Message;

                // Logged at Debug only, because SendRequest has already logged the same exception
                // at Error level before rethrowing it.
                _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format(
                    "VnePaymentMachineClient.BeginPaymentRequest: exception: {0}",
                    e),
                    exceptionData: null,
                    exception: e);
            }

            return result;            
        }

        /// <summary>
        /// Queries the state of a payment by its transaction id; result handling is identical to
        /// BeginPaymentRequest.
        /// </summary>
        public VneRestResult<VnePoolPaymentStatusResponse> PoolPaymentStatus(
            VnePoolPaymentStatusRequest request)
        {
            var result = new VneRestResult<VnePoolPaymentStatusResponse>();
            try
            {
                int? responseCode = null;
                string responseMessage = null;

                var response = this.SendRequest<Messaging.VnePoolPaymentStatusResponse>(
                    this._endpoint,
                    "POST",
                    requestBody: request,
                    responseCode: out responseCode,
                    responseMessage: out responseMessage);

                if (responseCode != 200)
                {
                    result.Failed = true;
                }

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format(
                    "VnePaymentMachineClient.PoolPaymentStatus: exception: {0}",
                    e),
                    exceptionData: null,
                    exception: e);
            }

            return result;
        }

        /// <summary>
        /// Asks the machine to cancel a pending payment; result handling is identical to
        /// BeginPaymentRequest.
        /// </summary>
        public VneRestResult<VneDeletePendingPaymentResponse> DeletePendingPayment(
          VneDeletePendingPaymentRequest request)
        {
            var result = new VneRestResult<VneDeletePendingPaymentResponse>();
            try
            {
                int? responseCode = null;
                string responseMessage = null;

                var response = this.SendRequest<Messaging.VneDeletePendingPaymentResponse>(
                    this._endpoint,
                    "POST",
                    requestBody: request,
                    responseCode: out responseCode,
                    responseMessage: out responseMessage);

                if (responseCode != 200)
                {
                    result.Failed = true;
                }

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format(
                    "VnePaymentMachineClient.DeletePendingPayment: exception: {0}",
                    e),
                    exceptionData: null,
                    exception: e);
            }

            return result;
        }

        /// <summary>
        /// Starts a refund for an earlier transaction id; result handling is identical to
        /// BeginPaymentRequest.
        /// </summary>
        public VneRestResult<VneBeginRefundResponse> BeginRefund(
            VneBeginRefundRequest request)
        {
            var result = new VneRestResult<VneBeginRefundResponse>();
            try
            {
                int? responseCode = null;
                string errorMessage = null;
                var response = this.SendRequest<Messaging.VneBeginRefundResponse>(
                    this._endpoint,
                    "POST",
                    requestBody: request,
                    responseCode: out responseCode,
                    responseMessage: out errorMessage);

                if (responseCode != 200)
                {
                    result.Failed = true;
                }

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = errorMessage;
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format(
                    "VnePaymentMachineClient.BeginRefund: exception: {0}",
                    e),
                    exceptionData: null,
                    exception: e);
            }

            return result;
        }

        /// <summary>
        /// Queries the progress of a refund; result handling is identical to BeginPaymentRequest.
        /// </summary>
        public VneRestResult<VnePoolRefundStatusResponse> PoolRefundStatus(
            VnePoolRefundStatusRequest request)
        {
            var result = new VneRestResult<VnePoolRefundStatusResponse>();
            try
            {
                int? responseCode = null;
                string responseMessage = null;

                var response = this.SendRequest<Messaging.VnePoolRefundStatusResponse>(
                    this._endpoint,
                    "POST",
                    requestBody: request,
                    responseCode: out responseCode,
                    responseMessage: out responseMessage);

                if (responseCode != 200)
                {
                    result.Failed = true;
                }

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format(
                    "VnePaymentMachineClient.PoolRefundStatus: exception: {0}",
                    e),
                    exceptionData: null,
                    exception: e);
            }

            return result;
        }

        /// <summary>
        /// Fetches the machine's pending payments; result handling is identical to
        /// BeginPaymentRequest.
        /// </summary>
        public VneRestResult<VneListPendingPaymentsResponse> ListPendingPayments(
            VneListPendingPaymentsRequest request)
        {
            var result = new VneRestResult<VneListPendingPaymentsResponse>();
            try
            {
                int? responseCode = null;
                string responseMessage = null;

                var response = this.SendRequest<Messaging.VneListPendingPaymentsResponse>(
                    this._endpoint,
                    "POST",
                    requestBody: request,
                    responseCode: out responseCode,
                    responseMessage: out responseMessage);

                if (responseCode != 200)
                {
                    result.Failed = true;
                }

                result.Result = response;
                result.HttpCode = responseCode;
                result.ErrorMessage = responseMessage;
            }
            catch (Exception e)
            {
                result.Failed = true;
                result.ErrorMessage = e.GetBaseException().Message;

                _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format(
                    "VnePaymentMachineClient.ListPendingPayments: exception: {0}",
                    e),
                    exceptionData: null,
                    exception: e);
            }

            return result;
        }

        /// <summary>
        /// Performs one synchronous HTTP round trip. On success it returns the deserialized body,
        /// sets responseCode and sets responseMessage to null. A WebException is logged and turned
        /// into default(T) plus an error text, with responseCode left null. Any other exception is
        /// logged and rethrown.
        /// </summary>
        private T SendRequest<T>(
        string url,
        string httpMethod,
        object requestBody,
        out int? responseCode,
        out string responseMessage,
        Dictionary<string, string> headers = null)
        {
            // Assigned first because an out parameter must be set on every path, and the catch
            // blocks never assign it.
            responseCode = null;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = httpMethod;
                request.ContentType = "application/json";
                // Extra headers are added as given. Content type and length are set through
                // properties instead, because HttpWebRequest rejects them in Headers.Add.
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }


                // Only POST writes a body. Case is ignored in the comparison, and any other method
                // is sent without a body.
                if (httpMethod.ToUpper() == "POST")
                {
                    // Null properties are omitted, so unset nullable fields such as Refundable are
                    // not sent to the machine.
                    var requestJson = JsonConvert.SerializeObject(requestBody, Formatting.None, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore
                    });
                    // The logged body goes through MaskSecrets, so the authKey value does not
                    // appear in the log.
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format("Sending POST request, URL: {0}, Body: {1}", url, MaskSecrets(requestJson)), exceptionData: null
                        , exception: null);


                    // ContentLength is the UTF-8 byte count, not the string length, so a character
                    // such as è counts as two. It must be set before GetRequestStream is called.
                    var data = Encoding.UTF8.GetBytes(requestJson);
                    request.ContentLength = data.Length;
                    using (var dataStream = request.GetRequestStream())
                    {
                        dataStream.Write(data, 0, data.Length);
                    }
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format("Sending GET request, URL: {0}", url), exceptionData: null
                        , exception: null);
                }

                // GetResponse throws a WebException for non-success status codes, so only
                // successful replies reach this block.
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // The status is stored before the body is read, so the caller's variable
                    // already holds it even if deserialization below throws.
                    responseCode = (int)response.StatusCode;

                    using (var stream = new StreamReader(response.GetResponseStream()))
                    {
                        string responseString = stream.ReadToEnd();
                        _logFactory?.Invoke(EcrSdkLogLevel.Debug, string.Format("Received response, Body: {0}", responseString), exceptionData: null
                            , exception: null);
                        // A body that does not fit T's JSON shape throws here, and the general
                        // catch below rethrows the exception.
                        var responseData = JsonConvert.DeserializeObject<T>(responseString);
                        responseMessage = null;
                        return responseData;
                    }

                }
            }
            catch (WebException webException)
            {
                // log request
                if (requestBody != null)
                {
                    // The request is serialized again here without the null-ignoring settings, so
                    // error logs can show null fields; authKey is still masked.
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, string.Format("VnePaymentMachineClient.SendRequest: Url: {0}, Request: {1}", url, MaskSecrets(JsonConvert.SerializeObject(requestBody)))
                        , exceptionData: null
                        , exception: null);
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, string.Format("VnePaymentMachineClient.SendRequest: Url: {0}, Request: empty", url)
                      , exceptionData: null
                      , exception: null);
                }

                // The exception reaches the logger only as formatted text, not through the
                // exception argument.
                _logFactory?.Invoke(EcrSdkLogLevel.Error, string.Format("Exception: {0}", webException), exceptionData: null, exception: null);

                // No Response object means no HTTP reply arrived, for example after a refused
                // connection or a timeout. Only the exception message is available.
                if (webException.Response == null)
                {
                    responseMessage = webException.Message;
                    return default(T);
                }

                // An HTTP error reply such as 500 still has a body, which becomes the error
                // message; the status code is not captured on this path.
                using (var errorResponseStream = new StreamReader(webException.Response.GetResponseStream()))
                {
                    responseMessage = errorResponseStream.ReadToEnd();
                    return default(T);
                }
            }
            catch (Exception e)
            {
                // log request
                if (requestBody != null)
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, string.Format("VnePaymentMachineClient.SendRequest: Url: {0}, Request: {1}", url, MaskSecrets(JsonConvert.SerializeObject(requestBody)))
                        , exceptionData: null
                        , exception: null);
                }
                else
                {
                    _logFactory?.Invoke(EcrSdkLogLevel.Error, string.Format("VnePaymentMachineClient.SendRequest: Url: {0}, Request: empty", url)
                      , exceptionData: null
                      , exception: null);
                }

                _logFactory?.Invoke(EcrSdkLogLevel.Error, string.Format("Exception: {0}", e), exceptionData: null, exception: null);
                // Rethrown so the public method can turn it into a failed result.
                throw e;
            }
        }

        /// <summary>
        /// Replaces the value of a top-level authKey property with *** before the JSON is logged.
        /// For example, {"importo":500,"authKey":"k"} becomes {"importo":500,"authKey":"***"}.
        /// </summary>
        private static string MaskSecrets(string json)
        {
            try
            {
                // The as cast yields null for arrays or scalar JSON, which are returned unchanged.
                // Nested authKey properties are not searched.
                var body = JToken.Parse(json) as JObject;
                if (body != null && body["authKey"] != null)
                {
                    body["authKey"] = "***";
                    return body.ToString(Formatting.None);
                }
            }
            catch (JsonException)
            {
            }

            // Text that fails to parse, or that has no authKey, is returned as it came in, so
            // malformed text is still logged.
            return json;
        }
    }
}
