/*
 * Holds configuration shared across the SDK: streaming connection and wait times, feature
 * switches, and placements. It also holds values taken from the configuration reply, such as
 * exception reporting, the service endpoints and the on-device decisioning switch.
 */
using System;

namespace DraleRel
{
    internal interface ISharedConfig
    {
        // Shared values
        ConfigConnectionType StreamingConnection { get; set; }
        TimeSpan ConfigUpdateDelay { get; set; }
        TimeSpan StreamingReplyWait { get; set; }
        TimeSpan StreamingBufferWait { get; set; }
        bool EnableStreaming { get; set; }
        bool EnableEarlyReward { get; set; }
        /// <summary>
        /// Placements here are Placement objects, unlike the string placements used elsewhere.
        /// </summary>
        Placement[] Placements { get; set; }

        // Configuration Reply values
        bool ExceptionReporting { get; set; }
        string EndpointNew { get; set; }
        string EndpointAds { get; set; }
        string EndpointWillPlayAd { get; set; }
        string EndpointReportAd { get; set; }
        string EndpointEarlyReward { get; set; }
        bool OnDeviceDecisioningEnabled { get; set; }
        string EndpointNostradamusODD { get; set; }
        string EndpointSdkBi { get; set; }
    }
}
