/*
 * Signs each request just before the base HttpClientHandler sends it, using the key and secret
 * fixed at construction. Because the handler is the innermost stage of an HttpClient, the
 * signature covers the final method, URL and body.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PromotionService.DataAccess.HMAC
{
    /// <summary>
    /// Signs each request: HMAC-SHA256 with the API secret over the API key, method, URL, timestamp, nonce and
    /// content hash, sent as "Authorization: hmac key:signature:nonce:timestamp".
    /// </summary>
    internal class HmacDelegatingHandler : HttpClientHandler
    {
        private const string AuthenticationScheme = "hmac";

        private readonly string apiKey;
        private readonly string apiSecret;

        public HmacDelegatingHandler(string apiKey, string apiSecret)
        {
            this.apiKey = apiKey;
            this.apiSecret = apiSecret;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Stays empty for a request without content, so the signed data then ends with the
            // nonce.
            var contentHash = string.Empty;
            if (request.Content != null)
            {
                // The body is read here for hashing; the base handler still sends the same content
                // afterwards.
                var content = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                using (var sha = SHA256.Create())
                {
                    contentHash = Convert.ToBase64String(sha.ComputeHash(content));
                }
            }

            // Whole seconds since the Unix epoch, written with invariant-culture digits.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // Format "N" gives 32 hex digits with no hyphens, so the nonce never holds the colon
            // that separates header fields.
            var nonce = Guid.NewGuid().ToString("N");
            // Timestamp comes before nonce here, though the header lists nonce before timestamp; a
            // verifier must join them in this order.
            var data = this.apiKey + request.Method.Method + request.RequestUri.AbsoluteUri + timestamp + nonce + contentHash;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(this.apiSecret)))
            {
                var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
                // Yields "hmac key:signature:nonce:timestamp".
                request.Headers.Authorization = new AuthenticationHeaderValue(AuthenticationScheme, $"{this.apiKey}:{signature}:{nonce}:{timestamp}");
            }

            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
    }
}
