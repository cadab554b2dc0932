using ExtensionsCore.Request;
using Newtonsoft.Json;
using Polly;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Converters;
using ALDANIX.Business;

namespace ExtensionsCore.Services
{
    /// <summary>
    /// Wraps one HttpClient, created lazily on first request and reused for every later call; the
    /// session cookie and proxy are fixed when it is created.
    /// </summary>
    public class SafeConnector : IDisposable
    {
        #region Constructor and Private Fields

        private readonly TimeSpan _timeout;
        private HttpClient _httpClient;
        private HttpClientHandler _httpClientHandler;
        private readonly object _clientLock = new object();
        private readonly string _baseUrl;
        private const string MediaTypeJson = "application/json";
        private readonly string _sessionId;
        private readonly string _cookieName;
        private readonly bool UseProxy;

        public SafeConnector(string sessionInfo, string baseUrl, TimeSpan? timeout = null, bool useHanderJson = false)
        {
            // Session info is expected as "cookieName|sessionId"; without a pipe no session cookie
            // is sent. With "a|b|c" only the first two parts are used.
            if (!string.IsNullOrEmpty(sessionInfo) && sessionInfo.Contains("|"))
            {
                var sessionInfoParts = sessionInfo.Split('|');
                _sessionId = sessionInfoParts[1];
                _cookieName = sessionInfoParts[0];
            }

            _baseUrl = NormalizeBaseUrl(baseUrl);
            // Default to 90 seconds if timeout isn't provided
            _timeout = timeout ?? TimeSpan.FromSeconds(90);
            // This flag only decides whether proxy settings are loaded from file when the client
            // is built.
            UseProxy = useHanderJson;
        }

        #endregion

        #region Policy Management

        // Method to handle transient socket or connection-related errors with a retry mechanism.
        protected virtual TResult Retry<TResult>(Func<TResult> action)
        {
            // Only failures whose inner exception is an HttpRequestException or SocketException
            // are retried, up to three more times after waits of 3, 5 and 8 seconds, so a call can
            // block about 16 seconds plus request time. Any other exception, or one that is still
            // failing after the last retry, goes through HandleException.
            try
            {
                // Policy.Handle - handles specified exceptions for the policy to watch for.
                // WaitAndRetry - specifies how many times and at what intervals to retry.
                return Policy
                    .Handle<Exception>(i =>
                        i.InnerException?.GetType() == typeof(HttpRequestException) ||
                        i.InnerException?.GetType() == typeof(System.Net.Sockets.SocketException))
                    .WaitAndRetry(new[]
                    {
                        TimeSpan.FromSeconds(3),
                        TimeSpan.FromSeconds(5),
                        TimeSpan.FromSeconds(8)
                    })
                    .Execute(action);
            }
            catch (Exception ex)
            {
                // Rethrows the innermost exception, or an OfflineException, so callers lose the
                // outer stack and wrapper types.
                throw HandleException(ex);
            }
        }

        // Method to handle different types of exceptions and convert them to specific ones if needed.
        internal Exception HandleException(Exception ex)
        {
            // GetBaseException alone can stop early on some aggregate exceptions, so the loop
            // keeps descending until no inner exception is left.
            var baseException = ex.GetBaseException(); // Gets the root exception.

            // Loops to find the deepest level exception.
            while (baseException.InnerException != null)
            {
                baseException = baseException.InnerException.GetBaseException();
            }

            // Specific handling for certain types of errors could be added here.
            if (baseException.Message.ToLower().StartsWith("no connection could be made"))
            {

                // A "no connection could be made" message is mapped to OfflineException so callers
                // can tell an unreachable host from other failures.
                return new OfflineException(baseException.Message, baseException);
            }

            return baseException;
        }







        #endregion


        #region Public Methods

        // POST request to an API, sending an object and expecting a string response.
        public Task<string> PostAsync(string url, object input)
        {
            // The request is sent synchronously inside the retry so that network failures happen
            // inside the policy. Only the body read is returned as a task, and that read is
            // outside the retry.
            return Retry(() =>
            {
                EnsureHttpClientCreated();

                // Converts the input object to JSON string, ensuring it's ready for sending.
                using (var content = new StringContent(ConvertToJsonString(input), Encoding.UTF8, MediaTypeJson))
                using (var result = _httpClient.PostAsync(url, content).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode(); // Ensures the response is successful.
                    // The response is disposed when this block exits while the returned read task
                    // may still be pending.
                    return result.Content.ReadAsStringAsync(); // Reads and returns the response content as a string.
                }
            });
        }


        public Task<byte[]> PostAsyncReturnByteArray(string url, object input)
        {
            return Retry(() =>
            {
                EnsureHttpClientCreated();

                using (var content = new StringContent(ConvertToJsonString(input), Encoding.UTF8, MediaTypeJson))
                using (var result = _httpClient.PostAsync(url, content).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode();

                    return result.Content.ReadAsByteArrayAsync();
                }
            });
        }

        // POST request to an API, sending an object and deserializing the response into the requested type.
        public async Task<TResult> PostAsync<TResult>(string url, object input) where TResult : class, new()
        {
            var requestedReturnType = typeof(TResult);

            // A List<byte> result is filled from raw bytes instead of JSON, so binary downloads
            // can use the generic overload.
            if (requestedReturnType == typeof(List<byte>))
            {
                var bytearray = await PostAsyncReturnByteArray(url, input);
                var list = new List<byte>();
                list.AddRange(bytearray);
                return list as TResult;
            }

            var result = await PostAsync(url, input);
            // Other result types are parsed from the response text as JSON.
            return FileCache.Deserialize<TResult>(result);
        }

