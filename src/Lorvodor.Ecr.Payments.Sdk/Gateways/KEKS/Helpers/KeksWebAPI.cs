/*
 * Sends JSON requests to a remote HTTP service and turns the replies into typed results.
 * RequestGet and RequestPost build the URL from endpoint and method name and set the ApiKey header
 * and timeout, and RequestPost also streams a serialized body. Both accept only 200 or 201 and
 * return the deserialized reply with its headers as a Response<R>. Failures are logged at
 * KEKS_ERR, with the server's error body when there is one, and then rethrown.
 */
using Lorvodor.Ecr.Payments.Sdk.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Lorvodor.Ecr.Payments.Sdk.Gateways.KEKS.Helpers
{

    public class KeksWebAPI
    {
        /// <summary>
        /// Joins each pair as key=value with &amp; after a leading ?, using keys and values as
        /// given; {a:1, b:2} gives ?a=1&amp;b=2, and an empty dictionary gives just ?.
        /// </summary>
        private string BuildQuerystring(Dictionary<string, string> querystringParams)
        {
            var pairs = new List<string>();
            foreach (var pair in querystringParams)
            {
                pairs.Add(pair.Key + "=" + pair.Value);
            }

            return "?" + string.Join("&", pairs);
        }

        public Response<R> RequestGet<R>(string endpoint, string remoteMethod, string apiKey, int requestTimeoutMs, Dictionary<string, string> parameters, EcrSdkLogFactory logger)
        {
            // The URL is plain concatenation, so the endpoint must end where the method name
            // begins. It is built before the try block, so a null parameter dictionary throws here
            // without being logged.
            string url = endpoint + remoteMethod + BuildQuerystring(parameters);

            try
            {
                var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "GET";
                httpWebRequest.Timeout = requestTimeoutMs;
                httpWebRequest.KeepAlive = true;
                // This setting lives on the ServicePoint that requests to the same host share, not
                // on this request alone.
                httpWebRequest.ServicePoint.Expect100Continue = false;
                httpWebRequest.Headers.Add("ApiKey", apiKey);

                using (var httpResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    // Error statuses normally arrive as a WebException from GetResponse. This
                    // check catches other success codes such as 204, puts their body in the
                    // message, and the general catch logs them.
                    if (httpResponse.StatusCode != HttpStatusCode.OK && httpResponse.StatusCode != HttpStatusCode.Created)
                    {
                        string resultString = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();

                        throw new Exception($"Server error (HTTP {httpResponse.StatusCode}: {httpResponse.StatusDescription}). Body: {resultString}");
                    }

                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    using (var jsonTextReader = new JsonTextReader(streamReader))
                    {
                        // The reply is deserialized straight from the stream, so a malformed body
                        // throws a JSON exception, which the general catch logs.
                        return new Response<R>(GetSerializer().Deserialize<R>(jsonTextReader), httpResponse.Headers);
                    }
                }
            }
            catch (WebException ex)
            {
                // When the server sent a reply, its body is read into the log entry; timeouts and
                // connection failures have no reply, so only the exception is logged.
                if (ex.Response != null)
                {
                    string resultString = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();

                    logger?.Invoke(EcrSdkLogLevel.KEKS_ERR, $"RequestGet {url} with body {resultString}, failed: {ex}", null, null);
                }
                else
                {
                    logger?.Invoke(EcrSdkLogLevel.KEKS_ERR, $"RequestGet {url} failed: {ex}", null, null);
                }
                throw ex;
            }
            catch (Exception e)
            {
                logger?.Invoke(EcrSdkLogLevel.KEKS_ERR, $"RequestGet {url} failed: {e}", null, null);
                throw e;
            }
        }

        public Response<R> RequestPost<R, B>(string endpoint, string remoteMethod, string apiKey, int requestTimeoutMs, B requestEntity, EcrSdkLogFactory logger)
        {
            string url = endpoint + remoteMethod;

            try
            {
                var httpWebRequest = WebRequest.Create(url) as HttpWebRequest;
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Method = "POST";
                httpWebRequest.Timeout = requestTimeoutMs;
                httpWebRequest.KeepAlive = true;
                httpWebRequest.ServicePoint.Expect100Continue = false;
                httpWebRequest.Headers.Add("ApiKey", apiKey);

                // Disposing the writer flushes and closes the request stream, and the body must be
                // complete before GetResponse is called.
                using (var requestStream = httpWebRequest.GetRequestStream())
                using (var writer = new StreamWriter(requestStream))
                {
                    GetSerializer().Serialize(writer, requestEntity);
                }

                using (var httpResponse = httpWebRequest.GetResponse() as HttpWebResponse)
                {
                    if (httpResponse.StatusCode != HttpStatusCode.OK && httpResponse.StatusCode != HttpStatusCode.Created)
                    {
                        string resultString = new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();

                        throw new Exception($"Server error (HTTP {httpResponse.StatusCode}: {httpResponse.StatusDescription}). Body: {resultString}");
                    }

                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    using (var jsonTextReader = new JsonTextReader(streamReader))
                    {
                        return new Response<R>(GetSerializer().Deserialize<R>(jsonTextReader), httpResponse.Headers);
                    }
                }
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    string resultString = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();

                    logger?.Invoke(EcrSdkLogLevel.KEKS_ERR, $"RequestPost {url} with body {resultString}, failed: {ex}", null, null);
                }
                else
                {
                    logger?.Invoke(EcrSdkLogLevel.KEKS_ERR, $"RequestPost {url} failed: {ex}", null, null);
                }

                throw ex;
            }
            catch (Exception ex)
            {
                // Logging is skipped when logger is null, but the exception is rethrown either
                // way.
                logger?.Invoke(EcrSdkLogLevel.KEKS_ERR, $"RequestPost {url} failed: {ex}", null, null);

                throw ex;
            }
        }

        /// <summary>
        /// Each read or write gets a new serializer, built from the one shared settings object.
        /// </summary>
        private JsonSerializer GetSerializer()
        {
            return JsonSerializer.Create(JsonSettings.SerializerSettings);
        }
    }

    /// <summary>
    /// Holds the deserialized reply together with the response headers, so callers can read header
    /// values beside the payload.
    /// </summary>
    public class Response<T>
    {
        public Response(T payload, WebHeaderCollection headers)
        {
            Payload = payload;
            Headers = headers;
        }

        public WebHeaderCollection Headers { get; set; }

        public T Payload { get; set; }
    }
}
