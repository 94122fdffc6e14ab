// Stand-in for the promotion backend, which can't be had here. It serves the services, settings, messages,
// teasers and listen info of a JSON data file (or of data handed in by a test) on the routes the SDK calls,
// answers 401 when a request's HMAC signature does not verify with the API key and secret it was started with,
// and records and prints every call. Its port is the proxy that https_proxy names: it answers each CONNECT over
// TLS with backend.pfx, a certificate for the SDK's backend host issued by backend-ca.crt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace PromotionServer
{
    /// <summary>
    /// A call the backend received.
    /// </summary>
    public class Call
    {
        public string Method { get; set; }

        public string Route { get; set; }

        public Dictionary<string, string> Headers { get; set; }

        public string Body { get; set; }

        public int StatusCode { get; set; }
    }

    public class Backend
    {
        private static readonly string[] ConfirmationRoutes =
        {
            "v1/RegisterUser/",
            "promote/v1/RegisterUserCache/",
            "promote/v1/RegisterUserTeaserCache/",
            "promote/v1/RegisterUserVote/",
            "promote/v1/SaveTeaserActionExecuted",
            "v1/RegisterUserInAppPurchases/"
        };

        private static readonly Dictionary<string, string> DataRoutes = new Dictionary<string, string>
        {
            { "promote/v1/GetRateMessages/", "rateMessages" },
            { "promote/v1/GetUpdateMessages/", "updateMessages" },
            { "promote/v1/GetSystemMessages/", "systemMessages" },
            { "promote/v1/GetTeasers/", "teasers" },
            { "push/v1/GetListenInfo/", "listenInfo" }
        };

        /// <summary>
        /// The version field of each versioned section, and the route and header that confirm a version of it.
        /// </summary>
        private static readonly Dictionary<string, string[]> Versions = new Dictionary<string, string[]>
        {
            { "rateMessages", new[] { "MessageVersion", "promote/v1/RegisterUserCache/", "X-Message-Version" } },
            { "updateMessages", new[] { "MessageVersion", "promote/v1/RegisterUserCache/", "X-Message-Version" } },
            { "systemMessages", new[] { "MessageVersion", "promote/v1/RegisterUserCache/", "X-Message-Version" } },
            { "teasers", new[] { "TeaserVersion", "promote/v1/RegisterUserTeaserCache/", "X-Teaser-Version" } }
        };

        private static readonly X509Certificate2 Certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backend.pfx"), string.Empty);

        private readonly string apiKey;
        private readonly string apiSecret;
        private readonly int port;
        private HttpListener listener;
        private TcpListener proxy;
        private int listenerPort;

        public Backend(int port, string apiKey, string apiSecret, JObject data)
        {
            this.port = port;
            this.apiKey = apiKey;
            this.apiSecret = apiSecret;
            this.Data = data;
        }

        /// <summary>
        /// Gets or sets the data that the backend serves.
        /// </summary>
        public JObject Data { get; set; }

        /// <summary>
        /// Gets the calls received, in order.
        /// </summary>
        public List<Call> Calls { get; } = new List<Call>();

        /// <summary>
        /// Starts the backend: <c>PromotionServer.exe DATA_FILE API_KEY API_SECRET PORT</c>.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: PromotionServer.exe DATA_FILE API_KEY API_SECRET PORT");
                Environment.Exit(2);
            }

            var server = new Backend(int.Parse(args[3]), args[1], args[2], JObject.Parse(File.ReadAllText(args[0])));
            server.Start();
            Console.WriteLine($"Promotion backend stand-in listening on port {args[3]}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            this.listenerPort = ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            this.listener = new HttpListener();
            this.listener.Prefixes.Add($"http://*:{this.listenerPort}/");
            this.listener.Start();
            this.proxy = new TcpListener(IPAddress.Loopback, this.port);
            this.proxy.Start();
            Task.Run(this.ListenAsync);
            Task.Run(this.AcceptTunnelsAsync);
        }

        public void Stop()
        {
            this.listener.Close();
            this.proxy.Stop();
        }

        private async Task AcceptTunnelsAsync()
        {
            var proxy = this.proxy;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await proxy.AcceptTcpClientAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => this.TunnelAsync(client));
            }
        }

        /// <summary>
        /// Answers a CONNECT, then opens TLS with the client and passes what it sends on to the listener.
        /// </summary>
        private async Task TunnelAsync(TcpClient client)
        {
            using (client)
            using (var listenerClient = new TcpClient())
            {
                try
                {
                    var stream = client.GetStream();
                    var connect = string.Empty;
                    while (!connect.EndsWith("\r\n\r\n", StringComparison.Ordinal))
                    {
                        var next = stream.ReadByte();
                        if (next < 0)
                        {
                            return;
                        }

                        connect += (char)next;
                    }

                    var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    await stream.WriteAsync(established, 0, established.Length).ConfigureAwait(false);
                    using (var tls = new SslStream(stream))
                    {
                        await tls.AuthenticateAsServerAsync(Certificate).ConfigureAwait(false);
                        await listenerClient.ConnectAsync(IPAddress.Loopback, this.listenerPort).ConfigureAwait(false);
                        var plain = listenerClient.GetStream();
                        await Task.WhenAny(tls.CopyToAsync(plain), plain.CopyToAsync(tls)).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // The client, or a stopped backend, closed the connection.
                }
            }
        }

        private async Task ListenAsync()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this.listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!this.listener.IsListening)
                {
                    return;
                }

                this.Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var url = "https://" + request.UserHostName + request.RawUrl;
            byte[] body;
            using (var buffer = new MemoryStream())
            {
                request.InputStream.CopyTo(buffer);
                body = buffer.ToArray();
            }

            var call = new Call
            {
                Method = request.HttpMethod,
                Route = new Uri(url).AbsolutePath.TrimStart('/'),
                Headers = request.Headers.AllKeys.ToDictionary(key => key, key => request.Headers[key], StringComparer.OrdinalIgnoreCase),
                Body = Encoding.UTF8.GetString(body),
            };

            string answer = null;
            if (!this.IsSigned(request.HttpMethod, url, request.Headers["Authorization"], body))
            {
                call.StatusCode = 401;
            }
            else if (ConfirmationRoutes.Contains(call.Route))
            {
                answer = "true";
            }
            else if (call.Route == "v1/GetAvailableServices/")
            {
                answer = new JObject { ["services"] = this.Data["services"], ["settings"] = this.Data["settings"] }.ToString();
            }
            else if (DataRoutes.TryGetValue(call.Route, out var section))
            {
                answer = this.Section(section, call.Headers).ToString();
            }
            else
            {
                call.StatusCode = 404;
            }

            call.StatusCode = answer == null ? call.StatusCode : 200;
            lock (this.Calls)
            {
                this.Calls.Add(call);
            }

            Console.WriteLine($"{call.Method} {call.Route} {call.StatusCode} X-User-Id={request.Headers["X-User-Id"]}");
            context.Response.StatusCode = call.StatusCode;
            var bytes = Encoding.UTF8.GetBytes(answer ?? string.Empty);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Gets a section of the data. A client that confirmed the section's version, and doesn't ask for all
        /// (X-Result-Type: all), gets no items: it has them in its cache.
        /// </summary>
        private JObject Section(string section, Dictionary<string, string> headers)
        {
            var data = (JObject)this.Data[section] ?? new JObject();
            if (Versions.TryGetValue(section, out var version) && headers.TryGetValue("X-User-Id", out var userId) &&
                (!headers.TryGetValue("X-Result-Type", out var resultType) || resultType != "all"))
            {
                lock (this.Calls)
                {
                    if (this.Calls.Any(call => call.Route == version[1] && call.StatusCode == 200 && call.Headers["X-User-Id"] == userId &&
                                               call.Headers.TryGetValue(version[2], out var confirmed) && confirmed == (string)data[version[0]]))
                    {
                        data = new JObject { [version[0]] = data[version[0]] };
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Checks "hmac key:signature:nonce:timestamp": the signature is HMAC-SHA256 with the API secret over the
        /// API key, method, URL, timestamp, nonce and the base64 SHA-256 of the body (empty without a body).
        /// </summary>
        private bool IsSigned(string method, string url, string authorization, byte[] body)
        {
            var parts = authorization?.StartsWith("hmac ", StringComparison.Ordinal) == true ? authorization.Substring(5).Split(':') : new string[0];
            if (parts.Length != 4 || parts[0] != this.apiKey)
            {
                return false;
            }

            var contentHash = string.Empty;
            if (body.Length > 0)
            {
                using (var sha = SHA256.Create())
                {
                    contentHash = Convert.ToBase64String(sha.ComputeHash(body));
                }
            }

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(this.apiSecret)))
            {
                var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[0] + method + url + parts[3] + parts[2] + contentHash));
                return Convert.ToBase64String(expected) == parts[1];
            }
        }
    }
}
