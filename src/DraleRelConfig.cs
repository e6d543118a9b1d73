/*
 * The public configuration handed to AdFactory.GetInstance: endpoint, clean start, storage
 * format, cache and disk limits, banner refresh and plugin name.
 */
using System.Net.Http;
using Windows.Devices.Geolocation;
using Windows.System.Profile;
using DraleRel.adplay;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._8.x;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Controllers.Mraid;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Controllers._6._11.x;

namespace DraleRel
{
    public sealed class DraleRelConfig
    {
        public DraleRelConfig() {}

        /// <summary>
        /// The ad server's address; null, or one without a scheme or host, keeps the built-in one.
        /// </summary>
        public System.Uri ApiEndpoint { get; set; }
        public bool CleanStart { get; set; }
        public bool DisableAshwidTracking { get; set; }
        public bool DisableBannerRefresh { get; set; }
        internal SerializationMode SerializationStrategy { get; set; } = SerializationMode.JsonCustomSerialization;
        public double? ZentezaCleverCacheSize { get; set; }
        public double? ZentezaCleverCacheExpirationInDays { get; set; }
        public ulong? MinimumDiskSpaceForInit { get; set; }
        public ulong? MinimumDiskSpaceForAd { get; set; }
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
    }
}
