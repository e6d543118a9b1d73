/*
 * Polls a server endpoint for withdrawn campaigns and creatives, then removes the matching cached
 * ads and their files. UpdateAfterConfigResponse has to run first: it stores the SDK controller,
 * decides IsEnabled, clamps the polling interval and starts the timer. SendCacheBustRequest queues
 * a request tagged with this instance's group, and NetManager_RequestComplete picks up the reply,
 * stores the parsed data and the persisted timestamp, then runs PerformCacheBustUsingLastResponse.
 * That pass removes files and then bundles for each listed id, recording every deleted bundle in a
 * shared history, and afterwards reports that history, reloads the affected placements and clears
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.CacheBust;
using DraleRel.utils;

namespace DraleRel.shared.Controllers._6._9.x
{
    /// <summary>
    /// Every operation goes through the environment found under m_nameSpace in InstanceManager, so
    /// one controller serves one SDK namespace.
    /// </summary>
    class CacheBusterController : LoggableBase<CacheBusterController>, ICacheBusterController
    {
        /// <summary>
        /// Lower bound in seconds for a positive polling interval, applied in GetCacheBustInterval;
        /// because it is static and writable, a change applies to every instance.
        /// </summary>
        internal static int k_cacheBustingMinimumIntervalInSeconds = 900;

        /// <summary>
        /// Target labels written into the deletion log lines, so campaign records can be told apart
        /// from creative records.
        /// </summary>
        const string k_campaign_target = "campaign";      
        const string k_creative_target = "creative";

        /// <summary>
        /// Group tag set on every cache-bust request; NetManager_RequestComplete uses it to
        /// recognise replies, and SendCacheBustRequest uses it to find a request still in flight.
        /// </summary>
        readonly string m_nsCacheBustGroup = null;

        /// <summary>
        /// Last parsed server reply; read and replaced only through the CacheBustData property, so
        /// the swap happens under m_lock.
        /// </summary>
        CacheBustData m_cacheBustData = new CacheBustData();
        /// <summary>
        /// Records of deleted bundles gathered during one pass; ReportBackOnCacheBust and
        /// ReloadBustedAds read it, and ClearCacheBustHistoryReport empties it at the end of the
        /// pass.
        /// </summary>
        CacheBustHistory m_cacheBustHistory = new CacheBustHistory();
        CacheBustTimer m_cacheBustTimer = null;

        /// <summary>
        /// Shared by the CacheBustData property and LastCacheBustTimestamp.
        /// </summary>
        object m_lock = new object();
        /// <summary>
        /// Network group for the report request sent by ReportBackOnCacheBust.
        /// </summary>
        string nsReportCacheBust = null;
        /// <summary>
        /// SDK controller supplied by UpdateAfterConfigResponse; play-state checks and
        /// non-header-bidding reloads go through it, so those paths depend on that call having
        /// happened.
        /// </summary>
        ZentezaAdController m_sdk;

        /// <summary>
        /// Within this class it is set only from configuration in UpdateAfterConfigResponse; the
        /// request and delete methods check it and only log a warning when it is false.
        /// </summary>
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Seconds between polls after clamping by GetCacheBustInterval; 0 when the config gave
        /// zero or a negative value.
        /// </summary>
        public long CacheBustingInterval { get; private set; }
        public string CacheBustingEndpoint { get; private set; }
        /// <summary>
        /// The lock guards only the reference swap; a caller that needs a stable view should copy
        /// the reference once, as PerformCacheBustUsingLastResponse does.
        /// </summary>
        public CacheBustData CacheBustData
        {
            get
            {
                lock (m_lock)
                {
                    return m_cacheBustData;
                }
            }
            set
            {
                lock (m_lock)
                {
                    m_cacheBustData = value;
                }
            }
        }

        public CacheBusterController(string nameSpace) : base(nameSpace)
        {
            // For namespace "abc" the group becomes "abc_cache_bust", which must match the Group
            // set on the outgoing request.
            m_nsCacheBustGroup = string.Format("{0}_cache_bust", m_nameSpace);
            nsReportCacheBust = DraleRel.utils.MiscUtils.GetCustomNameSpaceForDb(m_nameSpace, "_sdk_report_cache_bust");

            /// make sure we get responses for the /cache_bust endpoint
            NetworkManager netManager = InstanceManager.Environemnt[nameSpace].NetworkManager;
            // Removing before adding keeps this instance's handler attached once; the manager
            // raises RequestComplete for every group, so the handler does its own filtering.
            netManager.RequestComplete -= NetManager_RequestComplete;
            netManager.RequestComplete += NetManager_RequestComplete;

            // setup data
            m_cacheBustTimer = new CacheBustTimer(nameSpace);
        }

        void NetManager_RequestComplete(object sender, DraleRel.NetworkResult e)
        {
            // Work moves off the thread that raised the event; nothing awaits this task, so the
            // catch below is the only place its failures show up.
            Task.Run(async () =>
            {
                try
                {
                    // Replies belonging to other groups are ignored silently.
                    if (e.Group == m_nsCacheBustGroup)
                    {
                        if (!IsEnabled)
                        {
                            m_log.Error("Cache Buster can't process Request Complete because it's not enabled.");
                        }
                        else
                        {
                            if (e.Result == NetworkResultStatus.ERROR)
                            {
                                m_log.Warn(string.Format("Got error for cache_bust - {0}", e.Data));
                            }
                            else
                            {
                                m_log.Trace("Got cache_bust reply");
                                // The parsed reply replaces the previous data, and its LastUpdated
                                // is persisted so the next request sends it as
                                // request[last_cache_bust].
                                CacheBustData = CacheBustJson.ConvertJsonToData(e.Data, m_log);
                                LastCacheBustTimestamp = CacheBustData.LastUpdated;
                                await PerformCacheBustUsingLastResponse();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                }
            });
        }

        public async Task<bool> SendCacheBustRequest()
        {
            bool result = false;

            if (!IsEnabled)
                m_log.Warn("Cache Busting is disabled.  We won't send /cache_bust request.");
            else
            {
                try
                {
                    /// one request at a time
                    NetworkManager netManager = InstanceManager.Environemnt[m_nameSpace].NetworkManager;

                    // Looks up active requests in this group; a non-empty list means a poll is
                    // already pending, so no second request is queued.
                    List<string> list = await netManager.FindActiveRequestsByCidsAsync(m_nsCacheBustGroup, null);
                    if (list.Count == 0)
                    {
                        // build a request
                        NetworkRequest networkRequest = await SetupCacheBustRequest();
                        if (networkRequest != null)
                        {
                            // send our request
                            await netManager.AddRequestAsync(networkRequest, true);
                            // True only when a request was handed to the network manager; it says
                            // nothing about whether a reply arrives.
                            result = true;
                        }
                        else
                            m_log.Warn("We failed to setup a cache_bust request.");
                    }
                    else
                        m_log?.Warn("We already have a cache_bust request queued.  Don't need another one.");
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }

            return result;
        }

        async Task<NetworkRequest> SetupCacheBustRequest()
        {
            NetworkRequest result = null;
            
            // Returns null when disabled or when no endpoint is known; SendCacheBustRequest treats
            // null as a setup failure.
            if (!IsEnabled)
            {
                m_log.Warn("Can't send Cache Bust request because cache busting is not initialized.");
            }
            else if (String.IsNullOrWhiteSpace(CacheBustingEndpoint))
            {
                m_log.Warn("Can't send Cache Bust request because we don't have a cache bust endpoint from /config response.");
            }
            else
            {
                // Starts from the environment's request object and adds the standard fields, then
                // the stored timestamp, which is 0 when reading the persisted value fails.
                result = InstanceManager.Environemnt[m_nameSpace].NetworkRequest;
                CrossCuttingConcerns.JsonUtils.GetStandardData(m_nameSpace, result.Data);
                result.Data["request[last_cache_bust]"] = LastCacheBustTimestamp.ToString();
                result.UseGzip = true;
                result.Url = CacheBustingEndpoint;
                result.Method = NetworkRequestMethod.POSTJSON;
                result.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptsNormal;
                result.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                result.MaxBackoffPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForHardError;
                result.ProgressiveBackoffEnabled = true;
                // The group lets NetManager_RequestComplete claim the reply; the Cid is a fixed
                // value.
                result.Group = m_nsCacheBustGroup;
                result.ExpectedContentType = NetworkResultContentType.JSON;
                result.Cid = "1";

                // Awaited before returning, so any vision data is already in Data when the request
                // is queued.
                await InstanceManager.Environemnt[m_nameSpace].SdkVisionController.AddSdkVisionDataIfNeeded(result.Data);
            }

            return result;
        }

        async internal Task<bool> PerformCacheBustUsingLastResponse()
        {
            bool result = false;

            try
            {
                // Copies the reference once, so a reply that arrives mid-pass cannot swap the
                // lists under these loops.
                CacheBustData cacheData = CacheBustData;

                // For each id, asset files are removed first and bundles second; both steps use
                // the row's TimeStampBustEnd, so ads delivered after the withdrawal are kept.
                foreach (CacheBustDataRow campaign in cacheData.m_campaigns)
                {
                    await DeleteAssetsByCampaignId(campaign.Id, campaign.TimeStampBustEnd);
                    await DeleteByCampaignId(campaign.Id, campaign.TimeStampBustEnd);
                }

                foreach (CacheBustDataRow creative in cacheData.m_creatives)
                {
                    await DeleteAssetsByCreativeId(creative.Id, creative.TimeStampBustEnd);
                    await DeleteByCreativeId(creative.Id, creative.TimeStampBustEnd);
                }

                // Report and reload both read the history and return early when it is empty, so
                // clearing has to come after both; clearing earlier would leave nothing to report
                // or reload.
                await ReportBackOnCacheBust();

                await ReloadBustedAds();

                ClearCacheBustHistoryReport();

                // True even when nothing was deleted; false only if an exception reaches the catch
                // below.
                result = true;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }


            return result;
        }

        /// <summary>
        /// Reloads each placement that lost a bundle, once per placement. Header-bidding placements
        /// refresh bid tokens for their matching config entry, and all other placements call LoadAd
        /// on the SDK controller.
        /// </summary>
        async Task<bool> ReloadBustedAds()
        {
            bool result = false;

            try
            {
                // determine if we have records to work on
                if (!m_cacheBustHistory.HaveDataToReport())
                    return false;

                // collect the placements with deleted ads
                List<string> placementList = new List<string>();
                ConcurrentDictionary<string, AdManager> adManagerDict
                    = InstanceManager.Environemnt[m_nameSpace].AdManagers;
                ISdkTokenApiController sdkTokenApiController = InstanceManager.Environemnt[m_nameSpace].SdkTokenApiController;
                ISharedConfig configurations = InstanceManager.Environemnt[m_nameSpace].Config;

                foreach (DraleRel.shared.Models.CacheBust.CacheBustHistoryRecord record in m_cacheBustHistory.GetRecords())
                {
                    // make sure we have a placement
                    if (String.IsNullOrWhiteSpace(record.Placement))
                        m_log.Error("Trying to reload placement after cache bust, but placement is bad.");
                    else
                    {
                        // only need one reload per placement
                        if (!placementList.Contains(record.Placement))
                        {
                            m_log.Info(String.Format("Reload {0} after Cache Bust", record.Placement));

                            bool isHBEnabled = adManagerDict[record.Placement].isHeaderBidding;
                            if (isHBEnabled)
                            {
                                // Linear search by referenceId; if no config entry matches,
                                // nothing is reloaded, yet the placement is still added to
                                // placementList below.
                                Placement[] myPlacements = configurations.Placements;
                                for (int i = 0; i < myPlacements.Length; i++)
                                {
                                    Placement placement = myPlacements[i];

                                    if (placement.referenceId.Equals(record.Placement))
                                    {
                                        await sdkTokenApiController.PreCacheHBBidTokensAfterInitialization(m_sdk,
                                            new Placement[] { placement });
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                m_sdk.LoadAd(record.Placement);
                            }

                            placementList.Add(record.Placement);
                        }
                    }
                }
                // True once the loop finishes, even if no placement was actually reloaded.
                result = true;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }


            return result;
        }

        /// <summary>
        /// Sends the accumulated history as JSON to the BI endpoint from config; returns false when
        /// there is nothing to send or no URL is configured.
        /// </summary>
        async Task<bool> ReportBackOnCacheBust()
        {
            bool result = false;

            try
            {
                // determine if we have records to work on
                if (!m_cacheBustHistory.HaveDataToReport())
                    return false;   // exit since no data to report

                NetworkRequest networkRequest = InstanceManager.Environemnt[m_nameSpace].NetworkRequest;
                networkRequest.UseGzip = true;

                // set request url depends on /config
                networkRequest.Url = InstanceManager.Environemnt[m_nameSpace].Config.EndpointSdkBi;
                if (string.IsNullOrWhiteSpace(networkRequest.Url))
                {
                    m_log.Error("Trying to send a cache bust report without a Url;  something went wrong with /config");
                    return false;
                }

                // rest of our request parameters
                networkRequest.Method = NetworkRequestMethod.POSTJSON;
                // Uses the critical retry count, whereas the poll request uses the normal one.
                networkRequest.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                networkRequest.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                networkRequest.Group = nsReportCacheBust;

                // build our data request
                networkRequest.Data = CacheBustJson.ConvertDataToJson(m_cacheBustHistory, m_nameSpace);

                // add the pending request to the network queue
                await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync(networkRequest, false);

                result = true;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }


            return result;
        }

        /// <summary>
        /// Walks every placement's manager. Per placement it keeps bundles delivered at or before
        /// bustEnd that are not playing, records them, cleans them and raises availability changes.
        /// The result is true when at least one placement lost a bundle, because count tallies
        /// placements rather than bundles.
        /// </summary>
        async public Task<bool> DeleteByCampaignId(string campaignId, long bustEnd = 0)
        {
            bool result = false;

            if (!IsEnabled)
            {
                m_log.Warn("Can't delete by Campaign Id if Cache Buster is disabled.");
            }
            else if (string.IsNullOrWhiteSpace(campaignId))
            {
                m_log.Warn("Can't delete by Campaign Id if Id is empty.");
            }
            else
            {
                try
                {
                    ConcurrentDictionary<string, AdManager> adManagerDict
                        = InstanceManager.Environemnt[m_nameSpace].AdManagers;

                    int count = 0;
                    foreach (string placement in adManagerDict.Keys)
                    {
                        AdManager tempMan = adManagerDict[placement];

                        List<AdBundle> bundles = tempMan.GetAllBundlesByCampaignId(campaignId);

                        bundles = GetBundlesDeliveredBeforeBustTime(bustEnd, bundles);
                        bundles = GetBundlesThatAreNotCurrentlyPlaying(bundles, placement);

                        if (bundles.Count > 0)
                        {
                            // The history is written before cleaning, so a bundle stays recorded
                            // for the report even if CleanBundles throws.
                            RememberDeletedCampaign(bundles, campaignId, placement);
                            await tempMan.CleanBundles(bundles);
                            tempMan.FireAddAvailabilityChanges();
                            count++;
                        }
                    }

                    // return true only when something is deleted
                    result = (count > 0);
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }


            return result;
        }

        /// <summary>
        /// Example with bustEnd 1000: bundles delivered at 900 and at 1000 are kept for deletion,
        /// while one delivered at 1200 is dropped; with bustEnd 0, every bundle is kept.
        /// </summary>
        private List<AdBundle> GetBundlesDeliveredBeforeBustTime(long bustEnd, List<AdBundle> bundlesByCampaign)
        {
            List<AdBundle> result = new List<AdBundle>();
            foreach (AdBundle bundle in bundlesByCampaign)
            {
                if (!BundleLoadedAfterBust(bundle, bustEnd))
                {
                    result.Add(bundle);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Same flow as DeleteByCampaignId, but bundles are matched by creative id and creative
        /// records are written.
        /// </summary>
        async public Task<bool> DeleteByCreativeId(string creativeId, long bustEnd = 0)
        {
            bool result = false;

            if (!IsEnabled)
            {
                m_log.Warn("Can't delete by Creative Id because Cache Buster is disabled.");
            }
            else if (string.IsNullOrWhiteSpace(creativeId))
            {
                m_log.Warn("Can't delete by Creative Id if Id is empty.");
            }
            else
            {
                try
                {
                    ConcurrentDictionary<string, AdManager> adManagerDict
                        = InstanceManager.Environemnt[m_nameSpace].AdManagers;

                    int count = 0;
                    foreach (string placement in adManagerDict.Keys)
                    {
                        AdManager tempMan = adManagerDict[placement];

                        List<AdBundle> bundles = tempMan.GetAllBundlesByCreativeId(creativeId);

                        bundles = GetBundlesDeliveredBeforeBustTime(bustEnd, bundles);
                        bundles = GetBundlesThatAreNotCurrentlyPlaying(bundles, placement);

                        if (bundles.Count > 0)
                        {
                            RememberDeletedCreatives(bundles, creativeId, placement);
                            await tempMan.CleanBundles(bundles);
                            tempMan.FireAddAvailabilityChanges();
                            count++;
                        }
                    }

                    // return true only when something is deleted
                    result = (count > 0);
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }


            return result;
        }

        /// <summary>
        /// Changes and returns the given list. Only when the placement is playing does it remove
        /// the bundle whose Id equals that manager's m_lastShownBundle, and it removes at most one.
        /// </summary>
        private List<AdBundle> GetBundlesThatAreNotCurrentlyPlaying(List<AdBundle> bundles, string placement)
        {
            if (!m_sdk.IsPlaying(placement))
            {
                return bundles;
            }
            string playingBundleId = InstanceManager.Environemnt[m_nameSpace].AdManagers[placement].m_lastShownBundle;

            foreach (AdBundle bundle in bundles)
            {
                if (bundle.Id == playingBundleId)
                {
                    // Breaking right after Remove ends the foreach before it steps over the
                    // changed list, which would otherwise throw.
                    bundles.Remove(bundle);
                    m_log.Info(String.Format("Don't cache bust {0} because it is playing bundle {1}.", placement,
                        bundle.Id));
                    break;
                }
            }
            return bundles;
        }

        /// <summary>
        /// Adds one history record and one log line per bundle; a failure is logged and swallowed,
        /// so the calling deletion still goes on.
        /// </summary>
        private void RememberDeletedCreatives(List<AdBundle> bundles, string creativeId, string placement)
        {
            try
            {
                foreach (AdBundle bundle in bundles)
                {
                    m_cacheBustHistory.AddCreativeRecord(creativeId, bundle.Id, bundle.TimeStampDelivered, placement, true);
                    m_log.Info(String.Format("last_updated : {0}; Cleanup Timestamp : {1}; Target {2}; ID : {3}; Placement {4}; Event ID : {5}",
                        LastCacheBustTimestamp, MiscUtils.ConvertToTimestamp(DateTime.Now), k_creative_target, creativeId, placement, bundle.Id));
                }

            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Same as RememberDeletedCreatives, but it writes campaign records.
        /// </summary>
        private void RememberDeletedCampaign(List<AdBundle> bundles, string campaignId, string placement, long bustEnd = 0)
        {
            try
            {
                foreach(AdBundle bundle in bundles)
                {
                    m_cacheBustHistory.AddCampaignRecord(placement, campaignId, bundle.Id, bundle.TimeStampDelivered, true);
                    m_log.Info(String.Format("last_updated : {0}; Cleanup Timestamp : {1}; Target {2}; ID : {3}; Placement {4}; Event ID : {5}",
                        LastCacheBustTimestamp, MiscUtils.ConvertToTimestamp(DateTime.Now), k_campaign_target, campaignId, placement, bundle.Id));
                }
                
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Removes the cached files of matching bundles from the clever cache across all
        /// placements; only the delivery-time filter applies here, and the bundles themselves stay.
        /// The result is true whenever no exception occurred, even if nothing matched.
        /// </summary>
        async public Task<bool> DeleteAssetsByCreativeId(string creativeId, long bustEnd = 0)
        {
            bool result = false;

            if (!IsEnabled)
            {
                m_log.Warn("Can't delete Assets by Creative Id because Cache Buster is disabled.");
            }
            else if (string.IsNullOrWhiteSpace(creativeId))
            {
                m_log.Warn("Can't delete Assets by Creative Id if Id is empty.");
            }
            else
            {
                try
                {
                    ConcurrentDictionary<string, AdManager> adManagerDict
                        = InstanceManager.Environemnt[m_nameSpace].AdManagers;

                    foreach (string placement in adManagerDict.Keys)
                    {
                        AdManager tempMan = adManagerDict[placement];

                        List<AdBundle> bundles = tempMan.GetAllBundlesByCreativeId(creativeId);

                        if (bundles.Count > 0)
                        {
                            foreach (var bundle in bundles)
                            {

                                if (BundleLoadedAfterBust(bundle, bustEnd))
                                    continue;

                                /// delete clever cache
                                foreach (string resourceKey in bundle.PartsUrls.Keys)
                                {
                                    // Each PartsUrls value is handed to the clever cache
                                    // controller, which attempts the removal.
                                    await InstanceManager.Environemnt[m_nameSpace].CleverCacheController.TryToRemoveGoodFileFromCleverCache(bundle.PartsUrls[resourceKey]);
                                }
                            }
                        }

                    }

                    result = true;
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }


            return result;
        }


        /// <summary>
        /// Campaign counterpart of DeleteAssetsByCreativeId, with the same filter and the same
        /// result rule.
        /// </summary>
        async public Task<bool> DeleteAssetsByCampaignId(string campaignId, long bustEnd = 0)
        {
            bool result = false;

            if (!IsEnabled)
            {
                m_log.Warn("Can't delete Assets by Campaign Id because Cache Buster is disabled.");
            }
            else if (string.IsNullOrWhiteSpace(campaignId))
            {
                m_log.Warn("Can't delete Assets by Campaign Id if Id is empty.");
            }
            else
            {
                try
                {
                    ConcurrentDictionary<string, AdManager> adManagerDict
                        = InstanceManager.Environemnt[m_nameSpace].AdManagers;

                    foreach (string placement in adManagerDict.Keys)
                    {
                        AdManager tempMan = adManagerDict[placement];

                        List<AdBundle> bundles = tempMan.GetAllBundlesByCampaignId(campaignId);
                        if (bundles.Count > 0)
                        {
                            foreach (var bundle in bundles)
                            {

                                if (BundleLoadedAfterBust(bundle, bustEnd))
                                    continue;

                                /// delete clever cache
                                foreach (string resourceKey in bundle.PartsUrls.Keys)
                                {
                                    await InstanceManager.Environemnt[m_nameSpace].CleverCacheController.TryToRemoveGoodFileFromCleverCache(bundle.PartsUrls[resourceKey]);
                                }
                            }
                        }
                    }

                    result = true;
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }

            return result;
        }

        /// <summary>
        /// True means the bundle was delivered strictly after bustEnd and has to be spared; a
        /// bustEnd of 0 or less turns the cutoff off. Example: with bustEnd 1000, delivery at 1001
        /// gives true and delivery at 1000 gives false.
        /// </summary>
        private bool BundleLoadedAfterBust(AdBundle bundle, long bustEnd)
        {
            if (bustEnd <= 0)
                return false;

            if (bustEnd < bundle.TimeStampDelivered)
                return true;

            return false;
        }

        /// <summary>
        /// Has to run before polling or deleting: it stores the SDK controller, sets IsEnabled and
        /// the interval, and starts the timer only when enabled.
        /// </summary>
        public void UpdateAfterConfigResponse(SharedConfig nc, ZentezaAdController zentezaAd)
        {
            m_sdk = zentezaAd;
            // Enabling needs both the flag and a non-blank endpoint; the flag without an endpoint
            // leaves the feature disabled and logs an error.
            if (nc.EnableCacheBusting && !String.IsNullOrWhiteSpace(nc.EndpointCacheBust))
            {
                IsEnabled = true;
            }
            else if (!nc.EnableCacheBusting)
            {
                IsEnabled = false;
            }
            else
            {
                IsEnabled = false;
                m_log.Error("Config enabled Cache Busting, but had no endpoint!");
            }

            GetCacheBustInterval(nc);
            // The endpoint and interval are stored even when the feature is disabled.
            CacheBustingEndpoint = nc.EndpointCacheBust;

            // start our cache bust polling thread
            if (IsEnabled)
                m_cacheBustTimer.StartTimer(CacheBustingInterval);
            else
                m_log.Warn("Cache Busting was disabled by config;  we won't poll endpoint.");
        }

        /// <summary>
        /// Example: 0 or -5 gives 0, 300 is raised to 900, and 1800 stays 1800.
        /// </summary>
        void GetCacheBustInterval(SharedConfig nc)
        {
            CacheBustingInterval = nc.CacheBustingInterval;
            if (CacheBustingInterval <= 0)
                CacheBustingInterval = 0;
            else
            {
                if (CacheBustingInterval < k_cacheBustingMinimumIntervalInSeconds)
                    CacheBustingInterval = k_cacheBustingMinimumIntervalInSeconds;
            }
        }

        /// <summary>
        /// Kept in the environment's persistent settings; the getter returns 0 if reading throws,
        /// and the setter logs failures and drops the value.
        /// </summary>
        public long LastCacheBustTimestamp
        {
            get
            {
                try
                {
                    lock (m_lock)
                    {
                        var ps = InstanceManager.Environemnt[m_nameSpace].PersistentSettings;

                        return ps.LastCacheBustTimestamp;
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                    return 0;
                }
            }
            set
            {
                try
                {
                    lock (m_lock)
                    {
                        var ps = InstanceManager.Environemnt[m_nameSpace].PersistentSettings;

                        ps.LastCacheBustTimestamp = value;
                    }
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Text form of the last parsed reply, read through the locked property.
        /// </summary>
        internal string GetCacheBustDataReport()
        {
            return CacheBustData.ToString();
        }
        /// <summary>
        /// History report followed by a blank line and the current polling interval in seconds.
        /// </summary>
        internal string GetCacheBustHistoryReport()
        {
            return m_cacheBustHistory.GenerateReport() +
                Environment.NewLine +
                Environment.NewLine +
                "Cache Bust Interval: " + this.CacheBustingInterval + " seconds";
        }
        /// <summary>
        /// Called at the end of each pass, so the next pass reports and reloads only its own
        /// deletions.
        /// </summary>
        internal void ClearCacheBustHistoryReport()
        {
            m_cacheBustHistory.ClearAllRecords();
        }
    }
}
