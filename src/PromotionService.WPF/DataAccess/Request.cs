/*
 * Sends one HTTP GET or POST built from Link, Parameters, Cookies, Headers and PostContent, and
 * turns the reply into a Response<T> through Parser. ExecuteAsync captures the link and method in
 * a new RequestState, renders the parameters, copies the cookies and then calls the virtual
 * SetupRequestAsync. That method builds the handler through the virtual GetHttpClientHandler,
 * creates a client carrying the headers, builds the message and sends it. Transport failures and
 * timeouts produce a null reply, which becomes an Error on the returned Response rather than an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PromotionService.DataAccess
{
    /// <summary>
    /// Each ExecuteAsync call builds a new RequestState in the shared state field, so that field
    /// always describes only the latest call.
    /// </summary>
    internal class Request<T>
    {
        /// <summary>
        /// Collection of parameters for request.
        /// </summary>
        public ParametersCollection Parameters { get; set; }

        private RequestState<T> state;

        /// <summary>
        /// Collection of cookies sending with request
        /// </summary>
        public CookieCollection Cookies { get; set; }

        /// <summary>
        /// Method for send request
        /// </summary>
        public HttpMethod Method { get; set; }

        /// <summary>
        /// Serialized as JSON only for POST requests whose rendered parameters are empty; GET
        /// requests ignore it.
        /// </summary>
        public Object PostContent { get; set; }

        /// <summary>
        /// Class for parsing response
        /// </summary>
        public Parser<T> Parser { get; set; }

        /// <summary>
        /// These entries are copied onto HttpClient.DefaultRequestHeaders when the request is sent,
        /// so header names must be valid for that collection.
        /// </summary>
        public Dictionary<String, String> Headers { get; set; }

        public Request()
        {
            this.Method = HttpMethod.Get;
            this.Cookies = new CookieCollection();
            // PromotionParser is the default. Setting Parser to null makes successful replies
            // return an empty Response.
            this.Parser = new PromotionParser<T>();
            this.Parameters = new ParametersCollection();
            this.Headers = new Dictionary<String, String>();
        }

        /// <summary>
        /// Execute connecting to specified link
        /// </summary>
        /// <param name="link">Request link</param>
        public async Task<Response<T>> ExecuteAsync(string link)
        {
            this.state = new RequestState<T>
            {
                Link = link,
                Method = this.Method
            };

            // Parameters are rendered before sending. For GET they are appended to Link in
            // GetRequestMessage, and for POST they become the form body.
            this.state.ParametersData = this.GetParametersData();
            this.state.SetCookies(this.Cookies);

            return await this.SetupRequestAsync().ConfigureAwait(false);
        }

        private string GetParametersData()
        {
            StringBuilder requestData = new StringBuilder();
            if (this.Parameters.Any())
            {
                if (!this.state.Link.Contains("?"))
                {
                    if (this.state.Link[this.state.Link.Length - 1] == '/')
                    {
                        this.state.Link = this.state.Link.Substring(0, this.state.Link.Length - 1);
                    }
                    requestData.Append("?");
                }
                else
                {
                    requestData.Append("&");
                }

                foreach (var parameter in this.Parameters)
                {
                    if (!String.IsNullOrEmpty(parameter.Value))
                    {
                        var parameterValue = Uri.EscapeDataString(parameter.Value);

                        requestData.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "{0}={1}&", parameter.Key, parameterValue);
                    }
                }
                // Drops the trailing "&". When every value was empty it drops the lone "?" or "&"
                // instead, which leaves an empty string.
                requestData.Remove(requestData.Length - 1, 1);
            }

            return requestData.ToString();
        }

        /// <summary>
        /// Send request to server
        /// </summary>
        /// <returns>Task with Response</returns>
        protected virtual async Task<Response<T>> SetupRequestAsync()
        {
            Response<T> responseData = new Response<T>();

            HttpResponseMessage httpResponseMessage;
            using (HttpClientHandler handler = this.GetHttpClientHandler())
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // Cookies are enabled only when at least one cookie is set. They are bound to the
                // URI built from Link, so Link must be absolute.
                handler.UseCookies = this.state.Cookies != null && this.state.Cookies.Count > 0;
                if (handler.UseCookies)
                {
                    CookieContainer cookieContainer = new CookieContainer();
                    cookieContainer.Add(new Uri(this.state.Link), this.state.Cookies);
                    handler.CookieContainer = cookieContainer;
                }

                using (HttpClient httpClient = new HttpClient(handler))
                {
                    // A request that runs longer than 60 seconds is cancelled. SendRequestAsync
                    // swallows that cancellation and returns null.
                    httpClient.Timeout = TimeSpan.FromSeconds(60);
                    foreach (KeyValuePair<String, String> item in Headers)
                    {
                        httpClient.DefaultRequestHeaders.Add(item.Key, item.Value);
                    }
                    using (HttpRequestMessage httpRequestMessage = this.GetRequestMessage())
                    {
                        httpResponseMessage = await this.SendRequestAsync(httpClient, httpRequestMessage);
                    }
                }
            }
            // A null message means the send failed or timed out.
            if (httpResponseMessage != null)
            {
                using (httpResponseMessage)
                {
                    string response = await this.GetStringResponseAsync(httpResponseMessage);

                    // On success with an empty body or no parser, the fresh Response with no Error
                    // is returned. On a failure status the raw body becomes the error message.
                    if (httpResponseMessage.IsSuccessStatusCode)
                    {
                        if (!String.IsNullOrEmpty(response) && this.Parser != null)
                        {
                            responseData = this.Parser.Parse(response);
                        }
                    }
                    else
                    {
                        responseData.Error = new RequestError { Message = response };
                    }
                }
            }
            else
            {
                responseData.Error = new RequestError { Message = "request is null (failed)" };
            }

            return responseData;
        }

        /// <summary>
        /// Method create HttpClientHandler. This implementation not sign request. Override it for custom signing
        /// </summary>
        protected virtual HttpClientHandler GetHttpClientHandler()
        {

            return new HttpClientHandler();
        }

        private async Task<string> GetStringResponseAsync(HttpResponseMessage httpResponseMessage)
        {
            string result = String.Empty;

            if (httpResponseMessage.Content != null)
            {
                using (Stream responseStream = await httpResponseMessage.Content.ReadAsStreamAsync())
                {
                    if (responseStream != null)
                    {
                        using (StreamReader reader = new StreamReader(responseStream))
                        {
                            result = await reader.ReadToEndAsync().ConfigureAwait(false);
                        }
                    }
                }
            }

            return result;
        }

        private HttpRequestMessage GetRequestMessage()
        {
            HttpRequestMessage result = new HttpRequestMessage();
            if (this.state.Method == HttpMethod.Get)
            {
                result.Method = HttpMethod.Get;
                // Link is rewritten to include the query, so state.Link holds the full URL from
                // here on.
                this.state.Link = this.state.Link + this.state.ParametersData;
                result.RequestUri = new Uri(this.state.Link);
            }
            else if (this.state.Method == HttpMethod.Post)
            {
                result.Method = HttpMethod.Post;
                result.RequestUri = new Uri(this.state.Link);
                if (!String.IsNullOrEmpty(this.state.ParametersData))
                {
                    // Substring(1) drops the leading "?" or "&", so the body reads like "a=1&b=2".
                    // Form parameters take priority over PostContent.
                    result.Content = new StringContent(this.state.ParametersData.Substring(1), Encoding.UTF8, "application/x-www-form-urlencoded");
                }
                else if (this.PostContent != null)
                {
                    String serializedContent = JsonConvert.SerializeObject(this.PostContent);
                    result.Content = new StringContent(serializedContent, Encoding.UTF8, "application/json");
                }
            }

            return result;
        }

        private async Task<HttpResponseMessage> SendRequestAsync(HttpClient httpClient, HttpRequestMessage httpRequestMessage)
        {
            HttpResponseMessage httpResponseMessage = null;
            try
            {
                // Only timeouts, cancellations and HTTP transport errors are caught and turned
                // into null; any other exception propagates to the caller.
                httpResponseMessage = await httpClient.SendAsync(httpRequestMessage);
            }
            catch (TaskCanceledException)
            {
            }
            catch (HttpRequestException)
            {
            }

            return httpResponseMessage;
        }
    }
}
