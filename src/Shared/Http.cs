namespace Lannoro.Shared
{
    using System.Net.Http;
    using System.Net.Http.Headers;

    public static class Http
    {
        public static readonly HttpClient Client;

        static Http()
        {
            // The OR adds TLS 1.2 and 1.3 to the allowed protocols while keeping any already
            // enabled, process-wide.
            System.Net.ServicePointManager.SecurityProtocol |=
                System.Net.SecurityProtocolType.Tls12 |
                System.Net.SecurityProtocolType.Tls13;

            // A single shared client is reused for every request; with the 60 s timeout a stalled
            // request throws.
            Client = new HttpClient
            {
                Timeout = System.TimeSpan.FromSeconds(60)
            };
            // Some servers reject requests that carry no browser-like user agent.
            Client.DefaultRequestHeaders.UserAgent.ParseAdd(
                "Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        }

        /// <summary>Synchronous GET returning string content.</summary>
        public static string GetString(string url)
        {
            // This blocks the calling solve thread until the response arrives.
            using (var resp = Client.GetAsync(url).GetAwaiter().GetResult())
            {
                if (!resp.IsSuccessStatusCode)
                {
                    // The error body is included in the exception message to help diagnose failed
                    // requests.
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new HttpRequestException(
                        $"HTTP {(int)resp.StatusCode} {resp.StatusCode}: {body}");
                }
                return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>Synchronous GET returning raw bytes.</summary>
        public static byte[] GetBytes(string url)
        {
            using (var resp = Client.GetAsync(url).GetAwaiter().GetResult())
            {
                if (!resp.IsSuccessStatusCode)
                {
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    throw new HttpRequestException(
                        $"HTTP {(int)resp.StatusCode} {resp.StatusCode}: {body}");
                }
                return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }
    }
}
