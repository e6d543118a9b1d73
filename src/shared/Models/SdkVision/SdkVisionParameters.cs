/*
 * Holds the view-tracking settings from the config call, with the constants here as fallbacks when
 * a value isn't supplied. Most values are plain properties of the object. DataScienceCache,
 * however, reads and writes the namespace environment's PersistentSettings, so its value lives
 * outside the instance. ToString renders every setting on its own line for logging.
 */
using System;
using System.Collections.Generic;

namespace DraleRel.shared.Models.SdkVision
{
    /// <summary>
    /// Class that stores Sdk Vision parameters that are returned from the config call.
    /// </summary>
    internal class SdkVisionParameters
    {
        /* Default values in case they aren't returned from the config call.  These values will be used. */
        internal static List<int> k_defaultAggregateTimeWindow = new List<int> { 1, 45 };
        /// <summary>
        /// Default caps: 1000 rows kept on the device, and 100 views sent on Wifi or 50 on
        /// cellular, as the property comments below describe.
        /// </summary>
        internal const int k_defaultDeviceViewLimit = 1000;
        internal const int k_defaultWifiViewLimit = 100;
        internal const int k_defaultWwanViewLimit = 50;
        /// <summary>
        /// By default only creative details are sent, while campaign and advertiser details are
        /// held back.
        /// </summary>
        internal const bool k_defaultSendCreativeDetails = true;
        internal const bool k_defaultSendCampaignDetails = false;
        internal const bool k_defaultSendAdvertiserDetails = false;

        /// <summary>
        /// Picks the environment behind DataScienceCache, and only the one-argument constructor
        /// sets it.
        /// </summary>
        private string m_nameSpace;

        /// <summary>
        /// The file path of the current data science file.
        /// </summary>
        public string DataScienceCache
        {
            // There is no backing field: each get and set goes through InstanceManager to the
            // environment for m_nameSpace.
            get => InstanceManager.Environemnt[m_nameSpace].PersistentSettings.DataScienceCacheField;
            set => InstanceManager.Environemnt[m_nameSpace].PersistentSettings.DataScienceCacheField = value;
        }

        /// <summary>
        /// The time windows in which we aggregate views when sending to the server.
        /// The structure is the following: [<timeframe in hours>, <number of days>].  Examples: 
        /// - [ [24, 30] ] - This means within the timeframe of the last 30 days, we aggregate views based on 24 hour windows.
        /// - [ [1, 3], [24, 30] ] - This means within the timeframe of the last 3 days, we aggregate views based on 1 hour windows.  
        ///  Outside of the 3 days but within the last 30 days we aggregate views on 24 hour windows.
        /// </summary>
        public List<int> AggregateTimeWindow { get; private set; } = new List<int>();

        /// <summary>
        /// The limit of the number of records we store locally before we start pruning/deleting data.
        /// </summary>
        public int DeviceViewLimit { get; set; } = k_defaultDeviceViewLimit;

        /// <summary>
        /// The lmiit of the number of records we send to the server for Wifi connections.
        /// </summary>
        public int WifiViewLimit { get; set; } = k_defaultWifiViewLimit;

        /// <summary>
        /// The lmiit of the number of records we send to the server for Cell/Wwan connections.
        /// </summary>
        public int WwanViewLimit { get; set; } = k_defaultWwanViewLimit;

        /// <summary>
        /// If ture, we send the creative details to the server.
        /// </summary>
        public bool SendCreativeDetails { get; set; } = k_defaultSendCreativeDetails;

        /// <summary>
        /// If true, we send the campaign details to the servier.
        /// </summary>
        public bool SendCampaignDetails { get; set; } = k_defaultSendCampaignDetails;

        /// <summary>
        /// If true, we send the advertiser details to the server.
        /// </summary>
        public bool SendAdvertiserDetails { get; set; } = k_defaultSendAdvertiserDetails;

        /// <summary>
        /// AddRange copies the default values into this instance's own list, so later edits to
        /// AggregateTimeWindow leave the static default unchanged. Read in the hours-then-days form
        /// described above, the default 1, 45 means one-hour windows over the last 45 days.
        /// </summary>
        public SdkVisionParameters():base()
        {
            AggregateTimeWindow.AddRange(k_defaultAggregateTimeWindow);
        }

        /// <summary>
        /// This constructor chains to the parameterless one, so AggregateTimeWindow starts
        /// with the default windows here, while the other properties still take their defaults from their
        /// initializers.
        /// </summary>
        public SdkVisionParameters(string nameSpace) : this()
        {
            m_nameSpace = nameSpace;
        }

        public override string ToString()
        {
            // Reading DataScienceCache here goes through the environment for m_nameSpace.
            return $"Sdk Vision Parameters:{Environment.NewLine}" +
                $"Data Science Cache : {DataScienceCache}{Environment.NewLine}" +
                $"Aggregate Time Window : {string.Join(",", AggregateTimeWindow)}{Environment.NewLine}" +
                $"Device View Limit : {DeviceViewLimit}{Environment.NewLine}" +
                $"Wifi View Limit : {WifiViewLimit}{Environment.NewLine}" +
                $"WwanViewLimit : {WwanViewLimit}{Environment.NewLine}" +
                $"Send Creative Details : {SendCreativeDetails}{Environment.NewLine}" +
                $"Send Campaign Details : {SendCampaignDetails}{Environment.NewLine}" +
                $"SendAdvertiserDetails : {SendAdvertiserDetails}{Environment.NewLine}";
        }
    }
}
