/*
 * Keeps a database-backed cache of ad bundles for one placement, and moves each bundle through the
 * State index from requested, to downloading, to playable, and out again. Ad requests, asset
 * downloads and expiry timers all go to a shared NetworkManager under group names specific to this
 * placement. Every completion comes back through NetManager_RequestComplete, which creates
 * bundles, records downloaded parts and removes expired bundles. Many entry points await m_ready,
 * which the constructor completes once the table is open. Fire-and-forget ping methods re-check
 * capacity, downloads, stale bundles and expiry, and FireAddAvailabilityChanges reports the ready
 * count to subscribers. The contributedBundles and bundlesInDelete sets keep cleanup away from
 * bundles that have been handed out or are already being deleted.
 */
namespace DraleRel
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Windows.Data.Json;
    using Windows.Security;
    using System.Net.Http;
    using Windows.Foundation;
    using Windows.Networking.Connectivity;
    using Windows.Storage;
    using Windows.Storage.FileProperties;
    using System.Threading;
    using System.Runtime.InteropServices.WindowsRuntime;
    using DraleRel.shared.CrossCuttingConcerns;
    using DraleRel.shared.Controllers;
    using DraleRel.shared.Models.Storage;
    using DraleRel.utils;

    /// <summary>
    /// One instance serves one placement in one environment ns. The limits below decide when
    /// DoWeNeedAnotherBundle asks the server for another ad.
    /// </summary>
    class AdManager
    {
        /// <summary>
        /// Set by NotifyAdIsSeen to the ID of the bundle most recently reported as seen, before its
        /// row is updated.
        /// </summary>
        internal String m_lastShownBundle;
        /// <summary>
        /// Read by CheckIfWeNeedToWaitForHbAdm. Version 0 holds availability back, version 2
        /// releases it, and version 1 depends on whether m_lastHbEventId matches the bundle.
        /// </summary>
        internal int m_lastHbVersion; // 0 for no HB yet; 1 for old HB; 2 for realtime HB
        /// <summary>
        /// Starts as the bad-event marker. While it still equals k_badHbEventId in header-bidding
        /// mode, FireAddAvailabilityChanges reports zero ads and CheckIfWeNeedToWaitForHbAdm keeps
        /// waiting.
        /// </summary>
        internal String m_lastHbEventId = Constants.k_badHbEventId;
        /// <summary>
        /// Cap on all rows in this placement's table. DoWeNeedAnotherBundle stops requesting at
        /// this total, and PingStaleBundlesAsync trims the oldest bundles outside READY so that one
        /// more fits. DoWeHaveEnoughSpaceToLoadAd lowers it to 1 when disk space runs short.
        /// </summary>
        public int MaxBundlesPerPlacement {get; set;} = 5;
        /// <summary>
        /// Outside header bidding, requesting stops once this many bundles sit in LOAD state, which
        /// means their assets are still being fetched.
        /// </summary>
        public int MaxLoadedBundles {get; set;} = 1;
        private AdFetchMode adFetch;
        public AdFetchMode AdFetch {
            get
            {
                return adFetch;
            }
            set 
            {
                adFetch = value;
            }
        }
        /// <summary>
        /// Outside header bidding, requesting stops once this many bundles are READY. With the
        /// default of 1, a single playable ad is enough.
        /// </summary>
        public int MaxReadyBundles { get; set; } = 1;
        /// <summary>
        /// IDs claimed by a running CleanBundles loop. A second caller that finds an ID here skips
        /// it, so concurrent cleanups do not delete the same folder and row twice. The code locks
        /// the set itself.
        /// </summary>
        private HashSet<string> bundlesInDelete = new HashSet<string>();
        /// <summary>
        /// IDs handed out by GetBundleToPlayAsync and not yet reported seen or bad. CleanBundles
        /// and PingBundleExpiration skip these IDs, so a bundle being played is neither deleted nor
        /// used for the expiry schedule. The code locks the set itself.
        /// </summary>
        private HashSet<string> contributedBundles = new HashSet<string>();
        private IDiagnosticLog Log;
        /// <summary>
        /// Completed once by the constructor's background start-up. It holds true when the table
        /// opened (and, after a placement change, its old bundles were cleaned) and false on
        /// failure. Awaiting it gates the calls that need m_db and m_bundlesTable.
        /// </summary>
        private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();
        private DateTime m_sleepUntil = DateTime.MinValue; // network failure will cause some cool down period where we won't try on failures for some time interval
        /// <summary>
        /// Count is the number of READY bundles when the event fires. In header-bidding mode it is
        /// forced to 0 while no valid HB event ID is known.
        /// </summary>
        public class AdAvailaibilityEvent : EventArgs
        {
            public int Count { get; set; }
            public String Placement { get; set; }
        }
        /// <summary>
        /// None stops DoWeNeedAnotherBundle from asking for ads outside header bidding. OneShot
        /// turns into None the first time FireAddAvailabilityChanges sees a ready bundle. Infinite
        /// keeps refilling up to the limits.
        /// </summary>
        public enum AdFetchMode
        {
            None = 0,
            OneShot = 1,
            Infinite = 2,
        }
        /// <summary>
        /// Unlike TryToFetchAd, this does not request new ads. After start-up succeeds it only
        /// schedules asset downloads for LOAD bundles and stale cleanup. It returns at once, and if
        /// start-up failed nothing happens; errors are logged.
        /// </summary>
        internal void TryToFetchHeaderBiddingAdAssets()
        {
            Task.Run(async () =>
            {
                if (await m_ready.Task)
                {
                    try
                    {
                        pingBundleParts();
                        pingStaleBundles();
                    }
                    catch (Exception ex)
                    {
                        this.Log.Error(ex.ToString());
                    }
                }
            });
        }

        /// <summary>
        /// Runs all four pings without awaiting m_ready itself. Each ping starts its own background
        /// task, and only PingBundleExpiration waits for start-up, so the others read m_db and the
        /// table as they stand when they run.
        /// </summary>
        internal void pingEverythingAfterInitialization()
        {
            try
            {
                pingBundle(); // 0 for immidiate ping
                pingBundleParts();
                pingStaleBundles();
                PingBundleExpiration();
            }
            catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Background fetch trigger. It waits for start-up, then may request an ad, schedules
        /// missing asset downloads and trims stale bundles. Each ping starts its own task, so they
        /// need not finish in the order they are called.
        /// </summary>
        internal void TryToFetchAd()
        {
            Task.Run(async () =>
            {
                if (await m_ready.Task)
                {
                    try
                    {
                        pingBundle(); // 0 for immidiate ping
                        pingBundleParts();
                        pingStaleBundles();
                    }
                    catch (Exception ex)
                    {
                        this.Log.Error(ex.ToString());
                    }
                }
            });
        }
        /// <summary>
        /// Created on the first add, remove or fire by GetOrCreateEventRegistrationTokenTable. It
        /// holds the AdAvailability handlers in the Windows Runtime event registration form.
        /// </summary>
        private EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>> xy;
        public event EventHandler<AdAvailaibilityEvent> AdAvailability
        {
            add { EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>>.GetOrCreateEventRegistrationTokenTable(ref xy).AddEventHandler(value); }
            remove { EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>>.GetOrCreateEventRegistrationTokenTable(ref xy).RemoveEventHandler(value); }
        }
        /// <summary>
        /// Shared per environment. Its RequestComplete fires for every group, so the handler acts
        /// only on this instance's group names.
        /// </summary>
        private NetworkManager netManager;
        private DbInstance m_db;
        private TypedDbTable<AdBundle> m_bundlesTable;
        String ns;
        internal String placement;
        /// <summary>
        /// Group names are built as ns_placement_suffix: ns "app" with placement "main" gives
        /// "app_main_ad_part". They tag requests so that counting, cancelling and completion
        /// routing stay separate for each placement.
        /// </summary>
        String nsAdPart;
        internal String nsRequestAd;
        String nsRequestMeisterAndNostradamus;
        String nsBundleExpire;
        public String EndPoint { get; set; }
        public BannerSize BannerSize { get; internal set; }
        /// <summary>
        /// In header-bidding mode the sum of pending requests, loading bundles and ready bundles
        /// must stay below this value. The constructor also derives the other three limits from it.
        /// </summary>
        public int MaxHeaderBiddingCache { get; internal set; }
        /// <summary>
        /// The same semaphore is passed to MiscUtils.ExclusiveTaskExecutionGuard by
        /// PingBundleSynchronously, pingBundleParts and NetManager_RequestComplete.
        /// </summary>
        internal SemaphoreSlim pingBundleMutex; // exclusive task guard
        /// <summary>
        /// Changes the capacity rule in DoWeNeedAnotherBundle, sets request[header_bidding] on ad
        /// requests, and can hold back availability through CheckIfWeNeedToWaitForHbAdm.
        /// </summary>
        internal bool isHeaderBidding = false;
        /// <summary>
        /// Sets up group names and limits synchronously, then opens the database on a background
        /// task and returns before it is ready. Calls that need the table go through m_ready.
        /// </summary>
        public AdManager(String ns, String placement, String endPoint = "https://config.ads.example/", AdFetchMode mode = AdFetchMode.Infinite, bool isHeaderBidding = false, int maxHeaderBiddingCache = 0)
        {
            Log = InstanceManager.Environemnt[ns].GetLogger<AdManager>();
            netManager = InstanceManager.Environemnt[ns].NetworkManager;
            // make sure we are not in some other event handler somewhere
            netManager.RequestComplete -= NetManager_RequestComplete;
            // if we are not then add it
            netManager.RequestComplete += NetManager_RequestComplete;
            EndPoint = endPoint;
            this.ns = ns;
            this.nsAdPart = ns + "_" + placement + "_ad_part";
            this.nsRequestAd = ns + "_" + placement + "_ad_request";
            this.nsRequestMeisterAndNostradamus = ns + "_" + placement + "_nostradamus";
            this.nsBundleExpire = ns + "_" + placement + "_ad_expire";
            this.placement = placement;
            this.isHeaderBidding = isHeaderBidding;
            MaxHeaderBiddingCache = maxHeaderBiddingCache;
            // Header bidding replaces the defaults. With maxHeaderBiddingCache 2 the limits become
            // 2 ready, 2 loading and 6 bundles in total; with 0, all three limits become 0.
            if (this.isHeaderBidding)
            {
                MaxReadyBundles = MaxHeaderBiddingCache;
                MaxLoadedBundles = MaxHeaderBiddingCache;
                MaxBundlesPerPlacement = 3 * MaxHeaderBiddingCache;
            }
            adFetch = mode;
            // init start
            pingBundleMutex = new SemaphoreSlim(1);
            // Start-up runs off the caller's thread. Exceptions after the database is obtained
            // complete m_ready with false instead of escaping.
            Task.Run(async () =>
            {
                m_db = await InstanceManager.Environemnt[this.ns].GetDbSafeAsync();
                try
                {
                    m_bundlesTable = InstanceManager.Environemnt[this.ns].GetTableSafe<AdBundle>(placement, true);
                    // do someting if placement has changed
                    if (InstanceManager.Environemnt[this.ns].ConfigController.DidPlacementChangeInLastConfig(placement))
                    {
                        // When the config reports that this placement changed, every cached bundle
                        // for it is discarded before m_ready completes.
                        var oldBundles = await GetAllBundles(null);
                        if (oldBundles != null && oldBundles.Count > 0)
                        {
                            await CleanBundles(oldBundles);
                        }
                    }
                    // Set only after the cleanup above, so awaiting callers see a table that no
                    // longer holds bundles from the old placement.
                    m_ready.SetResult(true);
                }
                catch (Exception ex)
                {
                    // A failed start-up completes m_ready with false. Awaiting methods then return
                    // early or throw InvalidOperationException.
                    m_ready.SetResult(false);
                    this.Log.Fatal(placement + " startup", ex);
                }
            });

            // init end
        }

        /// <summary>
        /// Order matters. Unsubscribing first keeps late completions from being handled. Setting
        /// AdFetch to None stops refills outside header bidding. Cancelling the four request groups
        /// drops queued work. Only then are the bundles and their files deleted.
        /// </summary>
        public async Task ShutdownAndCleanup()
        {
            // make sure we are not in some other event handler somewhere
            netManager.RequestComplete -= NetManager_RequestComplete;
            AdFetch = AdFetchMode.None;
            // cancell all outgouing requests
            await netManager.CancelNewRequestByGroup(nsAdPart, DateTime.Now);
            await netManager.CancelNewRequestByGroup(nsRequestAd, DateTime.Now);
            await netManager.CancelNewRequestByGroup(nsBundleExpire, DateTime.Now);
            await netManager.CancelNewRequestByGroup(nsRequestMeisterAndNostradamus, DateTime.Now);
            await DeleteAllBundles();
        }
        /// <summary>
        /// Awaits start-up without checking its result. It then removes every bundle (except
        /// handed-out ones, which CleanBundles skips) and fires availability so listeners see the
        /// new ready count. Returns false only when an exception reaches the catch.
        /// </summary>
        public async Task<bool> DeleteAllBundles()
        {
            try
            {
                await m_ready.Task;
                List<AdBundle> dust = null;
                dust = await GetAllBundles(dust);
                if (dust != null && dust.Count > 0)
                {
                    await CleanBundles(dust);
                }
                this.FireAddAvailabilityChanges();
                return true;
            }
            catch(Exception ex)
            {
                this.Log.Error(ex.ToString());
            }
            return false;
        }
        /// <summary>
        /// Returns every row of the State index, oldest ReceivedAt first, or the passed-in list
        /// untouched when the table is empty or the read fails. count starts as the table size and
        /// is clipped to the query result: a table count of 4 with 4 rows returned yields all 4.
        /// </summary>
        private async Task<List<AdBundle>> GetAllBundles(List<AdBundle> dust)
        {
            await m_db.BulkReadAsync(() =>
            {
                try
                {
                    var count = this.m_bundlesTable.Count();
                    this.Log.Trace(placement + " getting all bundles");
                    if (count > 0)
                    {
                        var allBundles = (from item in this.m_bundlesTable.IndexQuery<AdBundleState>("State")
                                          select item).ToList();
                        allBundles.Sort(compareByReceiveTime);
                        if (count > allBundles.Count) count = allBundles.Count;
                        dust = allBundles.GetRange(0, count);
                    }
                }
                catch (Exception ex)
                {
                    this.Log.Error("Getting all bundles", ex);
                }
            });
            return dust;
        }
        /// <summary>
        /// True when at least one bundle is READY. It throws instead of answering false when
        /// start-up failed, so callers can tell a broken initialization from an empty cache.
        /// </summary>
        public async Task<bool> isAdAvailableAsync()
        {
            if (await m_ready.Task)
            {
                return await this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).CountAsync() > 0;
            }
            else
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }
        }
        /// <summary>
        /// Persists a bundle built straight from a realtime HB reply, keeping the whole reply as
        /// RequestAd together with its bid token and delivery timestamp. It blocks on the database
        /// write, starts no downloads, fires no availability, and returns false if building or
        /// saving throws.
        /// </summary>
        internal bool CreateRealtimeHeaderBiddingAdBundleFromMarkup(JsonObject reply)
        {
            AdBundle ad;
            try
            {
                ad = AdBundleLoader.CreateAdBundle(reply, "zenteza_local");
                ad.RequestAd = reply.Stringify();
                ad.BidToken = JsonUtils.GetStringValue(reply, "bid_token", Log);
                ad.TimeStampDelivered = GetTimeStampDelivered(reply, Log);

                m_db.BulkWriteAsync(() =>
                {
                    this.Log.Warn(string.Format("{0} persist new REALTIME Bundle with Bundle ID = {1}", placement, ad.Id));
                    this.m_bundlesTable.Save(ad);
                }).GetAwaiter().GetResult();
                return true;
            }catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
                return false;
            } 
        }
        /// <summary>
        /// Synchronous despite its name: true only when a READY bundle's Id equals eventId. It does
        /// not wait for start-up, and any exception, including a query made before the table
        /// exists, yields false.
        /// </summary>
        public bool isHeaderBiddingAdAvailableAsync(String eventId)
        {
            try
            {
                if (!String.IsNullOrWhiteSpace(eventId))
                {
                    var loadsResult = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).ToList();
                    foreach (AdBundle tempAd in loadsResult)
                    {
                        if (eventId.Equals(tempAd.Id))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
                return false;
            }

        }
        /// <summary>
        /// Picks a READY bundle, either the one whose Id equals eventId or any one when eventId is
        /// blank, records it in contributedBundles, then checks its files on disk. A good bundle is
        /// returned. A corrupt one is released, every READY bundle is marked bad, and null is
        /// returned. Throws when start-up failed.
        /// </summary>
        public async Task<AdBundle> GetBundleToPlayAsync(String eventId = null)
        {
            if (await m_ready.Task)
            {
                AdBundle bundle = null;
                var keepTrying = true;
                try
                {
                    // Each path that does not return clears keepTrying, so the body runs once.
                    while (keepTrying)
                    {
                        await this.m_db.BulkReadAsync(() =>
                        {
                            try
                            {
                                // first, take bundles that are already Ready
                                var s = new List<AdBundle>();
                                // If we are looking for a specific placement with eventid
                                // Lets get this particular event id
                                if (!String.IsNullOrWhiteSpace(eventId))
                                {
                                    var loadsResult = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).ToList();
                                    foreach (AdBundle tempAd in loadsResult)
                                    {
                                        if (eventId.Equals(tempAd.Id))
                                        {
                                            s = new List<AdBundle>();
                                            s.Add(tempAd);
                                            break;
                                        }
                                    }
                                }
                                // Else just get any of the placement as like normal   
                                else
                                {
                                    // Take(1) picks whichever READY row the index yields first.
                                    s = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Take(1).ToList();
                                }
                                // Throwing here lands in the catch below, which ends the loop with
                                // bundle still null. The parts check that follows then fails, and
                                // the outer catch returns null.
                                if (s.Count == 0)
                                    throw new InvalidOperationException("Bundle requested when no one is ready to play");
                                bundle = s[0];
                                // Recorded before the file check, so CleanBundles skips this
                                // bundle from now until NotifyAdIsSeen or NotifyAdIsBad releases
                                // it.
                                lock (contributedBundles)
                                {
                                    contributedBundles.Add(bundle.Id);
                                }
                            }
                            catch (Exception ex)
                            {
                                this.Log?.Error(ex.ToString());
                                keepTrying = false;
                            }
                        });
                       
                        // Verifies every part listed in PartsReady through isPartGoodById, outside
                        // the database read.
                        var partsGood = await IsBundlePartsGood(bundle);
                        if (partsGood)
                        {
                            return bundle;
                        }
                        keepTrying = false;
                        this.Log.Warn(String.Format("{0} got corrupted ad bundle, will try another", placement));
                        lock (contributedBundles)
                        {
                            contributedBundles.Remove(bundle.Id);
                        }
                        // Marks every READY bundle bad, not only this one. NotifyAdIsBad then
                        // triggers cleanup and a new ad request for each of them.
                        await this.MarkBundlesAsBad();
                        this.FireAddAvailabilityChanges();
                    }
                }
                catch(Exception ex)
                {
                    this.Log?.Error(ex.ToString());
                }
                return null;
            }
            else
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }
        }
		/// <summary>
		/// Serialises every bundle above NEW into an "adBundles" array. A placement without such
		/// bundles gives an empty array.
		/// </summary>
		public JsonObject DumpContent()
        {
            var ret = new JsonObject();
            var allBundles = GetAllBundles();
            JsonArray b = new JsonArray();
            foreach (var bundle in allBundles)
            {
                b.Add(bundle.ToJsonObject());
            }
            ret.Add("adBundles", b); // we can return empty list
            return ret;
        }

        /// <summary>
        /// A blank campaignId returns all bundles unfiltered. Otherwise a prefix match is used, so
        /// "12" matches both "12|..." and "123|...".
        /// </summary>
        public List<AdBundle> GetAllBundlesByCampaignId(string campaignId)
        {
            List<AdBundle> matchingBundles = new List<AdBundle>();
            var allBundles = GetAllBundles();
            if (String.IsNullOrWhiteSpace(campaignId))
            {
                return allBundles;
            }
            if (allBundles == null)
            {
                return matchingBundles;
            }
            foreach (var bundle in allBundles)
            {
                if(bundle.Campaign.StartsWith(campaignId))
                {
                    matchingBundles.Add(bundle);
                }
            }
            return matchingBundles;
        }

        /// <summary>
        /// Matches the creative ID as a pipe-delimited field inside Campaign: "7" matches "c|7|x"
        /// but not "c|77|x". A blank ID returns all bundles.
        /// </summary>
        internal List<AdBundle> GetAllBundlesByCreativeId(string creativeId)
        {
            List<AdBundle> matchingBundles = new List<AdBundle>();
            var allBundles = GetAllBundles();
            if (String.IsNullOrWhiteSpace(creativeId))
            {
                return allBundles;
            }
            if (allBundles == null)
            {
                return matchingBundles;
            }
            foreach (var bundle in allBundles)
            {
                if (bundle.Campaign.Contains(string.Format("|{0}|", creativeId)))
                {
                    matchingBundles.Add(bundle);
                }
            }

            return matchingBundles;
        }
        /// <summary>
        /// The parameter, not the placement field, is printed in the header line. Each bundle above
        /// NEW follows with its state, timing, part URLs, ready parts and template settings.
        /// </summary>
        public String ReportContent(string placement)
        {
            var stringBuilder = new StringBuilder();
            var allBundles = GetAllBundles();
            if (allBundles == null)
            {
                return "No Bundles Loaded";
            }
            stringBuilder.AppendLine(string.Format("\tNumber of downloaded Creatives (\"Bundles\") for Placement {1}: {0}", allBundles.Count, placement));
            foreach (var bundle in allBundles)
            {
                stringBuilder.AppendLine(string.Format("\tEvent ID: {0}; AdType: {1}", bundle.Id, bundle.AdType));
                stringBuilder.AppendLine(string.Format("\t\tCampaign: {0};", bundle.Campaign));
                stringBuilder.AppendLine(string.Format("\t\tLocal Cache Folder: {0};", bundle.LocalCacheFolderName));
                stringBuilder.AppendLine(string.Format("\t\tBid Token: {0}", bundle.BidToken));
                stringBuilder.AppendLine(string.Format("\t\tTimestamp Delivered: {0}", bundle.TimeStampDelivered));
                stringBuilder.AppendLine(string.Format("\t\tStatus: {0}; Best Before: {1}; Received At: {2}; Ready In {3};", bundle.Status, bundle.BestBefore, bundle.ReceivedAt, bundle.ReadyIn));
                stringBuilder.AppendLine("\t\tParts Urls:");
                foreach (var partUrlKey in bundle.PartsUrls.Keys)
                {
                    stringBuilder.AppendLine(string.Format("\t\t\t{0}: {1};", partUrlKey, bundle.PartsUrls[partUrlKey]));
                }
                stringBuilder.AppendLine("\t\tParts that are Ready:");
                foreach (var partKey in bundle.PartsReady.Keys)
                {
                    stringBuilder.AppendLine(string.Format("\t\t\t{0}: {1};", partKey, bundle.PartsReady[partKey]));
                }
                stringBuilder.AppendLine("\t\tTemplate Settings Map:");
                foreach (var templateKey in bundle.TemplateSettingMap.Keys)
                {
                    stringBuilder.AppendLine(string.Format("\t\t\t{0}: {1};", templateKey, bundle.TemplateSettingMap[templateKey]));
                }
                stringBuilder.AppendLine();
            }
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Synchronous read of the bundles above NEW in the State index, without sorting.
        /// DumpContent, both lookup helpers, ReportContent and HasBundleExpired build on it.
        /// </summary>
        internal List<AdBundle> GetAllBundles()
        {
            List<AdBundle> allBundles = null;
            m_db.BulkRead(() =>
            {
                allBundles =
                    (from item in this.m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.NEW, true) // greater than NEW
                     select item).ToList();
            });
            return allBundles;
        }
        /// <summary>
        /// Marks a bundle BAD and removes it from contributedBundles so cleanup may delete it. It
        /// then schedules expiry recalculation, stale cleanup (which collects BAD bundles) and a
        /// fresh ad request. An unknown ID leaves the table unchanged but still triggers the pings.
        /// </summary>
        public async Task NotifyAdIsBad(String bundleId)
        {
            // Force to wait for initialization as there is a corner scenario, when ad is expired even before `ready` for initialization is complete
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }
            try
            {
                await m_db.BulkWriteAsync(() =>
                {
                    var ad = m_bundlesTable.LoadByKey<string>(bundleId);
                    // Do not mark bad the bad again when it's resetting its sleep status
                    if (ad != null && ad.Status != AdBundleState.BAD)
                    {
                        ad.Status = AdBundleState.BAD;
                        m_bundlesTable.Save(ad);
                        m_bundlesTable.Flush();
                    }
                });
                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundleId))
                    {
                        contributedBundles.Remove(bundleId);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log.Fatal(String.Format("{0} can't mark bundle seen", placement), ex);
            }
            // These pings run even when marking failed, because the exception is caught above.
            PingBundleExpiration();
            pingStaleBundles();
            pingBundle();
        }
        /// <summary>
        /// Records the bundle as the last one shown and sets it SEEN, which takes it out of READY
        /// counts. Removing it from contributedBundles lets stale cleanup delete it later. A
        /// failing write is logged as fatal, and the pings still run.
        /// </summary>
        public async Task NotifyAdIsSeen(String bundleId)
        {
            // Force to wait for initialization as there is a corner scenario, when ad is expired even before `ready` for initialization is complete
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }
            try
            {
                this.m_lastShownBundle = bundleId;
                await m_db.BulkWriteAsync(() =>
                {
                    var ad = this.m_bundlesTable.LoadByKey<string>(bundleId);
                    ad.Status = AdBundleState.SEEN;
                    this.m_bundlesTable.Save(ad);
                });
                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundleId))
                    {
                        contributedBundles.Remove(bundleId);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log.Fatal(String.Format("{0} can't mark bundle seen", placement), ex);
            }
            PingBundleExpiration(); // ensure it's updated, bundle is part of placement so no need to update exiration after
            pingStaleBundles();
            pingBundle(); // move to immidiate ing
        }
        /// <summary>
        /// Moves BestBefore a minute into the past and asks PingBundleExpiration to fire at once.
        /// The resulting nsBundleExpire completion then deletes every bundle past its BestBefore.
        /// </summary>
        public async Task ExpireAdForTesting(String bundleId)
        {
            if (!await m_ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }
            try
            {
                await m_db.BulkWriteAsync(() =>
                {
                    var ad = this.m_bundlesTable.LoadByKey<string>(bundleId);
                    if (ad != null)
                    {
                        ad.BestBefore = DateTime.Now.AddMinutes(-1);
                        this.m_bundlesTable.Save(ad);
                    }
                });
                // Passing now moves a pending later check to now, or queues a check for now if
                // none is pending.
                this.PingBundleExpiration(DateTime.Now);
            }
            catch (Exception ex)
            {
                this.Log.Fatal(String.Format("{0} can't mark bundle expired", placement), ex);
            }
        }
        /// <summary>
        /// Sorts oldest ReceivedAt first: lhs received at 10:00:05 and rhs at 10:00:00 give diff 5
        /// and result 1. Null arguments and any exception compare as equal, so a sort never throws
        /// from here.
        /// </summary>
        static int compareByReceiveTime(AdBundle lhs, AdBundle rhs)
        {
            try
            {
                if (lhs == null || rhs == null)
                {
                    return 0;
                }
                double diff = (lhs.ReceivedAt - rhs.ReceivedAt).TotalSeconds;
                if (diff == 0)
                {
                    return 0;
                }
                else if (diff < 0)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
        /// <summary>
        /// Counts callers inside the selection phase of PingStaleBundlesAsync. A third concurrent
        /// caller returns at once.
        /// </summary>
        int m_pingStaleBundlesReEntrant;
        private void pingStaleBundles()
        {
            Task.Run(async () =>
            {
                await PingStaleBundlesAsync();
            });
        }
        /// <summary>
        /// Chooses bundles to delete, then deletes them and requests a replacement. Over capacity
        /// it removes the oldest bundles outside READY; within capacity it removes BAD ones. The
        /// counter is released inside the read, so only selection, not deletion, is limited to two
        /// callers.
        /// </summary>
        public async Task PingStaleBundlesAsync()
        {
            Interlocked.Increment(ref m_pingStaleBundlesReEntrant);
            if (m_pingStaleBundlesReEntrant > 2)
            {
                Interlocked.Decrement(ref m_pingStaleBundlesReEntrant);
                await Task.CompletedTask; // we have 1st onw down there, this one is useless
                return;
            }
            List<AdBundle> dust = null;
            await m_db.BulkReadAsync(() =>
            {
                try
                {
                    // This is the surplus that leaves room for one more bundle. With
                    // MaxBundlesPerPlacement 5 and 6 rows, stale is 2; with 4 rows it is 0 and the
                    // BAD branch runs.
                    var stale = this.m_bundlesTable.Count() - this.MaxBundlesPerPlacement + 1;
                    this.Log.Trace(placement + " has stale bundles? Answer = " + (stale > 0));
                    if (stale > 0)
                    {
                        var unlockedLoads = (from item in this.m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.READY, false) // greater than don't take ready
                                             select item).ToList();
                        unlockedLoads.Sort(compareByReceiveTime);
                        // With 3 unlocked bundles and stale 2, the two oldest go. With 2 unlocked,
                        // stale drops to 1 so one stays. With none unlocked it becomes -1 and
                        // nothing is selected.
                        if (stale >= unlockedLoads.Count)
                            stale = unlockedLoads.Count-1; // we do not want to get rid of all unlocked bundles
                        if (stale >= 0)
                        {
                            dust = unlockedLoads.GetRange(0, stale);
                        }
                    }
                    else
                    {
                        var bad = (from item in this.m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.BAD, true) // greater or equal BAD
                                   select item).ToList();
                        dust = bad;
                    }
                }
                catch (Exception ex)
                {
                    this.Log.Error("PingStaleBundles Async", ex);
                }
                finally
                {
                    Interlocked.Decrement(ref m_pingStaleBundlesReEntrant);
                }
            });
            if (dust != null && dust.Count > 0)
            {
                try
                {
                await CleanBundles(dust);
                pingBundle(); //0 for immidieate ping
                }catch(Exception e)
                {
                    this.Log.Error("pingstalebundles", e);
                }
            }
        }
        /// <summary>
        /// Checks every ready part even after a failure, so each corrupt file is also removed from
        /// the clever cache. A bundle with no ready parts counts as good.
        /// </summary>
        private async Task<bool> IsBundlePartsGood(AdBundle ad)
        {
            var badParts = new List<String>();
            foreach (var partid in ad.PartsReady.Keys)
            {
                var good = await this.isPartGoodById(ad, partid);
                if (!good)
                {
                    badParts.Add(partid);
                }
            }
            if (badParts.Count == 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// An unchanged modified date is accepted without hashing; only a changed date leads to an
        /// MD5 comparison. A mismatch removes the file from the clever cache and throws. Any
        /// exception, such as a missing file or a missing dictionary key, returns false after a
        /// warning.
        /// </summary>
        private async Task<bool> isPartGoodById(AdBundle ad, String partid)
        {
            try
            {
                var iofile = await ZentezaFileHandle.GetFileFromApplicationUri(new Uri(ad.PartsReady[partid]));
                var date = await iofile.GetDateModified();
                if (date != ad.PartsDate[partid])
                {
                    var md5 = await iofile.GetMD5Hash();
                    if (ad.PartsMD5[partid] != md5)
                    {
                        await  InstanceManager.Environemnt[ns].CleverCacheController.TryToRemoveBadFileFromCleverCache(iofile.Path);
                        throw new InvalidDataException("Corrupted file");
                    }
                }
            }
            catch(Exception ex)
            {
                this.Log.Warn(String.Format("{0} corrupted bundle detected {1}", placement, ad.Id), ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Deletes each bundle's files and table row. It skips nulls, bundles handed out for
        /// playing, and bundles another call is already deleting. An error on one bundle is logged
        /// and the loop moves on, and the bundlesInDelete claim is released either way.
        /// </summary>
        internal async Task CleanBundles(List<AdBundle> dust)
        {
            foreach (var ad in dust)
            {
                if (ad == null)
                {
                    continue;
                }
                lock (contributedBundles)
                {
                    //if the bundle has already been contributed, that i we have done all stages of cleaning it, then just return
                    if (contributedBundles.Contains(ad.Id))
                    {
                        continue;
                    }
                }

                lock (bundlesInDelete)
                {
                    if (bundlesInDelete.Contains(ad.Id))
                        continue;
                    else
                        bundlesInDelete.Add(ad.Id);
                }

                try
                {
                    // Deleting the bundle folder removes all its parts at once. If the folder is
                    // missing, each recorded ready part URI is deleted one by one instead, and
                    // missing files are only logged.
                    var folderMissing = false;
                    try
                    {
                        await DraleRel.shared.CrossCuttingConcerns.LocalStorage.DeleteFolderInRelativeFolder(ns, ad.LocalCacheFolderName, Log);
                    }
                    catch (FileNotFoundException)
                    {
                        folderMissing = true;
                    }
                    if (folderMissing)
                    {
                        foreach (var localPath in ad.PartsReady.Values)
                        {
                            this.Log.Trace(placement + " going to delete part " + localPath);
                            try
                            {
                                await DraleRel.shared.CrossCuttingConcerns.LocalStorage.DeleteFileByUri(localPath);
                            }
                            catch (FileNotFoundException)
                            {
                                this.Log.Error(placement + " missing file to delete " + localPath);
                                continue;
                            }
                            catch (Exception ex)
                            {
                                this.Log.Error(placement + " error deleting file", ex);
                                continue;
                            }
                        }
                    }
                    //delete the record from SQLite table
                    await this.m_bundlesTable.DeleteByKeyAsync(ad.Id);
                }
                catch (Exception e)
                {
                    this.Log.Error(placement + " error deleting bundle", e);
                }
                // Released after the row deletion has been attempted, so a later cleanup can pick
                // the bundle up again only once this one is done with it.
                lock (bundlesInDelete)
                {
                    bundlesInDelete.Remove(ad.Id);
                }
            }
        }
        /// <summary>
        /// Counts READY bundles, switches OneShot to None once any exist, and raises AdAvailability
        /// with that count. In header-bidding mode the count is reported as 0 while m_lastHbEventId
        /// is still the bad marker. Handler exceptions are logged, not rethrown.
        /// </summary>
        public void FireAddAvailabilityChanges()
        {
            try
            {
                int count = 0;
                m_db.BulkRead(() =>
                {
                    count = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();
                    if (count > 0 && AdFetch == AdFetchMode.OneShot)
                    {
                        AdFetch = AdFetchMode.None;
                    }
                    this.Log.Trace(String.Format("{0} firing {1} ads available", placement, count));
                });
                // InvocationList is null when no handler is registered, hence the null-conditional
                // invoke.
                var handler = EventRegistrationTokenTable<EventHandler<AdAvailaibilityEvent>>.GetOrCreateEventRegistrationTokenTable(ref xy).InvocationList;
                if (isHeaderBidding && Constants.k_badHbEventId.Equals(m_lastHbEventId))
                {
                    count = 0;
                }
                handler?.Invoke(this, new AdAvailaibilityEvent() { Count = count, Placement = placement });
            }
            catch (Exception ex)
            {
                this.Log.Warn(String.Format("{0} error in AdAvailability handler", placement), ex);
            }
        }
        /// <summary>
        /// Lets one PingBundleSynchronously run while one more waits. Later callers return at once,
        /// because the waiting call will see the latest state.
        /// </summary>
        private int m_pingBundleReentrant;
        /// <summary>
        /// Fire-and-forget wrapper. A sleep value delays the ad request itself, not the capacity
        /// check.
        /// </summary>
        private void pingBundle(TimeSpan? sleep = null)
        {
            _ = Task.Run(async () =>
            {
                await PingBundleSynchronously(sleep);
            });       
        }
        /// <summary>
        /// Runs under the shared guard. It checks disk space, resumes netManager, asks
        /// DoWeNeedAnotherBundle whether another ad is needed, and if so builds an ad request and
        /// queues it now or after sleep. Outside header bidding no second request is sent while one
        /// is active; SleepUntil takes that request's schedule instead.
        /// </summary>
        internal async Task PingBundleSynchronously(TimeSpan? sleep = null)
        {
            Interlocked.Increment(ref m_pingBundleReentrant);
            if (m_pingBundleReentrant > 2)
            {
                Interlocked.Decrement(ref m_pingBundleReentrant);
                await Task.CompletedTask; // we have 1st onw down there, this one is useless
                return;
            }
            await MiscUtils.ExclusiveTaskExecutionGuard(pingBundleMutex, async () => {
                try
                {
                    // When space is short, netManager is paused and availability is re-reported so
                    // listeners get the current count.
                    if (!await this.DoWeHaveEnoughSpaceToLoadAd())
                    {
                        this.Log.Fatal(String.Format("There is not enough file system space on this device to request an ad for Placement {0}.", placement));
                        this.netManager.Pause();
                        this.FireAddAvailabilityChanges();
                        return true;
                    }

                    this.netManager.Resume();

                    var needToSendMore = false;
                    var activeRequestCount = 0;

                    // Counted before the database read and passed in, so header bidding can add
                    // pending requests to its tally.
                    activeRequestCount = (await netManager.FindActiveRequestsByCidsAsync(nsRequestAd, null, null)).Count;
                    await m_db.BulkReadAsync(() =>
                    {
                        needToSendMore = DoWeNeedAnotherBundle(activeRequestCount);
                    });

                    if (needToSendMore)
                    {
                        // Header bidding may queue a request while others are pending, because its
                        // limit already counts pending requests.
                        if (activeRequestCount == 0 || isHeaderBidding)
                        {
                            var req = SetupLoadAdRequest();

                            // check if it's a banner ad and we have size for it
                            // if the size is not defined return and we're done until the callback (later on it will retrigger itself)
                            if (ItsABannerAdAndWeDontHaveSizeFromPublisherYet())
                            {
                                this.Log.Warn(String.Format("Can't load Banner Ad {0} because publisher hasn't specified a size yet", placement));
                                return false;
                            }

                            // check if it's a banner ad
                            // if it's banner append the size so we can get a good ad back
                            AddBannerSizeIfNeeded(req.Data);

                            // With a sleep, SleepUntil and req.When both move to now plus sleep,
                            // and listeners are told at once, while IsSleeping now returns true. A
                            // detached task waits out the sleep before adding SDK vision data and
                            // queuing the request: with sleep 30 s, the request goes out about 30
                            // s later.
                            if (sleep != null)
                            {
                                SleepUntil = req.When = DateTime.Now + (TimeSpan)sleep;
                                this.Log.Trace(String.Format("{0} postponing request ad to {1} seconds", placement, ((TimeSpan)sleep).TotalSeconds));
                                FireAddAvailabilityChanges();
                                _ = Task.Run(async () =>
                                {
                                    try
                                    {
                                        await Task.Delay((TimeSpan)sleep);
                                        await InstanceManager.Environemnt[ns].SdkVisionController.AddSdkVisionDataIfNeeded(req.Data);
                                        await netManager.AddRequestAsync(req, true);
                                    }
                                    catch (Exception e)
                                    {
                                        Log?.Exception(e);
                                    }
                                });
                                return false;
                            }

                            await InstanceManager.Environemnt[ns].SdkVisionController.AddSdkVisionDataIfNeeded(req.Data);
                            await netManager.AddRequestAsync(req, true);
                        }
                        else
                        {
                            this.Log.Trace(String.Format("{0} there are active ad requests, waiting for completion", placement));
                            // Outside header bidding, with a request in flight, SleepUntil takes
                            // the first time the manager has scheduled for this group, if there is
                            // one.
                            var delays = await netManager.FindActiveRequestScheduleByGroup(nsRequestAd);
                            if (delays.Count > 0)
                            {
                                SleepUntil = delays[0];
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Log.Error(placement + " pingBundle", ex);
                }
                finally
                {
                    // The decrement happens inside the guarded task, so a caller waiting on the
                    // guard still counts toward the limit of two.
                    Interlocked.Decrement(ref m_pingBundleReentrant);
                }
                return true;
            });
        }
        /// <summary>
        /// Runs inside a database read. Outside header bidding all four conditions must hold; with
        /// the defaults 5/1/1, one READY bundle already stops requests. Header bidding ignores
        /// those limits and AdFetch and uses one sum. Example: cache 3, activeRequestCount 1, the
        /// same request found again as newCount 1, no LOAD and 1 READY give 3, so no more are
        /// requested.
        /// </summary>
        private bool DoWeNeedAnotherBundle(int activeRequestCount = 0)
        {
            bool needToSendMore;
            int total = 0;
            int readyCount = 0;
            int loadCount = 0;
            int newCount = 0;
            total  = m_bundlesTable.Count();
            readyCount = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();
            loadCount = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD).Count();
            newCount = netManager.FindActiveRequestsByCidsAsync(nsRequestAd, null, null).GetAwaiter().GetResult().Count;
            needToSendMore = total < MaxBundlesPerPlacement && loadCount < MaxLoadedBundles && readyCount < MaxReadyBundles && AdFetch != AdFetchMode.None ; // we fit in cache
            if (isHeaderBidding)
            {
                needToSendMore = activeRequestCount + newCount + loadCount + readyCount < MaxHeaderBiddingCache;
                this.Log.Info(String.Format("HEADER BIDDING needToSendMore {0}; newCount {1} loadCount {2} readyCount {3}; Pending Count {4}; placement {5} ", needToSendMore, newCount, loadCount, readyCount, activeRequestCount, placement));

            }        
            this.Log.Trace(String.Format("pingBundle() for Placement {0} have {1} total bundles, {2} ready bundles, {3} loading bundles. Get more ads? Answer = {4}", placement, total, readyCount, loadCount, needToSendMore));
            return needToSendMore;
        }
        /// <summary>
        /// Builds a gzip POST JSON ad request from the standard data, the placement and the
        /// header_bidding flag written as "true" or "false", with progressive backoff from the
        /// environment's retry settings. Group nsRequestAd routes the reply to
        /// NetManager_RequestComplete and lets the request counts find it.
        /// </summary>
        NetworkRequest SetupLoadAdRequest()
        {
            var req = InstanceManager.Environemnt[ns].NetworkRequest;
            // fill http reequest parameters
            JsonUtils.GetStandardData(ns, req.Data);
            req.Data.Merge(MiscUtils.AddRequestPlacement(placement));

            req.Data["request[header_bidding]"] = JsonValue.CreateBooleanValue(isHeaderBidding).Stringify();

            req.UseGzip = true;
            req.Url = InstanceManager.Environemnt[ns].Config.EndpointAds;
            req.Method = NetworkRequestMethod.POSTJSON;
            req.RetryCount = InstanceManager.Environemnt[ns].RetryAttemptsImportant;
            req.RetryPeriod = InstanceManager.Environemnt[ns].DelayForBackoff;
            req.MaxBackoffPeriod = InstanceManager.Environemnt[ns].DelayForHardError;
            req.ProgressiveBackoffEnabled = true;       
            req.Group = this.nsRequestAd;
            req.ExpectedContentType = NetworkResultContentType.JSON;
            req.Cid = "1";
            return req;
        }
        // if the placement is a banner and we don't have a size yet return true
        private bool ItsABannerAdAndWeDontHaveSizeFromPublisherYet()
        {
            try
            {
            // Only placements listed as banners need a size. The current BannerSize comes first;
            // failing that, the last size persisted for this placement is used and adopted for
            // later requests. An exception gives false, so the request goes ahead without a size.
            if (InstanceManager.Environemnt[ns].SkinnyBannerController.GetBannerPlacements().Contains(placement))
            {
                if (this.BannerSize != BannerSize.Unknown) 
                {
                    return false;
                }
                BannerSize bannerSize = InstanceManager.Environemnt[ns].PersistentSettings.GetCleverCacheLastLoadedSize(placement);
                if (bannerSize != BannerSize.Unknown) 
                {
                    this.BannerSize = bannerSize;
                    return false;
                }
                return true; //  it's a banner but we don't have a size, wait
            }
            return false; // it's not a banner so we need to do nothing
            }catch(Exception e)
            {
                Log.Error(e.ToString());
                return false;
            }
        }
        /// <summary>
        /// Adds request[ad_size] only for the four sizes that ConvertBannerEnumToString names. Any
        /// other value, InvalidBanner included, leaves data untouched.
        /// </summary>
        private void AddBannerSizeIfNeeded(Dictionary<string, string> data)
        {
            try
            {
                String adSize = ConvertBannerEnumToString(this.BannerSize);
                // Lets make sure that the banner size is not empty or null before adding it
                if (String.IsNullOrWhiteSpace(adSize))
                {
                    return;
                }
                Dictionary<String, String> singleItem = new Dictionary<String, String>();
                singleItem.Add("request[ad_size]", adSize);
                data.Merge(singleItem);
            } catch(Exception e)
            {
                Log.Error(e.ToString());
            }
        }
        /// <summary>
        /// Maps banner sizes to request values, for example Banner_320x50 to "banner". Values not
        /// listed give an empty string.
        /// </summary>
        private static string ConvertBannerEnumToString(BannerSize size)
        {
            var adSize = String.Empty;
            switch (size)
            {
                case BannerSize.BannerLeaderboard_728x90:
                    adSize = "banner_leaderboard";
                    break;
                case BannerSize.BannerShort_300x50:
                    adSize = "banner_short";
                    break;
                case BannerSize.Banner_320x50:
                    adSize = "banner";
                    break;
                case BannerSize.MREC_Banner_Medium:
                    adSize = "banner_medium";
                    break;
            }
            return adSize;
        }
        /// <summary>
        /// Ends any cool-down by moving m_sleepUntil a minute into the past, so IsSleeping returns
        /// false. It also stops refills outside header bidding by setting AdFetch to None.
        /// </summary>
        internal void ResetSleep()
        {
            m_sleepUntil = DateTime.Now.AddMinutes(-1);
            AdFetch = AdFetchMode.None;
        }
        /// <summary>
        /// Written when an ad request is postponed or already pending. IsSleeping compares the
        /// stored time with now.
        /// </summary>
        private DateTime SleepUntil
        {
            get
            {
                lock (s_syncObject)
                {
                    return m_sleepUntil;
                }
            }
            set
            {
                lock (s_syncObject)
                {
                    m_sleepUntil = value;
                }
            }
        }
        /// <summary>
        /// Static, so every AdManager instance shares one lock for sleep reads and writes.
        /// </summary>
        static Object s_syncObject = new object();
        /// <summary>
        /// True from the moment a request is postponed until its scheduled time has passed,
        /// including the exact instant.
        /// </summary>
        public Boolean IsSleeping()
        {
            lock (s_syncObject)
            {
                Boolean _sleeping = m_sleepUntil >= DateTime.Now;
                return _sleeping;
            }
        }
        /// <summary>
        /// On low space, it first shrinks the placement to one bundle and runs stale cleanup to
        /// completion to free files, then checks again. Only a second failure blocks the request,
        /// and the lowered MaxBundlesPerPlacement stays in effect afterwards.
        /// </summary>
        private async Task<bool> DoWeHaveEnoughSpaceToLoadAd()
        {
                var iRet = true;

            if (!await LowDiskSpaceController.HaveEnoughSpaceToRequestAd())
            {
                MaxBundlesPerPlacement = 1;
                await PingStaleBundlesAsync();
                if (!await LowDiskSpaceController.HaveEnoughSpaceToRequestAd())
                {
                    iRet = false;
                }
            }
            return iRet;
        }
        /// <summary>
        /// Blank or unknown IDs count as expired. A known bundle is expired once its BestBefore is
        /// at or before now. Only bundles above NEW are searched.
        /// </summary>
        internal bool HasBundleExpired(string eventId)
        {
            if (String.IsNullOrWhiteSpace(eventId))
                return true;

            var allLoaded = GetAllBundles();
            foreach(var eachAdIn in allLoaded)
            {
                if(eventId.Equals(eachAdIn.Id))
                {
                    if(eachAdIn.BestBefore <= DateTime.Now)
                    {
                        return true;
                    } else
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Same scheme as the other counters: one running, one waiting, and later callers return at
        /// once.
        /// </summary>
        int m_pingBundlePartsReentrant;
        /// <summary>
        /// For each LOAD bundle, schedules every part that is not yet ready or requested. A copy
        /// from the clever cache is used when one exists; otherwise a network download is queued.
        /// It runs under the shared guard after a disk-space check, and a bundle whose last part
        /// comes from the cache is announced here.
        /// </summary>
        private void pingBundleParts()
        {
            Task.Run(async () =>
            {
                Interlocked.Increment(ref m_pingBundlePartsReentrant);
                if (m_pingBundlePartsReentrant > 2)
                {
                    Interlocked.Decrement(ref m_pingBundlePartsReentrant);
                    return;
                }
                await MiscUtils.ExclusiveTaskExecutionGuard(pingBundleMutex, async () => {
                try
                {
                    List<AdBundle> loads = null;
                    var iRet = true;

                        // When space is short, READY bundles are marked bad and this pass stops
                        // without downloading anything.
                        if (!await this.CheckForLowDiskSpace())
                        {
                            return false;
                        }

                        this.netManager.Resume();

                        await m_db.BulkReadAsync(()=> {
                        loads = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD).ToList();
                    });
                        this.Log.Trace(String.Format("{0} how many ads need parts? Answer = {1}", placement, loads.Count));
                        foreach (AdBundle ad in loads)
                        {
                            // HB bundles whose assets are blocked for their event ID wait, unless
                            // the placement caches only one HB ad.
                            if (HeaderBiddingNeedsToTemporarilyBlockAssetsDownload(ad))
                            {
                                continue;
                            }
                            foreach (string key in ad.PartsUrls.Keys)
                            {
                                if (await HaveWeAlreadyRequestedAdpart(ad, key))
                                {
                                    continue;
                                }
                                this.Log.Trace(String.Format("{0} scheduling download of {1} ({2}) for AdBundle {3}", placement, key, ad.PartsUrls[key], ad.Id));
                                // needDownload ends up true when the part came from the clever
                                // cache and was saved. Only while it stays false is a network
                                // download queued, and the same flag is passed to
                                // RememberAdsCachedEvent.
                                var needDownload = false;
                                var cleverPath = await InstanceManager.Environemnt[ns].CleverCacheController.CheckForFileInCache(ad.PartsUrls[key], ad, key);
                                if (!String.IsNullOrWhiteSpace(cleverPath))
                                {
                                    ZentezaFileHandle newFile = await InstanceManager.Environemnt[ns].CleverCacheController.CopyFileFromCache(cleverPath, ad.PartsUrls[key], ad.LocalCacheFolderName, key);
                                    if (newFile != null)
                                    {
                                        String fileUrl = string.Format("{3}{0}/{1}/{2}", ns, ad.LocalCacheFolderName, cleverPath, "ms-appdata:///local/");
                                        var updatedAdd = await SaveBundlePartInfo(ad.Id, key, fileUrl, newFile);
                                        if (updatedAdd != null)
                                        {
                                            // updatedAdd is the row just saved, while ad is the
                                            // snapshot read before the loop, so completeness is
                                            // judged on updatedAdd.
                                            if (updatedAdd.PartsReady.Count == updatedAdd.PartsUrls.Count)
                                            {
                                                this.Log.Info(String.Format("pingBundleParts now has all parts for {0}", placement));
                                                if (!CheckIfWeNeedToWaitForHbAdm(ad.Id))
                                                {
                                                    FireAddAvailabilityChanges();
                                                    InstanceManager.Environemnt[ns].SessionDataController.RememberAdAvailableEvent(ad.Id, placement);
                                                }
                                            }
                                            needDownload = true;
                                        }
                                    }
                                }
                                if (!needDownload)
                                {
                                    await SetupAssetDownload(ad, key);
                                }

                                InstanceManager.Environemnt[ns].SessionDataController.RememberAdsCachedEvent(ad.Id, needDownload, ad.PartsUrls[key]);
                            }
                        }
                 return iRet;
                }
                catch (Exception ex)
                {
                    this.Log.Error(String.Format("{0} pingBundleParts", placement), ex);
                    return false;
                }
                finally
                {
                    Interlocked.Decrement(ref m_pingBundlePartsReentrant);
                }
                });
            });
        }
        /// <summary>
        /// Decides whether a fully downloaded bundle must stay unannounced. Outside header bidding
        /// it never waits. With header bidding it waits before any HB (version 0) and not for
        /// realtime HB (version 2); otherwise it waits unless m_lastHbEventId is valid and equals
        /// eventId. An exception answers false, so the ad is announced.
        /// </summary>
        public bool CheckIfWeNeedToWaitForHbAdm(string eventId)
        {
            try
            {
                if (!isHeaderBidding)
                {
                    return false;
                }
                if (m_lastHbVersion == 0)
                {
                    return true;
                }
                if (m_lastHbVersion == 2)
                {
                    return false;
                }
                if (Constants.k_badHbEventId.Equals(m_lastHbEventId))
                {
                    return true;
                }
                if (m_lastHbEventId.Equals(eventId))
                {
                    return false;
                }
                this.Log?.Info("We may have all assets, but it's an HB ad so we won't notify ad is playable until LoadMediatedAd()");
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// A part counts as handled when it is already in PartsReady, or when an active nsAdPart
        /// request carries this bundle ID and part key as its Cids. Errors answer false, so the
        /// part gets scheduled.
        /// </summary>
        internal async Task<bool> HaveWeAlreadyRequestedAdpart(AdBundle ad, String key)
        {
            try
            {
                if (ad.PartsReady.ContainsKey(key))
                {
                    return true;
                }
                List<string> findingsInNetMan = await netManager.FindActiveRequestsByCidsAsync(this.nsAdPart, ad.Id, key);
                if (findingsInNetMan.Count > 0) //make sure we didn't accidntally already schedule this
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.ToString());
            }
            return false;
        }
        // Lets check if there's low disk space
        // and take appropriate action
        internal async Task<bool> CheckForLowDiskSpace()
        {
            try
            {
            // Too little space for assets pauses netManager, marks every READY bundle bad so
            // cleanup frees them, reports availability and returns false. Exceptions also return
            // false, which ends the pingBundleParts pass.
            if (!await LowDiskSpaceController.HaveEnoughSpaceToRequestAdAsset())
            {
                    this.Log.Fatal(string.Format("There is not enough file system space on this device to download assets for an ad for Placement {0}.", placement));
                    this.netManager.Pause();
                    await this.MarkBundlesAsBad(); // This way the bundle will be cleared
                    this.FireAddAvailabilityChanges();
                    return false;
                }
                return true;
            }catch(Exception e)
            {
                Log.Error(e.ToString());
                return false;
            }
        }
        /// <summary>
        /// True only in header-bidding mode, when the token API blocks this event ID and the
        /// placement's MaxHbCache is not 1.
        /// </summary>
        private bool HeaderBiddingNeedsToTemporarilyBlockAssetsDownload(AdBundle ad)
        {
            try
            {
                return isHeaderBidding
                && InstanceManager.Environemnt[ns].SdkTokenApiController.AreAssetsBlockedByEventId(ad.Id)
                && !PlacementHasMaxHbCacheEqualToOne();
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Looks up this placement by referenceId among the configured placements. No match counts
        /// as not equal to one.
        /// </summary>
        private bool PlacementHasMaxHbCacheEqualToOne()
        {
            foreach (Placement eachPlacement in InstanceManager.Environemnt[ns].Config.Placements)
            {
                if (eachPlacement.referenceId.Equals(placement))
                {
                    if (eachPlacement.MaxHbCache == 1)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Calls NotifyAdIsBad for each READY bundle, so each call also triggers that method's
        /// pings. The optional TaskCompletionSource is set to true in the finally, whatever
        /// happened before.
        /// </summary>
        internal async Task MarkBundlesAsBad(TaskCompletionSource<bool> ready = null)
        {
            await m_db.BulkReadAsync(async () => {
                try
                {
                    var loadsResult = this.m_bundlesTable.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).ToList();
                    if (loadsResult != null)
                    {
                        foreach (var eachItem in loadsResult)
                        {
                            await this.NotifyAdIsBad(eachItem.Id);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.Log.Error(ex.ToString());
                }
                finally
                {
                    if (ready != null)
                    {
                        ready.SetResult(true);
                    }
                }
            });
        }
        /// <summary>
        /// Keeps one loopback request in the nsBundleExpire group, timed for the next BestBefore,
        /// so that its completion runs expiry cleanup. With no request pending, it queues one at
        /// newExpire, else at the BestBefore of the first index entry not handed out, else at
        /// DateTime.MaxValue. With one pending it only moves it earlier: pending 12:00 and
        /// newExpire 11:30 reschedules to 11:30, while 12:30 changes nothing.
        /// </summary>
        private void PingBundleExpiration(DateTime? newExpire = null)
        {
            Task.Run(async () =>
            {
                if (!await m_ready.Task)
                {
                    return;
                }
                try
                {
                    var nextToExpire = await netManager.FindActiveRequestsByCidsAsync(this.nsBundleExpire, null, null);
                    if (nextToExpire.Count == 0)
                    { // schedler is empty, let's add new NOW
                        if (null == newExpire) // no need to add new NOW if there is request with later time set
                        {
                            List<string> variants = null;
                            await m_db.BulkReadAsync(() =>
                            {
                                variants = this.m_bundlesTable.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.MaxValue, false).ToIdList<string>(); // do not take bundles marked as maxdated
                            });

                            // The lock keeps the handed-out set still while the next expiry is
                            // picked, and handed-out bundles do not set the schedule.
                            lock (contributedBundles)
                            {
                                foreach (var v in variants)
                                {
                                    if (!contributedBundles.Contains(v))
                                    {
                                        var ad =
                                            this.m_bundlesTable.LoadByKey<string>(v);
                                        if (ad != null)
                                        {
                                            newExpire = ad.BestBefore;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (newExpire == null)
                                newExpire = DateTime.MaxValue; // no need to disturb again later
                            this.Log.Trace(String.Format("{0} schedule expiration check at {1}", placement, newExpire));
                        }
                        await netManager.AddRequestAsync(new NetworkRequest() { Url = "loopback", Group = nsBundleExpire, When = (DateTime)newExpire }, false);
                    }
                    else if (newExpire != null)
                    {
                        var item = await netManager.GetRequestAsync(nextToExpire[0]);
                        if (item.When > newExpire)
                        {
                            this.Log.Trace(String.Format("{0} re-schedule expiration check at {1}", placement, newExpire));
                            await netManager.RescheduleRequestAsync(nextToExpire[0], (DateTime)newExpire);
                        }
                    }
                }
                catch(Exception ex)
                {
                    this.Log.Error(String.Format("{0} PingBundleExpiration", placement), ex);
                }
            });             
        }
        /// <summary>
        /// Acts on completions for this placement's expiry, ad-request and asset groups;
        /// completions for other groups pass through without effect. All work runs on a background
        /// task under the shared guard and waits for start-up first.
        /// </summary>
        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            Task.Run(async () =>
            {
                await MiscUtils.ExclusiveTaskExecutionGuard(pingBundleMutex, async () =>
                {
                    if (!await m_ready.Task)
                    {
                        this.Log.Error("Initialization Failed, NetManager RequestComplete can't be processed.");
                        return false;
                    }
                    if (e.Group == this.nsBundleExpire)
                    {
                        try
                        {
                            List<AdBundle> dust = null;
                            await m_db.BulkReadAsync(() =>
                            {
                                // Every bundle past BestBefore, in any state, is recorded as
                                // expired and deleted. Handed-out bundles survive because
                                // CleanBundles skips them.
                                dust = this.m_bundlesTable.IndexQuery<DateTime>("BestBefore").LessThan(DateTime.Now, false).ToList();
                            });
                            if (dust.Count > 0)
                            {
                                foreach (var bundle in dust)
                                {
                                    InstanceManager.Environemnt[ns].SessionDataController.RememberAdExpired(bundle.Id);
                                }
                                await CleanBundles(dust);
                                FireAddAvailabilityChanges();
                                // Schedules the next expiry check and asks for replacement ads.
                                PingBundleExpiration();
                                pingBundle(); // 0 for immidiate ping
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Log.Error(String.Format("{0} RequestComplete {1}", placement, e.Group), ex);
                        }
                    }
                    if (e.Group == this.nsRequestAd)
                    {
                        try
                        {
                            // A transport error retries the ad request after the hard-error delay.
                            if (e.Result == NetworkResultStatus.ERROR)
                            {
                                this.Log.Warn(String.Format("{0} got error for requestAd - {1}", placement, e.Data));
                                pingBundle(InstanceManager.Environemnt[ns].DelayForHardError);
                            }
                            else
                            {
                                this.Log.Trace(String.Format("{0} got requestAd reply", placement));
                                // A positive sleep error in the reply postpones the next request
                                // by that many seconds.
                                var sleepError = JsonUtils.GetSleepError(e.Data);
                                if (sleepError > 0)
                                {
                                    pingBundle(TimeSpan.FromSeconds(sleepError));
                                    return false;
                                }
                                var reply = JsonUtils.GetAds(e.Data);
                                JsonObject item;
                                if (reply == null)
                                {
                                    this.Log.Error("JSON from /ads response was bad!");
                                    return false;
                                }
                                else
                                {
                                    // Only the first entry of the ads map is used.
                                    var ad = reply.First();
                                    var reqId = ad.Key; // we might not need it
                                    item = reply.First().Value;
                                    InstanceManager.Environemnt[ns].SdkVisionController.RememberDataScienceCacheField(item);
                                    String sleepCode;
                                    if(JsonUtils.TryGetNamedValue<String>(item, "sleepCode", out sleepCode))
                                    {
                                        if(sleepCode.Equals("pubNotFound"))
                                        {
                                            this.Log.Error(String.Format("{0} received 'publisher app id not found' error from server, please fix and try again",placement));
                                        }
                                    }
                                }
                                IJsonValue sleepSpy;
                                // A sleep field means no ad was given. The delay is clamped to the
                                // range 0 to 24 h before the next request is scheduled: -5 s
                                // becomes 0, and 90000 s becomes 24 h.
                                if (item.TryGetValue("sleep", out sleepSpy))
                                {
                                    this.Log.Trace(String.Format("{0} no ads from server, sleeping", placement));

                                    TimeSpan sleep = TimeSpan.FromSeconds(sleepSpy.GetNumber());
                                    if (sleep.TotalSeconds < 0)
                                    {
                                        this.Log.Warn(String.Format("{0} sleep is lower than 0. Replaced to 0s", placement));
                                        sleep = TimeSpan.FromSeconds(0);
                                    }
                                    else if (sleep.TotalHours > 24)
                                    {
                                        this.Log.Warn(String.Format("{0} sleep is greater than 24h. Replaced to 24h", placement));
                                        sleep = TimeSpan.FromHours(24);
                                    }

                                    pingBundle(sleep);
                                }
                                else
                                {
                                    // Header bidding rechecks capacity here with no pending count
                                    // and drops the reply if the cache is already full.
                                    if (isHeaderBidding)
                                    {
                                        Boolean needToSendMore = false;
                                        await m_db.BulkReadAsync(() =>
                                        {
                                            needToSendMore = DoWeNeedAnotherBundle(); 
                                        });
                                        if(needToSendMore == false)
                                        {
                                            this.Log.Warn("Ignoring /ads response for " + placement + " because we've already hit max_hb_cache");
                                            return false;
                                        }
                                    }

                                    AdBundle ad = AdBundleLoader.CreateAdBundle(item, "zenteza_local");
                                    InstanceManager.Environemnt[ns].SessionDataController.RememberAdsCachedEventIfNoMp4(ad.Id, ad.PartsUrls);

                                    // An ad that is already past its BestBefore is recorded as
                                    // expired and dropped, and the request is retried after the
                                    // soft-error delay.
                                    if (ad.BestBefore <= DateTime.Now)
                                    {
                                        this.Log.Warn(String.Format("{0} received expired ad. Ignore it", placement));
                                        InstanceManager.Environemnt[ns].SessionDataController.RememberAdExpired(ad.Id);

                                        ad = null;
                                        pingBundle(InstanceManager.Environemnt[ns].DelayForSoftError);
                                        return false;
                                    }
                                    ad.RequestAd = item.Stringify();
                                    if (this.BannerSize != BannerSize.Unknown) ad.BannerSize = ConvertBannerEnumToString(this.BannerSize);
                                    ad.BidToken = JsonUtils.GetStringValue(item, "bid_token", Log);
                                    ad.TimeStampDelivered = GetTimeStampDelivered(item, Log);
                                    // Looks for an earlier bundle of the same campaign among the
                                    // rows above NEW; the first match decides.
                                    var dbBundles =
                                        (from previousItem in this.m_bundlesTable.IndexQuery<AdBundleState>("State").GreaterThan(AdBundleState.NEW, true).ToList() 
                                         select previousItem).ToList();

                                    AdBundle dbAd = null;
                                    foreach (AdBundle previousAd in dbBundles)
                                    {
                                        if (previousAd != null && previousAd.Campaign == ad.Campaign)
                                        {
                                            this.Log.Warn(String.Format("{0} there is cached bundle with same Campaign", placement));
                                            // Different part URLs make the old bundle obsolete.
                                            // Only its table row is deleted here, and the new
                                            // bundle is saved in its place.
                                            if (!checkForSamePartUrls(previousAd.PartsUrls, ad.PartsUrls))
                                            {
                                                this.m_bundlesTable.DeleteByKey<string>(previousAd.Id);
                                            }
                                            else
                                            {
                                                dbAd = previousAd;
                                            }
                                            break;
                                        }
                                    }

                                    if (dbAd != null)
                                    {
                                        // A match in a state up to SEEN throws. The
                                        // InvalidOperationException handler below logs it and
                                        // pings for another ad.
                                        if (dbAd.Status <= AdBundleState.SEEN)
                                        {
                                            throw new System.InvalidOperationException("Same Campaign shouldn't be downloaded twice");
                                        }
                                        else if (dbAd.Status == AdBundleState.BAD)
                                        {
                                            this.Log.Warn(String.Format("{0} the cached same campaign bundle is Bad, we need clean its data", placement));

                                            // A BAD match has its files and row removed, then the
                                            // new bundle is saved.
                                            List<AdBundle> dust = new List<AdBundle>();
                                            dust.Add(dbAd);
                                            await CleanBundles(dust);
                                        }
                                        else
                                        {
                                            // Otherwise the existing downloads are reused. New
                                            // template settings are merged over the old ones, and
                                            // the old bundle becomes READY with a fresh ReceivedAt
                                            // and a win notification, keeping its ID.
                                            foreach (var partUrl in ad.TemplateSettingMap)
                                            {
                                                dbAd.TemplateSettingMap[partUrl.Key] = partUrl.Value;
                                            }
                                            dbAd.RequestAd = ad.RequestAd;
                                            ad = dbAd;
                                            ad.ReceivedAt = DateTime.Now;
                                            ad.Status = AdBundleState.READY;
                                            InstanceManager.Environemnt[ns].SdkTokenApiController.FireWinNotification(ad);
                                        }
                                    }
                                    else
                                    {
                                        await m_db.BulkReadAsync(() =>
                                        {
                                            // A new bundle whose ID already exists in the table
                                            // gets a random GUID, so the save does not overwrite
                                            // that row.
                                            if (this.m_bundlesTable.LoadByKey<String>(ad.Id) != null)
                                            {
                                                ad.Id = Guid.NewGuid().ToString();
                                                this.Log.Warn(String.Format("{0} receved already cached bundle. Id will be replaced to {1}", placement, ad.Id));
                                            }
                                        });
                                    }

                                    // First try to save new SQLite Ad Assests
                                    await m_db.BulkWriteAsync(() =>
                                    {
                                        this.Log.Warn(String.Format("{0} persist new Bundle with Bundle ID = {1}", placement, ad.Id));
                                        this.m_bundlesTable.Save(ad);
                                    });

                                    // LOAD means assets are still needed. A reused bundle is
                                    // already READY, so capacity is re-checked instead.
                                    if (ad.Status == AdBundleState.LOAD)
                                    {
                                        pingBundleParts();
                                    }
                                    else
                                    {
                                        pingBundle();
                                    }
                                    // also marks it stale        
                                    PingBundleExpiration(ad.BestBefore);
                                    if (!this.CheckIfWeNeedToWaitForHbAdm(ad.Id))
                                    {
                                        FireAddAvailabilityChanges();
                                    }

                                    if (isHeaderBidding)
                                    {
                                        await InstanceManager.Environemnt[ns].SdkTokenApiController.SaveMediationTokenForBeforeInitialize();
                                    }
                                }
                            }
                        }
                        catch (System.InvalidOperationException ex)
                        {
                            this.Log.Warn(String.Format("{0} requested Ad have already in the process of downloading or waiting for view {1}", placement, e.Group), ex);
                            pingBundle();
                        }
                        catch (Exception ex)
                        {
                            this.Log.Error(String.Format("{0} RequestComplete {1}", placement, e.Group), ex);
                            pingBundle(InstanceManager.Environemnt[ns].DelayForHardError);
                        }
                    }
                    if (e.Group == this.nsAdPart)
                    {
                        try
                        {
                            if (e.Result == NetworkResultStatus.ERROR)
                            {
                                // A failed part download marks the whole bundle (e.Cid) BAD, which
                                // leads to its removal and a new ad request.
                                this.Log.Trace(String.Format("{0} got bad ad part {1}", placement, e.Cid2));
                                await NotifyAdIsBad(e.Cid);
                            }
                            else
                            {
                                this.Log.Trace(String.Format("{0} got ad part {1}", placement, e.Cid2));
                                String adBundleID = e.Cid;
                                String bundlePartKey = e.Cid2;
                                // e.Data holds the local URI of the downloaded file. Cid and Cid2
                                // are the bundle ID and part key that SetupAssetDownload set.
                                string localFilePath = e.Data;
                                var tempUri = new Uri(localFilePath);
                                ZentezaFileHandle file = await ZentezaFileHandle.GetFileFromApplicationUri(tempUri);

                                var ad = await SaveBundlePartInfo(adBundleID, bundlePartKey, localFilePath, file);
                                if (ad != null)
                                {
                                    // if we have saved it from request handler thread and it continued executing already, we hit this case, not a problem really
                                    // other threads will still be able to scan the table, but won't be able to see update (in other request)
                                    // and we are not really updating our ad in this case
                                    await ((NetworkManager)sender).RetainFileAsync(e.Id);
                                    // When this part completes the set, the bundle is announced
                                    // unless header bidding still has to wait.
                                    if (ad.PartsReady.Count == ad.PartsUrls.Count)
                                    {
                                        this.Log.Info(String.Format("NetManager_RequestComplete now has all parts for {0}", placement));
                                        if (!CheckIfWeNeedToWaitForHbAdm(ad.Id))
                                        {
                                            FireAddAvailabilityChanges();
                                            InstanceManager.Environemnt[ns].SessionDataController.RememberAdAvailableEvent(ad.Id, placement);
                                        }
                                    }
                                    pingStaleBundles();

                                    // The file is offered to the clever cache with its
                                    // Last-Modified header, keyed by the part URL that
                                    // pingBundleParts later looks up.
                                    await InstanceManager.Environemnt[ns].CleverCacheController.SaveFileToCache(file, ad.PartsUrls[bundlePartKey], e.LastModifiedHeader);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            this.Log.Error(String.Format("{0} RequestComplete {1}", placement, e.Group), ex);
                        }
                    }
                    return true;
                });                
            });
        }
        /// <summary>
        /// Parses timestamp_delivered as a 64-bit integer. A missing, blank or unparsable value is
        /// logged and replaced by MiscUtils.GetTimeStamp().
        /// </summary>
        private long GetTimeStampDelivered(JsonObject reply, IDiagnosticLog log)
        {
            try
            {
                String tempResult = JsonUtils.GetStringValue(reply, "timestamp_delivered", Log);
                if (String.IsNullOrWhiteSpace(tempResult))
                {
                    if (log != null)
                    {
                        log.Error("timestamp_delivered was missing from /ads response.  Will set it from SDK.");
                    }
                    return MiscUtils.GetTimeStamp();
                }
                return Convert.ToInt64(tempResult);
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
                if (log != null)
                {
                    log.Error("Couldn't read timestamp_delivered from /ads response.  Will set it from SDK.");
                }
                return MiscUtils.GetTimeStamp();
            }
        }
        /// <summary>
        /// Equal when the counts match and every key/value pair of dict1 is in dict2. {a:u1,b:u2}
        /// against {a:u1,b:u3} leaves (b,u2) over and gives false. A null dictionary throws and
        /// answers false.
        /// </summary>
        private Boolean checkForSamePartUrls(Dictionary<string, string> dict1, Dictionary<string, string> dict2)
        {
            try
            {
                var ret = (dict1.Count == dict2.Count && !dict1.Except(dict2).Any());
                return ret;
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.ToString());
                return false;
            }
        }
                    
        /// <summary>
        /// Records one downloaded part: its date and MD5, which isPartGoodById uses later, its
        /// local URI, and the template path "/relativePath/ns/folder/fileName". When the last part
        /// lands, the bundle becomes READY, ReadyIn is measured from ReceivedAt, and a win
        /// notification fires. Returns the saved bundle, or null if the bundle no longer exists or
        /// saving fails.
        /// </summary>
        private async Task<AdBundle> SaveBundlePartInfo(String adBundleID, String bundlePartKey, String localFilePath, ZentezaFileHandle file)
        {
            AdBundle ad;
            try
            {
                // Date and hash are read before the database write, so the file work happens
                // outside it.
                var dateModified = await file.GetDateModified();
                var md5 = await file.GetMD5Hash();
                ad = null;
                await m_db.BulkWriteAsync(() =>
                {
                    try
                    {
                        ad = this.m_bundlesTable.LoadByKey<string>(adBundleID);
                        if (ad != null)
                        {
                            ad.PartsDate[bundlePartKey] = dateModified;
                            ad.PartsMD5[bundlePartKey] = md5;
                            ad.PartsReady[bundlePartKey] = localFilePath;
                            ad.TemplateSettingMap[bundlePartKey] = "/relativePath/" + ns + "/" + ad.LocalCacheFolderName + "/" + file.Name;
                            if (ad.PartsUrls.Count == ad.PartsReady.Count)
                            {
                                ad.ReadyIn = DateTime.Now - ad.ReceivedAt;
                                ad.Status = AdBundleState.READY;
                                InstanceManager.Environemnt[ns].SdkTokenApiController.FireWinNotification(ad);
                                this.Log.Info(String.Format("Downloaded all assets for Placement {0} in {1} seconds.", placement, ad.ReadyIn.TotalSeconds));
                            }
                            this.m_bundlesTable.Save(ad);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Log.Error(ex.ToString());
                        ad = null;
                    }
                });
                // Every saved part also starts a background FullPurge of the clever cache; its
                // errors are only logged.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await InstanceManager.Environemnt[ns].CleverCacheController.FullPurge();
                    }
                    catch (Exception ex)
                    {
                        this.Log.Error(ex.ToString());
                    }
                });
                return ad;
            }
            catch (Exception ex)
            {
                this.Log.Error(ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Queues a file download in the nsAdPart group with the bundle ID as Cid and the part key
        /// as Cid2. NetManager_RequestComplete reads these back, and HaveWeAlreadyRequestedAdpart
        /// searches for them.
        /// </summary>
        internal async Task SetupAssetDownload(AdBundle ad, String key)
        {
            NetworkRequest req = InstanceManager.Environemnt[ns].NetworkRequest;
            req.Url = ad.PartsUrls[key];
            req.AsFile = true;
            req.Group = this.nsAdPart;
            req.Cid = ad.Id;
            req.Cid2 = key;
            req.LocalCacheFileFolderName = ad.LocalCacheFolderName;
            req.RetryCount = InstanceManager.Environemnt[ns].RetryAttemptsNormal;
            req.RetryPeriod = InstanceManager.Environemnt[ns].DelayForSoftError;
            await netManager.AddRequestAsync(req, true);
        }
    }
}
