using System.Net;
using System.Net.Http;

namespace PromotionService.DataAccess
{
    /// <summary>
    /// What a request sends: its link, method, parameters and cookies.
    /// </summary>
    internal class RequestState<T>
    {
        /// <summary>
        /// Holds the caller's link, then gains the query string when a GET message is built.
        /// </summary>
        public string Link { get; set; }

        public HttpMethod Method { get; set; }

        /// <summary>
        /// Starts with '?' or '&amp;', or is empty when no parameter has a value.
        /// </summary>
        public string ParametersData { get; set; }

        public CookieCollection Cookies { get; private set; }

        public void SetCookies(CookieCollection cookies)
        {
            this.Cookies = cookies;
        }
    }
}
