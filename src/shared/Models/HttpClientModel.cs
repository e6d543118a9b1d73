/*
 * Lazily builds one process-wide HttpClient with a one-minute timeout, routed through a proxy when
 * ProxyAddress holds non-blank text.
 */
using System;
using System.Net.Http;

namespace DraleRel.shared.Models
{
    internal static class HttpClientModel
    {
        private static HttpClient httpClient;
        private static readonly object httpClientLock = new object();
        public static string ProxyAddress { get; set; }
        internal static HttpClient GetHttpClient()
        {
            // ProxyAddress is read only here, when the client is first created. Changing it later
            // leaves the cached client as it was.
            lock(httpClientLock)
            {
                if(httpClient == null)
                {
                    HttpClient client;
                    if(!string.IsNullOrWhiteSpace(HttpClientModel.ProxyAddress))
                    {
                        client = new HttpClient(new HttpClientHandler { Proxy = new WebProxyForUnityIL2CPPBug(ProxyAddress), UseProxy = true });
                    }
                    else
                    {
                        client = new HttpClient();
                    }
                    client.Timeout = TimeSpan.FromMinutes(1);
                    httpClient = client;
                }
                return httpClient;
            }
        }
    }
}
