/*
 * Holds the ad server endpoints, the placement list and the feature switches as plain settable
 * properties. Timing and streaming settings start from the defaults below and keep them until
 * assigned.
 */
using System;
using DraleRel.shared.Models;

namespace DraleRel
{
    class SharedConfig : ISharedConfig
    {
        
        /// <summary>
        /// Endpoints in this group default to the empty string, while EndpointLogging,
        /// EndpointCacheBust and EndpointSdkBi below start as null.
        /// </summary>
        public string EndpointNew { get; set; } = "";
        public string EndpointAds { get; set; } = "";
        public string EndpointWillPlayAd { get; set; } = "";
        public string EndpointReportAd { get; set; } = "";
        public string EndpointEarlyReward { get; set; } = "";

        /// <summary>
        /// No initializer, so Placements is null until assigned.
        /// </summary>
        public Placement[] Placements { get; set; }
        public bool ExceptionReporting { get; set; }
        public ConfigConnectionType StreamingConnection { get; set; }
        public bool EnableEarlyReward { get; set; }
        public bool OnDeviceDecisioningEnabled { get; set; }
        /// <summary>
        /// Defaults: one hour between config updates, 1000 ms for a streaming reply and 1500 ms for
        /// the streaming buffer; streaming starts enabled.
        /// </summary>
        public TimeSpan ConfigUpdateDelay { get; set; } = TimeSpan.FromHours(1);
        public TimeSpan StreamingReplyWait { get; set; } = TimeSpan.FromMilliseconds(1000);
        public TimeSpan StreamingBufferWait { get; set; } = TimeSpan.FromMilliseconds(1500);
        public bool EnableStreaming { get; set; } = true;
        /// <summary>
        /// Properties with internal setters can be assigned only from this assembly; other code can
        /// only read them.
        /// </summary>
        public bool EnableLogging { get; internal set; }
        public bool EnableCacheBusting { get; internal set; }
        public string EndpointLogging { get; internal set; }
        public bool EnableExceptionReporting { get; internal set; }
        public string EndpointCacheBust { get; internal set; }
        public string EndpointSdkBi { get; set; }
        public bool EnableCrashReporting { get; internal set; }
        public long CacheBustingInterval { get; internal set; }
        public string EndpointNostradamusODD { get; set; } = "";

    }
}
