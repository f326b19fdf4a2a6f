/*
 * Wraps an HttpClient so each GET, POST, PUT or DELETE is timed and its outcome is passed to
 * HttpLogger.Instance. Each call builds a fresh request with its own headers, sends it, stops the
 * stopwatch, reads the response body for the log and returns the response unchanged. A failure
 * during sending or logging is logged as an error with the elapsed time and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Ralvelia.Services;

namespace Ralvelia.Utils
{
    /// <summary>
    /// HttpClient wrapper with automatic logging support
    /// </summary>
    public class LoggingHttpClient : IDisposable
    {
        /// <summary>
        /// Headers passed to a call go on that request only, so one call's token never reaches
        /// another request or host.
        /// </summary>
        private readonly HttpClient _client;

        /// <summary>
        /// The result of TryAddWithoutValidation is ignored, so a header the request header
        /// collection refuses, such as a content header, is skipped without error.
        /// </summary>
        private static HttpRequestMessage CreateRequest(HttpMethod method, string url, HttpContent? content, Dictionary<string, string>? headers)
        {
            var request = new HttpRequestMessage(method, url) { Content = content };
            if (headers != null)
            {
                foreach (var header in headers)
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return request;
        }

        public LoggingHttpClient()
        {
            _client = new HttpClient();
        }

        /// <summary>
        /// The given client is kept as is and is disposed by Dispose, so a caller sharing it
        /// elsewhere must not dispose this wrapper while still using it.
        /// </summary>
        public LoggingHttpClient(HttpClient client)
        {
            _client = client;
        }

        public async Task<HttpResponseMessage> GetAsync(string url, Dictionary<string, string>? headers = null)
        {
            var sw = Stopwatch.StartNew();
            try
            {

                var response = await _client.SendAsync(CreateRequest(HttpMethod.Get, url, null, headers));
                // Elapsed time covers sending and receiving, not the body read for the log below.
                sw.Stop();

                // SendAsync buffers the whole response by default, so the caller can still read
                // the body after it is read here; a non-success status code does not throw and is
                // logged as a normal response.
                var responseBody = await response.Content.ReadAsStringAsync();
                HttpLogger.Instance.LogResponse("GET", url, (int)response.StatusCode, responseBody, sw.Elapsed, null, headers);

                return response;
            }
            catch (Exception ex)
            {
                sw.Stop();
                HttpLogger.Instance.LogError("GET", url, ex.Message, sw.Elapsed, null, headers);
                // Plain throw keeps the original stack trace after logging.
                throw;
            }
        }

        public async Task<HttpResponseMessage> PostAsync(string url, HttpContent? content, Dictionary<string, string>? headers = null)
        {
            var sw = Stopwatch.StartNew();
            // Declared outside the try so the catch block can log whatever request body was read
            // before the failure.
            string? requestBody = null;

            try
            {
                if (content != null)
                {
                    // Reading the content buffers it, so the same content, with its bytes and
                    // headers (a multipart boundary too), is sent after it is read for the log.
                    requestBody = await content.ReadAsStringAsync();
                }

                var response = await _client.SendAsync(CreateRequest(HttpMethod.Post, url, content, headers));
                sw.Stop();

                var responseBody = await response.Content.ReadAsStringAsync();
                HttpLogger.Instance.LogResponse("POST", url, (int)response.StatusCode, responseBody, sw.Elapsed, requestBody, headers);

                return response;
            }
            catch (Exception ex)
            {
                sw.Stop();
                HttpLogger.Instance.LogError("POST", url, ex.Message, sw.Elapsed, requestBody, headers);
                throw;
            }
        }

        public async Task<HttpResponseMessage> PutAsync(string url, HttpContent? content, Dictionary<string, string>? headers = null)
        {
            var sw = Stopwatch.StartNew();
            string? requestBody = null;

            try
            {
                if (content != null)
                {
                    // Reading the body first has the same effect as in PostAsync: it is buffered
                    // and then sent.
                    requestBody = await content.ReadAsStringAsync();
                }

                var response = await _client.SendAsync(CreateRequest(HttpMethod.Put, url, content, headers));
                sw.Stop();

                var responseBody = await response.Content.ReadAsStringAsync();
                HttpLogger.Instance.LogResponse("PUT", url, (int)response.StatusCode, responseBody, sw.Elapsed, requestBody, headers);

                return response;
            }
            catch (Exception ex)
            {
                sw.Stop();
                HttpLogger.Instance.LogError("PUT", url, ex.Message, sw.Elapsed, requestBody, headers);
                throw;
            }
        }

        public async Task<HttpResponseMessage> DeleteAsync(string url, Dictionary<string, string>? headers = null)
        {
            var sw = Stopwatch.StartNew();
            try
            {

                // DELETE carries no body, so null is passed as request body to both log calls.
                var response = await _client.SendAsync(CreateRequest(HttpMethod.Delete, url, null, headers));
                sw.Stop();

                var responseBody = await response.Content.ReadAsStringAsync();
                HttpLogger.Instance.LogResponse("DELETE", url, (int)response.StatusCode, responseBody, sw.Elapsed, null, headers);

                return response;
            }
            catch (Exception ex)
            {
                sw.Stop();
                HttpLogger.Instance.LogError("DELETE", url, ex.Message, sw.Elapsed, null, headers);
                throw;
            }
        }

        public void Dispose()
        {
            // Also disposes a client passed to the constructor.
            _client?.Dispose();
        }
    }
}