        // GET request to an API, deserializing the response into the requested type.
        public async Task<TResult> GetAsync<TResult>(string url) where TResult : class, new()
        {
            var requestedReturnType = typeof(TResult);

            // The same binary shortcut as the POST overload.
            if (requestedReturnType == typeof(List<byte>))
            {
                var bytearray = await GetAsyncReturnByteArray(url);
                var list = new List<byte>();
                list.AddRange(bytearray);
                return list as TResult;
            }

            var result = await GetAsync(url);
            return FileCache.Deserialize<TResult>(result);
        }

        // GET request to an API using the provided URL.
        public Task<byte[]> GetAsyncReturnByteArray(string url)
        {
            return Retry(() =>
            {
                EnsureHttpClientCreated();
                using (var result = _httpClient.GetAsync(url).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode();
                    return result.Content.ReadAsByteArrayAsync(); // Returns the content as a byte array.
                }
            });
        }

        // GET request to an API using the provided URL.
        public Task<string> GetAsync(string url)
        {
            return Retry(() =>
            {
                EnsureHttpClientCreated();
                using (var result = _httpClient.GetAsync(url).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode();
                    return result.Content.ReadAsStringAsync(); // Returns the content as a string.
                }
            });
        }

        // PUT request to an API, sending an object and expecting a string response.
        public async Task<string> PutAsync(string url, object input)
        {
            // The content is disposed only after the awaited PUT finishes, so it stays alive for
            // all retries.
            using (var request = new StringContent(FileCache.Serialize(input), Encoding.UTF8, MediaTypeJson))
            {
                return await PutAsync(url, request);
            }
        }

        // PUT request to an API, sending HTTP content and expecting a string response.
        public Task<string> PutAsync(string url, HttpContent content)
        {
            // The same content instance is resent on every retry.
            return Retry(() =>
            {
                EnsureHttpClientCreated();
                using (var result = _httpClient.PutAsync(url, content).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode();
                    return result.Content.ReadAsStringAsync();
                }
            });
        }


        // DELETE request to an API using the provided URL.
        public Task<string> DeleteAsync(string url)
        {
            return Retry(() =>
            {
                EnsureHttpClientCreated();
                using (var result = _httpClient.DeleteAsync(url).GetAwaiter().GetResult())
                {
                    result.EnsureSuccessStatusCode();
                    return result.Content.ReadAsStringAsync();
                }
            });
        }

        // Dispose method to release the resources used.
        public void Dispose()
        {
            // The client was built with disposeHandler false, so the handler has to be disposed
            // here as well.
            _httpClientHandler?.Dispose();
            _httpClient?.Dispose();
        }

        #endregion



        #region Private Helper Methods
        // Method to create an HttpClient with the necessary configuration.
        private void CreateHttpClient()
        {
            var cookieContainer = new CookieContainer();

            // Cookies set by the server are kept in this container and sent again on later calls
            // through the same connector.
            _httpClientHandler = new HttpClientHandler
            {
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            if (UseProxy)
            {
                // With no proxy file or settings, requests go out without the file-based proxy.
                var proxy = FileCache.LoadFromFile<ProxySettings>("ProxySettings.Json");
                if (proxy != null)
                {
                    _httpClientHandler.UseProxy = true;
                    if (!string.IsNullOrEmpty(proxy.UserName))
                    {
                        // The false argument means local addresses are not sent past the proxy.
                        _httpClientHandler.Proxy = new WebProxy(proxy.Url, false, null, new NetworkCredential(proxy.UserName, proxy.Password));
                    }
                    else
                    {
                        _httpClientHandler.Proxy = new WebProxy(proxy.Url);
                    }

                }
            }

            _httpClientHandler.CookieContainer = cookieContainer;


            if (_sessionId != null)
            {
                // Attaching session cookie if present.
                cookieContainer.Add(new Uri(_baseUrl), new Cookie(_cookieName, _sessionId));
            }

            // Passing false keeps the handler alive after the client is disposed; Dispose releases
            // both.
            _httpClient = new HttpClient(_httpClientHandler, false)
            {
                Timeout = _timeout // Use the timeout set in the constructor
            };

            if (!string.IsNullOrWhiteSpace(_baseUrl))
            {
                _httpClient.BaseAddress = new Uri(_baseUrl); // Set base address if provided.
            }

            // Setting the Accept header to ensure responses are JSON.
            _httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(MediaTypeJson));
        }

        // Method to lazily initialize the HttpClient if it hasn't been already.
        private void EnsureHttpClientCreated()
        {
            lock (_clientLock)
            {
                if (_httpClient == null)
                {
                    CreateHttpClient(); // Creates the HttpClient instance.
                }
            }
        }

        // Method to convert an object to a JSON string.
        private static string ConvertToJsonString(object obj)
        {
            // A null input is sent as an empty body, not as the JSON literal null.
            if (obj == null)
            {
                return string.Empty;
            }

            return FileCache.Serialize(obj);
        }

        // Method to normalize the base URL by appending a slash if necessary.
        private static string NormalizeBaseUrl(string url)
        {
            if (!string.IsNullOrEmpty(url) && !url.EndsWith("/"))
            {
                return url + "/";
            }

            return url;
        }

        #endregion

    }
}
