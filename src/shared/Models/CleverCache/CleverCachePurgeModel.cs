using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using DraleRel.utils;
#if NETFX_CORE
using Windows.Storage;
#endif


namespace DraleRel.shared.Models.CleverCache
{
    class CleverCachePurgeModel : ModelBase
    {
        // we use these values as defaults until the publisher overrides them
        // through OverrideCleverCacheSize() or OverrideCleverCacheExpirationInDays().
        internal const double k_defaultCleverCacheSizeInMb = 100;
        internal const double k_defaultCleverCacheExpirationInDays = 90;

        // For testing purpose only.
        internal static bool s_pretendAllFilesHaveBeenModifiedOnCDN = false;

        private double CleverCacheSizeInMb { get; set; } = k_defaultCleverCacheSizeInMb;
        private double CleverCacheExpirationInDays { get; set; } = k_defaultCleverCacheExpirationInDays;

        public CleverCachePurgeModel(string nameSpace) : base(nameSpace) { }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<CleverCachePurgeModel>();
        }

        internal void OverrideCleverCacheSize(double? newValue)
        {
            if (null == newValue)
            {
                m_log.Warn("Publisher set new Clever Cache size to null -- ignoring.");
                return;
            }

            var overrideValue = newValue ?? 0;
            if (overrideValue < 1)
            {
                m_log.Warn("Publisher set new Clever Cache size too small -- ignoring.");
                return;
            }

            CleverCacheSizeInMb = overrideValue;
            m_log.Info($"Setting Max Clever Cache size to {overrideValue} MB");
        }

        internal bool HaveEnoughSpace(double spaceUsed)
        {
            return spaceUsed <= CleverCacheSizeInMb;
        }

        internal void OverrideCleverCacheExpirationInDays(double? newValue)
        {
            if (null == newValue)
            {
                m_log.Warn("Publisher set new Clever Cache expiration to null -- ignoring.");
                return;
            }

            var overrideValue = newValue ?? 0;
            if (overrideValue <= 0)
            {
                m_log.Warn("Publisher set new Clever Cache Expiration too small -- ignoring.");
                return;
            }

            CleverCacheExpirationInDays = overrideValue;
            m_log.Info($"Setting Clever Cache Expiration to {overrideValue:0.##} days");
        }

        internal DateTime GetExpirationDate()
        {
            return DateTime.UtcNow.AddDays(-CleverCacheExpirationInDays);
        }

        /// <summary>
        /// Send a GET request to the CDN containing an if-modified-since header, passing
        /// in the last-modified-date that we received when we stored the file in Clever Cache, some 
        /// time ago, and read only the response headers. If the file has not been modified on the CDN
        /// since that time, the CDN will serve back a 304 response with no file attached.
        /// <BR/>
        /// If the CDN replies with a 200, let the world know that the file has been modified on the 
        /// CDN since we last cached it.
        /// </summary>
        /// <returns>true if the asset has been modified on the cdn; otherwise false.</returns>
        internal async Task<bool> CheckToSeeIfAssetUrlHasModifiedContent(
            string url,
            DateTimeOffset? lastModified
        )
        {
            var result = false; // assume the file has not been updated on the cdn.

            try
            {
                if (!lastModified.HasValue) return result;
                var lmFromStorage = lastModified.Value;
                if (s_pretendAllFilesHaveBeenModifiedOnCDN)
                {
                    lmFromStorage = lmFromStorage.AddDays(-10);
                }

                var client = HttpClientModel.GetHttpClient();
                using (var request = new HttpRequestMessage())
                {
                    request.RequestUri = new Uri(url);
                    request.Method = HttpMethod.Get;
                    request.Headers.IfModifiedSince = lmFromStorage;

                    using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        result = (response.StatusCode == HttpStatusCode.OK);
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }

            return result;
        }

    }
}
