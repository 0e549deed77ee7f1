using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher
{
    public static class Net
    {
        public static HttpClient CreateClient()
        {
            HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("GameLauncher/1.1.0");
            return http;
        }

        public static async Task<string> GetStringAsync(HttpClient http, string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(url, token))
            {
                EnsureSuccess(response, url);
                return await response.Content.ReadAsStringAsync();
            }
        }

        public static async Task<byte[]> GetBytesAsync(HttpClient http, string url, CancellationToken token)
        {
            using (HttpResponseMessage response = await http.GetAsync(url, token))
            {
                EnsureSuccess(response, url);
                return await response.Content.ReadAsByteArrayAsync();
            }
        }

        /// <summary>
        /// HttpClient's own message names no address; this one says which file the server refused.
        /// </summary>
        internal static void EnsureSuccess(HttpResponseMessage response, string url)
        {
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException("сервер ответил " + (int)response.StatusCode + " " + response.ReasonPhrase + " на " + url);
        }

        /// <summary>
        /// Example: ("http://host/", "banners/a.png") gives "http://host/banners/a.png"; an
        /// absolute http(s) address stays as it is.
        /// </summary>
        public static string Combine(string baseUrl, string relative)
        {
            Uri absolute;
            // The scheme is checked because Mono reads "/banners/a.png" as an absolute file URI.
            if (Uri.TryCreate(relative, UriKind.Absolute, out absolute) &&
                (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                return relative;
            return new Uri(new Uri(baseUrl), relative).ToString();
        }
    }
}
