/*
 * Runs all ad work for one environment namespace (m_ns), reaching most services through
 * InstanceManager.Environemnt[m_ns]. The constructor hooks suspend/resume, global exception
 * handlers and network completion, then starts background startup: a disk-space check, the
 * database, and a /config request. /config replies arrive in NetManager_RequestComplete and go to
 * ApplyConfig, which builds an AdManager per placement and a fresh PlayableAd, sets isInitialized,
 * raises OnInitCompleted or OnReInitCompleted and schedules the next fetch. Load and play calls
 * are gated by isInitialized, m_ready, placement presence and sleep state. Playback runs through
 * IAdViewPlay players on the UI thread and saves AdSession rows, which are reported when the ad
 * ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;

using DraleRel.adplay;
using DraleRel.utils;
using DraleRel.shared;
using DraleRel.shared.server;
using DraleRel.shared.Controllers;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Models.PlatformApi;
using DraleRel.shared.Models.RealTimeAds;
using DraleRel.shared.Models.SdkTokenApi;
using DraleRel.shared.Views;

namespace DraleRel
{
	/// <summary>
	/// One controller serves one namespace. Fields such as m_adPlayable, m_isPlaying, m_adPlayers,
	/// SessionToAd and nextPlayTime are shared between caller threads, Task.Run continuations and
	/// UI-thread delegates, so most of them use concurrent dictionaries or locks.
	/// </summary>
	sealed class ZentezaAdController
        : IZentezaAdClass
	{
		#region statics

		/// <summary>
		/// Static, so it is shared by every controller instance. When true, CloseFlexViewAd skips
		/// its check that the playing ad uses a FlexView or MREC template, so any ad type can be
		/// closed.
		/// </summary>
		internal static bool s_allowCloseOfAllAdTypes;

		#endregion statics

		#region Class members

        /// <summary>
        /// Holds a tri-state playable flag per placement. Null means nothing has been stored yet
        /// and reads as false. Every store raises OnAdPlayableChanged on a background task.
        /// ApplyConfig replaces the whole object on each config, so old flags do not carry over.
        /// </summary>
        internal class PlayableAd
        {
            #region Members

            /// <summary>
            /// Keyed by placement reference ID. Values start as null and become true or false once
            /// AdManager availability or playback code stores a result.
            /// </summary>
            private ConcurrentDictionary<string, bool?> m_adPlayable;
		    /// <summary>
		    /// The owning controller supplies the logger and the OnAdPlayableChanged token table
		    /// that the setter raises through.
		    /// </summary>
		    private ZentezaAdController parent;
            /// <summary>
            /// Guards reads and writes of the dictionary together with the Count check in the
            /// indexer.
            /// </summary>
            private object objectLock = new object();

            #endregion Members

            #region Constructors

            /// <summary>
            /// Duplicate names in placements collapse into one entry, because TryAdd ignores a key
            /// that already exists. A null array would throw in the foreach.
            /// </summary>
            public PlayableAd(ZentezaAdController parent, string[] placements)
            {
                this.parent = parent;
                this.m_adPlayable = new ConcurrentDictionary<string, bool?>();
                foreach (string placement in placements)
                    this.m_adPlayable.TryAdd(placement, null);
            }

            #endregion Constructors

            #region Properties

            /// <summary>
            /// Number of tracked placements. It is zero when the config listed none, and in that
            /// case the setter does nothing.
            /// </summary>
            public int Count
            {
                get
                {
                    lock (objectLock)
                    {
                        return this.m_adPlayable.Count;
                    }
                }
            }

            /// <summary>
            /// Reading returns false for a null placement, an unknown placement or a placement
            /// whose value is still null. Example: right after construction with ["A","B"],
            /// this["A"] is false until something stores a value.
            /// </summary>
            public bool this[string placement]
            {
                get
                {
                    bool result = false;

                    if (placement != null)
                    {
                        lock (objectLock)
                        {
                            if (this.m_adPlayable.ContainsKey(placement)
                                && (this.Count > 0))
                                result = this.m_adPlayable[placement].GetValueOrDefault();
                        }
                    }

                    return result;
                }

                // Writing does nothing when Count is zero. Otherwise it stores the value, which
                // adds the key if it was not listed, then notifies subscribers. Notification
                // happens on every store, including one that repeats the stored value. Whether
                // subscribers see a repeat depends on OnAdPlayableChangedController.
                set
                {
                    try
                    {
                        if (this.Count > 0)
                        {
                            lock (objectLock)
                            {
                                this.m_adPlayable[placement] = value;
                            }

                            // Handlers run off the caller's thread, so the setter returns before
                            // subscribers are called. The task reads the value back from the
                            // dictionary, so it reports whatever is stored when it runs.
                            Task.Run(delegate()
                            {
                                try
                                {
                                    this.parent.Log.Info(string.Format("Raising event OnAdPlayableChanged (adPlayable: {0}, placement: {1})", this.m_adPlayable[placement], placement));
                                    // GetOrCreateEventRegistrationTokenTable creates the parent's
                                    // token table on first use, so raising works even if no one
                                    // has subscribed yet. InvocationList is then null.
                                    OnAdPlayableChangedController.NotifyAdLoadStateChanged(parent, EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref parent.onAdPlayableChangedTable).InvocationList, placement, this.m_adPlayable[placement].GetValueOrDefault());
                                }
                                catch (Exception e_)
                                {
                                    this.parent.Log.Error("OnAdPlayableChanged", e_);
                                }
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        this.parent.Log.Error("OnPlayableChange Set", e);
                    }
                }
            }

            #endregion Properties
        }
        #region Utils
        /// <summary>
        /// True only when m_isPlaying holds a style other than None. playAdAsync sets Flex or
        /// FullScreen, and disposePlayer or a failed play puts it back to None.
        /// </summary>
        internal bool IsPlaying(string placement)
        {
            return placement != null && (this.m_isPlaying.ContainsKey(placement) && !(this.m_isPlaying[placement] == AdViewStyle.None));
        }

        /// <summary>
        /// Both parts are needed: ApplyConfig sets isInitialized, and startup or ApplyConfig
        /// resolves m_ready to true. Task.Result is only read after IsCompleted, so it does not
        /// block. initializedLock matches the writer in ApplyConfig.
        /// </summary>
        internal bool IsInitialized()
        {
            lock (initializedLock)
            {
                return isInitialized && m_ready.Task.IsCompleted && m_ready.Task.Result;
            }
        }

        #endregion Utils

        #region events
        /// <summary>
        /// The handler is stored in the environment's Diagnostic token table rather than in this
        /// object. The add accessor returns the EventRegistrationToken that Windows Runtime custom
        /// events need for removal.
        /// </summary>
        public event EventHandler<DiagnosticLogEvent> Diagnostic
        {
            add
            {
                lock (objectLock)
                {
                    IEnvironment env = InstanceManager.Environemnt[m_ns];
                    env.Diagnostic += value;
                }
            }

            remove
            {
                lock (objectLock)
                {
                    IEnvironment env = InstanceManager.Environemnt[m_ns];
                    env.Diagnostic -= value;
                }
            }
        }

        /// <summary>
        /// Each public event keeps its handlers in a lazily created EventRegistrationTokenTable
        /// field. The same field is read back through InvocationList wherever the event is raised
        /// in this class.
        /// </summary>
        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).AddEventHandler(value);
            }

            remove
            {
                EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).RemoveEventHandler(value);
            }
        }

        public event EventHandler<AdEventArgs> OnAdStart
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<AdEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdStartTable).AddEventHandler(value);
            }

            remove
            {
                EventRegistrationTokenTable<EventHandler<AdEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdStartTable).RemoveEventHandler(value);
            }
        }

        public event EventHandler<AdEndEventArgs> OnAdEnd
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<AdEndEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdEndTable).AddEventHandler(value);
            }

            remove
            {
                EventRegistrationTokenTable<EventHandler<AdEndEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdEndTable).RemoveEventHandler(value);
            }
        }

        public event EventHandler<InitCompletedEventArgs> OnInitCompleted
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onInitCompletedTable).AddEventHandler(value);
            }

            remove
            {
                EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onInitCompletedTable).RemoveEventHandler(value);
            }
        }

        /// <summary>
        /// Raised by ApplyConfig instead of OnInitCompleted on each successful full application
        /// after the first one, for example after a scheduled /config refresh.
        /// </summary>
        internal event EventHandler<InitCompletedEventArgs> OnReInitCompleted
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onReInitCompletedTable).AddEventHandler(value);
            }

            remove
            {
                EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onReInitCompletedTable).RemoveEventHandler(value);
            }
        }
        #endregion events

        #region Mediation

        /// <summary>
        /// Returns an empty string when the controller is not initialized or when anything throws.
        /// Only the isInitialized flag is checked, not m_ready.
        /// </summary>
        public string GetMediationSuperToken(string targetPlacement, long maxSuperTokenSize)
        {
            try
            {
                // A negative or zero size becomes 0. What 0 means for the token is decided inside
                // GetMediatorTokenV3.
                if (maxSuperTokenSize <= 0)
                {
                    maxSuperTokenSize = 0;
                }

                if (!isInitialized)
                {
                    Log?.Error("Can't get supertoken because Zenteza is not initialized;  Initialize Zenteza first, or use GetMediatorTokenBeforeInitialization()");
                    return string.Empty;
                }

                return InstanceManager.Environemnt[m_ns].SdkTokenApiController.GetMediatorTokenV3(targetPlacement, maxSuperTokenSize);
            }
            catch (Exception e) { Log?.Error(e.ToString()); }
            return string.Empty;
        }

        /// <summary>
        /// Static, so it works before any controller exists. The two branches differ only in the
        /// sdkVersionChanged flag taken from SdkVersionModel.DidVersionChange. An exception thrown
        /// while the call is being set up yields a completed operation with an empty string. Faults
        /// inside the returned task are not caught here.
        /// </summary>
        public static IAsyncOperation<string> GetMediationSuperTokenBeforeInitialization([In] long maxSuperTokenSize)
        {
            try
            {
                if (DraleRel.shared.Models.SdkVersionModel.DidVersionChange)
                {
                    return DraleRel.shared.Controllers._6._9.x.SdkTokenApiController.GetV3MediatorTokenBeforeInitialization(maxSuperTokenSize, removeOldBidTokens: true).AsAsyncOperation();
                }
                else
                {
                    return DraleRel.shared.Controllers._6._9.x.SdkTokenApiController.GetV3MediatorTokenBeforeInitialization(maxSuperTokenSize, removeOldBidTokens: false).AsAsyncOperation();
                }
            }
            catch (Exception) { }
            return Task.FromResult(string.Empty).AsAsyncOperation();
        }

        /// <summary>
        /// Overload without placement or size. It returns an empty string when not initialized or
        /// on any exception.
        /// </summary>
        public string GetMediationSuperToken()
        {
            try
            {
                if (!isInitialized)
                    return string.Empty;

                return InstanceManager.Environemnt[m_ns].SdkTokenApiController.GetMediatorTokenV3();
            }
            catch (Exception e) { Log?.Error(e.ToString()); }
            return string.Empty;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure returns false. The order is:
        /// initialized flag, markup parses and verifies, placement gate, event ID present, then the
        /// AdManager's answer for that event ID. A null parse result throws when verified; the
        /// catch turns that into false.
        /// </summary>
        public bool IsMediatedAdPlayable(string placement, string adMarkup)
        {
            try
            {
                if (!isInitialized)
                    return false;

                if (!InstanceManager.Environemnt[m_ns].SdkTokenApiController.ParseAdMarkup(adMarkup).VerifyMarkupIsGood())
                {
                    Log?.Error("Ad Markup is invalid.");
                    return false;
                }

                var adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                // The shared gate rejects unknown or sleeping placements, and it also rejects
                // every placement while no config has created m_adPlayable.
                if (!this.PreCheckAdPlayable(placement, adManagers))
                    return false;

                // The test for playable is based on EventId, so get the Event ID from the Ad Markup.
                string eventId = InstanceManager.Environemnt[m_ns].SdkTokenApiController.GetEventIdFromAdMarkup(adMarkup);
                if (string.IsNullOrWhiteSpace(eventId))
                {
                    Log?.Error("Couldn't get event ID from Ad Markup.");
                    return false;
                }
                // The answer is keyed by the event ID from the markup, not by the placement's
                // cached flag. One placement can therefore hold several bids, each checked
                // separately.
                return adManagers[placement].isHeaderBiddingAdAvailableAsync(eventId);
            }
            catch (Exception e) { Log?.Error(e.ToString()); }
            return false;
        }

        #endregion Mediation

        #region Ad
        /// <summary>
        /// Header-bidding placements always return false here, with an error pointing to
        /// IsMediatedAdPlayable. Other placements return the cached PlayableAd flag, which
        /// AdManager_AdAvailability, playback and ApplyConfig keep current. The AdManager itself is
        /// not queried.
        /// </summary>
        public bool IsAdPlayable(string placement)
		{
            try
            {
                if (!isInitialized)
                    return false;

                // The message is logged only when the placement is known and is header bidding.
                if (this.IsPlacementAnHbPlacement(placement, "Don't call IsAdPlayable() for Header Bidding Ads.  Instead, use IsMediatedAdPlayable()."))
                    return false;

                var adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                if (!this.PreCheckAdPlayable(placement, adManagers))
                    return false;

                return m_adPlayable[placement];
            }
            catch (Exception e) { Log?.Error(e.ToString()); }
            return false;
        }

        /// <summary>
        /// Shared gate for IsAdPlayable and IsMediatedAdPlayable. A null placement makes
        /// ConcurrentDictionary.ContainsKey throw ArgumentNullException; both callers catch it and
        /// return false.
        /// </summary>
        private bool PreCheckAdPlayable(string placement, ConcurrentDictionary<string, AdManager> adManager)
        {
            if (!adManager.ContainsKey(placement))
            {
                this.Log.Warn(string.Format("IsAdPlayable is false for {0} because it is isn't a valid placment", placement));
                return false;
            }
            if (adManager[placement].IsSleeping())
            {
                this.Log.Warn(string.Format("IsAdPlayable is false for {0} because it is sleeping", placement));
                return false;
            }

            // m_adPlayable stays null until the first ApplyConfig, so every placement reads as not
            // playable before then.
            if (this.m_adPlayable == null)
            {
                this.Log.Warn(string.Format("m_adPlayable is null because we haven't got /config yet; can't tell if Ad {0} is playable.", placement));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears the sleep state of one AdManager. An unknown placement only logs a warning.
        /// </summary>
        internal void ResetAdSleep(string placement)
        {
            ConcurrentDictionary<string, AdManager> ad = InstanceManager.Environemnt[m_ns].AdManagers;
            if (!ad.ContainsKey(placement))
            {
                this.Log.Warn(string.Format("There is no AdManager with placement {0}", placement));
                return;
            }

            ad[placement].ResetSleep();
        }

		/// <summary>
		/// The start and end of each load are recorded in session data, so a rejected
		/// header-bidding placement is still recorded as a failed load. The result of
		/// InternalLoadAd becomes the recorded success.
		/// </summary>
		public void LoadAd(string placement)
		{
            try
            {
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdByPublisher(placement);
                // Header-bidding placements must go through LoadMediatedAd, because they need
                // markup to download assets.
                if (this.IsPlacementAnHbPlacement(placement, "Don't use LoadAd() for Header Bidding Ads.  Instead, use LoadMediatedAd()"))
                {
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdEndByPublisher(placement, false);
                    return;
                }

                bool success = this.InternalLoadAd(placement);
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdEndByPublisher(placement, success);
            }
            catch (Exception e) { Log.Error(e.ToString()); }
        }

        /// <summary>
        /// Validates the markup and placement, rejects expired bids, stores the bid on the
        /// AdManager and starts the load. It returns whether the load started. Every exit records
        /// the load end in session data.
        /// </summary>
        public bool LoadMediatedAd(string placement, string headerBiddingMarkup)
        {
            try
            {
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdByPublisher(placement);
                // Empty or unparsable markup also tells OnAdPlayableChanged subscribers that the
                // placement is not playable before returning false.
                if (string.IsNullOrWhiteSpace(headerBiddingMarkup) || this.MarkupIsBad(headerBiddingMarkup))
                {
                    Log.Warn(string.Format("LoadMediatedAd: Please specify valid Ad Markup. {0} {1}", placement, headerBiddingMarkup));
                    try
                    {
                        OnAdPlayableChangedController.NotifyAdLoadStateChanged(this,
                            EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).InvocationList,
                            placement, false);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                    }

                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdEndByPublisher(placement, false);
                    return false;
                }

                string eventId;
                int hbVersion;
                // Also confirms that AdManagers exists and has this placement, and extracts
                // eventId and hbVersion from the markup.
                if (!this.ValidateAdmInputs(placement, headerBiddingMarkup, out eventId, out hbVersion))
                {
                    Log.Info(string.Format("Mediated Adm is bad, so we can't load it. {0} {1}", placement, headerBiddingMarkup));
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdEndByPublisher(placement, false);
                    return false;
                }

                // Version 1 markup is checked against the AdManager's bundle. Other versions use
                // their own expiry rule. An expired bid is recorded against its event ID.
                if (this.IsHeaderBiddingAdExpired(placement, headerBiddingMarkup))
                {
                    Log.Info(string.Format("Mediated Ad expired or doesn't exist, so we can't load it. {0} {1}", placement, headerBiddingMarkup));
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberAdExpired(eventId);
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdEndByPublisher(placement, false);
                    return false;
                }

                // Everything is good to load:
                var adManager = InstanceManager.Environemnt[m_ns].AdManagers[placement];
                adManager.m_lastHbEventId = eventId;
                adManager.m_lastHbVersion = hbVersion;
                var success = this.InternalLoadAd(placement, headerBiddingMarkup);
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberLoadAdEndByPublisher(placement, success);
                // Runs after the method returns. When the load succeeded and the manager already
                // reports an ad available, it fires availability changes and records the available
                // event. The returned value never waits for this.
                Task.Run(async delegate
                {
                    try
                    {
                        if (success && !string.IsNullOrWhiteSpace(eventId))
                        {
                            if (await adManager.isAdAvailableAsync())
                            {
                                adManager.FireAddAvailabilityChanges();
                                InstanceManager.Environemnt[m_ns].SessionDataController.RememberAdAvailableEvent(eventId, placement);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }
                });
                Log.Info(string.Format("Placement {0} was {1}successfully loaded.", placement, success ? string.Empty : "not "));
                return success;
            }
            catch (Exception e) { Log.Error(e.ToString()); }
            return false;
        }

        /// <summary>
        /// True when ParseAdMarkup returns null or the parsed model fails VerifyMarkupIsGood.
        /// </summary>
        internal bool MarkupIsBad(string headerBiddingMarkup)
        {
            AdMarkupModel adMarkupModel = InstanceManager.Environemnt[m_ns].SdkTokenApiController.ParseAdMarkup(headerBiddingMarkup);
            if (adMarkupModel == null || !adMarkupModel.VerifyMarkupIsGood())
                return true;
            return false;
        }

        /// <summary>
        /// On any failure the out values stay at empty string and 0. Callers such as PlayMediatedAd
        /// therefore record failures against an empty event ID. The markup is parsed again after
        /// MarkupIsBad to read its fields.
        /// </summary>
        private bool ValidateAdmInputs(string placement, string headerBiddingMarkup, out string eventId, out int hbVersion)
        {
            // Out parameters must be assigned on every path, including the exception path that
            // returns false.
            eventId = string.Empty;
            hbVersion = 0;
            try
            {
                if (this.MarkupIsBad(headerBiddingMarkup))
                {
                    Log.Warn("IsAdExpired: Couldn't process Ad because couldn't parse Ad Markup.");
                    return false;
                }

                var adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                if (adManagers == null)
                {
                    Log.Warn("IsAdExpired: There is no AdManager.  Initialization probably failed.");
                    return false;
                }
                if (!adManagers.ContainsKey(placement))
                {
                    Log.Warn(string.Format("IsAdExpired: There is no AdManager for placement {0}", placement));
                    return false;
                }

                // Parsing cannot return null at this point, because MarkupIsBad already rejected a
                // null model.
                var adMarkup = InstanceManager.Environemnt[m_ns].SdkTokenApiController.ParseAdMarkup(headerBiddingMarkup);
                eventId = adMarkup.EventId;
                hbVersion = adMarkup.Version;
                return true;
            }
            catch (Exception e) { Log?.Error(e.ToString()); }
            return false;
        }

        /// <summary>
        /// Returns true when the bid should not be used. Any exception, such as an unknown
        /// placement or null markup model, also counts as expired, so a failure blocks both load
        /// and play.
        /// </summary>
        private bool IsHeaderBiddingAdExpired(string placement, string headerBiddingMarkup)
        {
            try
            {
                var adMarkup = InstanceManager.Environemnt[m_ns].SdkTokenApiController.ParseAdMarkup(headerBiddingMarkup);
                var adManagers = InstanceManager.Environemnt[m_ns].AdManagers;

                // Version 1 asks the placement's AdManager whether the bundle for the event ID has
                // expired. Every other version goes to AdmForRealTimeAd.IsAdmV2AdExpired, which
                // reads its own data from the markup.
                if (adMarkup.Version == 1)
                {
                    if (adManagers[placement].HasBundleExpired(adMarkup.EventId))
                    {
                        Log.Warn(string.Format("IsAdExpired: bundle {0} has expired for placement {1}", adMarkup.EventId, placement));
                        return true;
                    }
                }
                else
                {
                    return AdmForRealTimeAd.IsAdmV2AdExpired(adMarkup, Log);
                }

                return false;
            }
            catch (Exception e) { Log?.Error(e.ToString()); }
            // Reached only after an exception.
            return true;
        }

        /// <summary>
        /// Outcome by case. A sleeping placement fails unless it is header bidding with markup. A
        /// regular placement that is already playable notifies true and returns true without
        /// fetching. Header bidding with markup downloads assets. Anything else switches to
        /// one-shot fetching and pings. True means the load started; the playable result arrives
        /// later through events.
        /// </summary>
        internal bool InternalLoadAd(string placement, string headerBiddingMarkup = null, bool dontPing = false)
        {
            try
            {
                // Uses the full IsInitialized check (flag plus m_ready true), which is stricter
                // than the flag-only checks in the public query methods.
                if (!this.IsInitialized())
                {
                    Log.Warn("LoadAd: Either Initialization has not completed or Initialized has failed.");
                    return false;
                }

                var adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                if (adManagers == null)
                {
                    Log.Warn("LoadAd: There is no AdManager.  Initialization probably failed.");
                    return false;
                }

                // Runs before every check that can notify, so each notification below follows a
                // cleared remembered status for this placement.
                OnAdPlayableChangedController.ForgetLastStatus(placement);
                if (!adManagers.ContainsKey(placement))
                {
                    try
                    {
                        OnAdPlayableChangedController.NotifyAdLoadStateChanged(this,
                            EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).InvocationList,
                            placement, false);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                    }

                    Log.Warn(string.Format("LoadAd: There is no AdManager with placement {0}", placement));
                    return false;
                }

                // Read once, because the same value decides the sleep exception and the branch
                // taken further down.
                bool isHeaderBidding = adManagers[placement].isHeaderBidding;
                // A sleeping header-bidding placement can still load when markup is given, because
                // the bid carries its own ad.
                if (adManagers[placement].IsSleeping())
                {
                    if (!isHeaderBidding || string.IsNullOrWhiteSpace(headerBiddingMarkup))
                    {
                        Log.Warn(string.Format("LoadAd: Can't load placement {0} because it is sleeping", placement));
                        try
                        {
                            OnAdPlayableChangedController.NotifyAdLoadStateChanged(this,
                                EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).InvocationList,
                                placement, false);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e.ToString());
                        }

                        return false;
                    }
                }

                // IsAdPlayable repeats the initialization and gate checks and reads the cached
                // flag. When it is already true, subscribers are told true again instead of
                // starting a fetch.
                if (!isHeaderBidding && IsAdPlayable(placement))
                {
                    try
                    {
                        OnAdPlayableChangedController.NotifyAdLoadStateChanged(this,
                            EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).InvocationList,
                            placement, true);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                        // Here, unlike the other notify blocks, an exception from subscribers
                        // turns the result into false.
                        return false;
                    }
                    Log.Info(string.Format("LoadAd : Placement {0} is already cached", placement));
                    return true;
                }

                // Header bidding with markup. A header-bidding placement with empty markup falls
                // through to the regular fetch branch below.
                if (isHeaderBidding && !string.IsNullOrWhiteSpace(headerBiddingMarkup))
                {
                    if (!InstanceManager.Environemnt[m_ns].SdkTokenApiController.ParseAdMarkupAndDownloadAdAssets(placement, adManagers[placement], headerBiddingMarkup))
                    {
                        Log.Warn(string.Format("InternalLoadAd: Can't download HB Assets because Ad Markup or EventID is bad. {0} {1}", placement, headerBiddingMarkup));
                        OnAdPlayableChangedController.NotifyAdLoadStateChanged(this,
                            EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).InvocationList,
                            placement, false);
                        return false;
                    }

                    // Returns true once the fetch is started; availability is reported later
                    // through AdManager_AdAvailability.
                    adManagers[placement].TryToFetchHeaderBiddingAdAssets();
                    return true;
                }
                else
                {
                    // A placement already fetching continuously keeps Infinite mode. Any other
                    // mode becomes OneShot for this request.
                    if (adManagers[placement].AdFetch != AdManager.AdFetchMode.Infinite)
                    {
                        adManagers[placement].AdFetch = AdManager.AdFetchMode.OneShot;
                    }

                    // With dontPing the fetch mode is still updated, but no fetch is started.
                    if (!dontPing)
                    {
                        adManagers[placement].TryToFetchAd();
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the environment's array. If Placements is null,
        /// the List constructor throws, and an empty list is returned instead.
        /// </summary>
        public IEnumerable<string> GetPlacements()
        {
            try
            {
                // The placement order matches the /config reply, which is why PlayAdAsync(config)
                // plays the first entry.
                return new List<string>(InstanceManager.Environemnt[m_ns].Placements);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("Couldn't GetPlacements() {0}", e.ToString()));
                return new List<string>();
            }
        }

		/// <summary>
		/// Builds a JSON snapshot with a networkManager entry and one adManager_&lt;placement&gt;
		/// entry per current placement. There is no try/catch here, so an exception, for example a
		/// placement without an AdManager, reaches the caller.
		/// </summary>
		public string DumpContent()
		{
			JsonObject content = new JsonObject();

			JsonObject network = netManager.DumpContent();
			JsonObject adManager = null;

			content.Add("networkManager", network);

			string[] currentPlacements = InstanceManager.Environemnt[m_ns].Placements;
			ConcurrentDictionary<string, AdManager> adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
			if (currentPlacements != null)
			{
				foreach (string p in currentPlacements)
				{
					// Indexing throws KeyNotFoundException if a listed placement has no AdManager.
					adManager = adManagers[p].DumpContent();
					content.Add($"adManager_{p}", adManager);
				}
			}

			return content.Stringify();
		}

        #endregion

        #region Constructors

        /// <summary>
        /// Links a played bundle ID (the SessionToAd key) to its AdSession row ID. ready is
        /// completed only after playAdAsync has saved the session, and OnStateChanged waits on it
        /// before loading the row.
        /// </summary>
        internal class adSessionInfo
        {
            public string Id { get; set; }
            public TaskCompletionSource<bool> ready { get; set; }
        }

		/// <summary>
		/// Taken from the environment in the constructor and kept. Its RequestComplete event drives
		/// all config handling.
		/// </summary>
		private NetworkManager
			netManager;

		/// <summary>
		/// Logger for this type, obtained from the environment in the constructor. Some paths use
		/// Log?. and others use Log directly.
		/// </summary>
		private IDiagnosticLog
			Log;

		/// <summary>
		/// Request group names built by MiscUtils.GetCustomNameSpaceForDb from m_ns and a suffix.
		/// Requests are tagged with them, and NetManager_RequestComplete tells results apart by
		/// comparing e.Group with these strings.
		/// </summary>
		private string
			nsNewRequest;

		private string
			nsConfig;

		private string
			nsTPAT;

		private string
			nsRequestStreamingAd;

		private string
			nsReportAd;

		private string
			nsSessionStart;

		private string
			nsSessionEnd;

		/// <summary>
		/// Keyed by the played bundle's ID. startPlayback adds the entry, and the end branch of
		/// OnStateChanged removes it.
		/// </summary>
		private ConcurrentDictionary<string, adSessionInfo>
			SessionToAd = new ConcurrentDictionary<string, adSessionInfo>();

		/// <summary>
		/// Assigned during startup and null before that. The suspend task returns early until
		/// m_ready completes, which avoids flushing a null database in normal startup order.
		/// </summary>
		internal DbInstance
			db;

		/// <summary>
		/// Holds AdSession rows from play until they are reported. Rows left over, for example when
		/// the app was killed mid-ad, are reported at the next startup.
		/// </summary>
		internal TypedDbTable<AdSession>
			sessions;

		/// <summary>
		/// Set true when suspending and false on resume. The suspend task reads it after starting,
		/// so a resume that arrives first skips the network pause.
		/// </summary>
		private bool
			Suspending;

		private string
			m_ns;

        /// <summary>
        /// Guards the environment's Diagnostic event accessors. PlayableAd has its own lock with
        /// the same name.
        /// </summary>
        private object
            objectLock = new object();

        /// <summary>
        /// Null until the first ApplyConfig. Each ApplyConfig replaces it with a new PlayableAd for
        /// the current placements.
        /// </summary>
        internal PlayableAd m_adPlayable;

        /// <summary>
        /// Resolves once, to true after startup or the first successful ApplyConfig, or to false on
        /// low disk space, startup exceptions or config failure. Only TrySetResult is used, so the
        /// first outcome wins. playAdAsync and AdManager_AdAvailability await it.
        /// </summary>
        private TaskCompletionSource<bool>
            m_ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// Created in startup just before the config is requested. ApplyConfig's finally block
        /// completes it and clears it, so startup waits for the first applied config before
        /// reporting leftover sessions.
        /// </summary>
        private TaskCompletionSource<bool>
            m_configReady = null;

		/// <summary>
		/// After an ad ends, availability updates are delayed until this time. It is set from the
		/// played ad's "delay" value, clamped to the range 0 to 24 hours.
		/// </summary>
		private DateTime
			nextPlayTime = DateTime.MinValue;

        /// <summary>
        /// Set true by the first full ApplyConfig under initializedLock. Set false without the lock
        /// when /config fails with status 400 and no cached config exists.
        /// </summary>
        internal bool
            isInitialized;

        /// <summary>
        /// Guards isInitialized in IsInitialized, playAdAsync, AdManager_AdAvailability and
        /// ApplyConfig.
        /// </summary>
        private object
            initializedLock = new object();

        /// <summary>
        /// Allows one holder at a time, so ScheduleConfigUpdateAsync's cancel-then-queue steps for
        /// the config group do not interleave between concurrent callers.
        /// </summary>
        private SemaphoreSlim
            configSheduleLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Playing style per placement: None when idle, Flex for ads in a container, FullScreen
        /// otherwise. Any FullScreen entry blocks every new play.
        /// </summary>
        private ConcurrentDictionary<string, AdViewStyle>
            m_isPlaying = new ConcurrentDictionary<string, AdViewStyle>();

        /// <summary>
        /// Current player container per placement, set when a player is created and set to null
        /// when it is disposed. The close methods and the MREC auto-cache check read it.
        /// </summary>
        internal ConcurrentDictionary<string, AdViewContainer>
            m_adPlayers = new ConcurrentDictionary<string, AdViewContainer>();

        /// <summary>
        /// Lazily created token tables backing the events above, passed by ref to
        /// GetOrCreateEventRegistrationTokenTable.
        /// </summary>
        private EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>
            onAdPlayableChangedTable;

        private EventRegistrationTokenTable<EventHandler<AdEventArgs>>
            onAdStartTable;

        private EventRegistrationTokenTable<EventHandler<AdEndEventArgs>>
            onAdEndTable;

        private EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>
            onInitCompletedTable;

        private EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>
            onReInitCompletedTable;

        /// <summary>
        /// Previous config text recovered from the stored config request's Cid2. It is used when
        /// /config fails, and cleared after one fallback attempt.
        /// </summary>
        private string
            m_lastConfigResponse;

        /// <summary>
        /// Returns at once; startup continues on the thread pool. ns must already have an
        /// environment in InstanceManager, because the logger, the request groups and the service
        /// subscriptions all come from it.
        /// </summary>
        internal ZentezaAdController(string ns)
        {
            Log = InstanceManager.Environemnt[ns].GetLogger<ZentezaAdController>();
            m_ns = ns;

            // Each suffix yields a distinct group name, so completions for config, new-install,
            // report and tracking requests can be routed separately.
            nsNewRequest = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_new");
            nsConfig = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_config");
            nsTPAT = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_tpat");
            nsRequestStreamingAd = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_request_streaming_ad");
            nsReportAd = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_report_ad");
            nsSessionStart = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_session_start");
            nsSessionEnd = MiscUtils.GetCustomNameSpaceForDb(ns, "_sdk_session_end");

            // Suspend and resume come from the environment rather than the application directly,
            // and are handled by DraleRel_Suspending and DraleRel_Resuming.
            IEnvironment env = InstanceManager.Environemnt[ns];

            env.Resuming += this.DraleRel_Resuming;
            env.Suspending += this.DraleRel_Suspending;

            TaskScheduler.UnobservedTaskException -= TaskScheduler_UnobservedTaskException; // to avoid more than once registration
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Removing before adding keeps one subscription to the app-wide handler, even when
            // several controllers are constructed. Application.Current must exist when this runs.
            Application.Current.UnhandledException -= Global_UnhandledException;
            Application.Current.UnhandledException += Global_UnhandledException;

            // The manager is per environment, so the -= before += keeps a single RequestComplete
            // subscription for this handler.
            netManager = InstanceManager.Environemnt[ns].NetworkManager;
            netManager.RequestComplete -= NetManager_RequestComplete;
            netManager.RequestComplete += NetManager_RequestComplete;

            // Startup decides m_ready itself; this catch only logs exceptions that escape it.
            Task.Run(async delegate ()
            {
                try
                {
                    await this.FinishSDKInitializingOnNewThread();
                }
                catch (Exception e)
                {
                    this.Log.Error(e.ToString());
                }
            });
        }

		/// <summary>
		/// Steps in order: log the assembly and device ID, check disk space, open the database and
		/// the AdSession table, check the GDPR timeout, request or reuse config, wait for the first
		/// applied config, report leftover sessions, reset the ordinal request count, show plugin
		/// messages, then resolve m_ready to true.
		/// </summary>
		private async Task FinishSDKInitializingOnNewThread()
		{
            this.Log.Info(string.Format("Library: {0}", this.GetType().GetTypeInfo().Assembly.FullName));
            this.Log.Info(InstanceManager.Environemnt[this.m_ns].DeviceId.AsString());

            // Without enough space, startup stops. The network is paused so queued requests do not
            // run, m_ready becomes false so play calls return null, and OnInitCompleted reports
            // the message.
            if (!await LowDiskSpaceController.HaveEnoughSpaceToInitialize())
            {
                Log.Fatal("There is not enough file system space on this device to initialize DraleRel.");
                netManager.Pause();
                m_ready.TrySetResult(false);
                EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onInitCompletedTable).InvocationList?.Invoke(this, new InitCompletedEventArgs("There is not enough file system space on this device to initialize DraleRel."));
                return;
            }

            // The environment's database is used by sessions, by the session saves in playback and
            // by the flushes on suspend.
            DbInstance tmpDbInstance = await InstanceManager.Environemnt[m_ns].GetDbSafeAsync();
            db = tmpDbInstance;

            try
            {
                // Loads the AdSession table through the environment.
                sessions = InstanceManager.Environemnt[m_ns].GetTableSafe<AdSession>(string.Empty, false);

                // Runs the GDPR manager's timeout check before any config is applied; playback
                // runs the same check again before each ad.
                InstanceManager.Environemnt[m_ns].GDPRManager.CheckWatchForTimeout();

                // Must exist before the config request is queued, because a fast reply could reach
                // ApplyConfig's finally block before the await below.
                m_configReady = new TaskCompletionSource<bool>();

                // Only queues or reschedules the request. The reply is handled later in
                // NetManager_RequestComplete, which is why the next line waits on m_configReady.
                await this.GetNewConfigOrApplyOldConfig();
                await this.m_configReady.Task;

                // Rows still in the table were saved at play time but never reported, because
                // SendAdReport deletes a row once its report is queued. Each one is sent now.
                List<AdSession> adSessions = await this.sessions.LoadAllAsync();
                foreach (var s in adSessions)
					await this.SendAdReport(s);

				// Reset once config is applied and leftover reports are queued.
				InstanceManager.Environemnt[m_ns].SdkTokenApiController.ResetOrdinalRequestCount();
                PluginModel.ShowStartupMessages(m_ns);
                // ApplyConfig may already have resolved m_ready to true. TrySetResult keeps that
                // result.
                m_ready.TrySetResult(true);
            }
            catch (Exception e)
            {
                m_ready.TrySetResult(false);
                Log.Fatal("AdManager startup", e);
            }
        }

        /// <summary>
        /// Waits for four environment services to finish pending work, then looks for a stored
        /// config request. Without one, it resumes the network and requests now. With one, it keeps
        /// its Cid2 as the fallback config and schedules an immediate refresh that carries it. If
        /// reusing fails, it moves the stored request to now.
        /// </summary>
        private async Task GetNewConfigOrApplyOldConfig()
        {
            try
            {
                // The config request is built from device, cache and vision state, so those
                // services finish their startup tasks first.
                await InstanceManager.Environemnt[m_ns].DeviceInfo.WaitForCompletionOfAllTasks();
                await InstanceManager.Environemnt[m_ns].NetworkManager.WaitForCompletionOfAllTasks();
                await InstanceManager.Environemnt[m_ns].CleverCacheController.WaitForCompletionOfAllTasks();
                await InstanceManager.Environemnt[m_ns].SdkVisionController.WaitForCompletionOfAllTasks();

                // Active requests in the config group come from a previous run, since a config
                // request's Cid2 holds the previous reply.
                List<string> foundRequests = await netManager.FindActiveRequestsByCidsAsync(nsConfig);
                // Under unit tests the stored request is ignored, so startup always takes the
                // fresh-request path.
                if (NetworkManager.s_dontPingDuringUnitTests)
                    foundRequests.Clear();

                // The network is resumed before the request is queued on both paths, so nothing
                // waits on a paused queue.
                if (foundRequests.Count == 0)
                {
                    this.Log.Trace("Have no previous config, requesting new");
                    InstanceManager.Environemnt[m_ns].NetworkManager.Resume();
                    RequestConfig(TimeSpan.FromSeconds(0));
                }
                else
                {
                    // Only the first stored request is used.
                    NetworkRequest request = await netManager.GetRequestAsync(foundRequests.First());
                    try
                    {
                        this.Log.Trace("Using previous config, next update is on {0}", request.When);
                        // A blank Cid2 becomes null, so the fallback in NetManager_RequestComplete
                        // treats it as having no old config.
                        if (string.IsNullOrWhiteSpace(request.Cid2))
                            request.Cid2 = null;
                        m_lastConfigResponse = request.Cid2;
                        InstanceManager.Environemnt[m_ns].NetworkManager.Resume();
                        await ScheduleConfigUpdateAsync(request.Cid2, rightNow:true);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            this.Log.Trace(string.Format("Error applying previous config, reschedulling config to now. {0}", e.ToString()));
                            InstanceManager.Environemnt[m_ns].NetworkManager.Resume();
                            // Second attempt: moves the stored request to run now instead of
                            // scheduling a new one.
                            await netManager.RescheduleRequestAsync(foundRequests.First(), DateTime.Now);
                        }
                        catch (Exception ee)
                        {
                            Log.Error(string.Format("Tried twice to read/get new /config, and failed. {0}", ee.ToString()));
                        }
                    }
                }
            }
            catch (Exception e) { Log.Error(e.ToString()); }
        }

        /// <summary>
        /// Forwards app-wide XAML exceptions to MiscUtils together with this controller's logger.
        /// </summary>
        private void Global_UnhandledException(object sender, Windows.UI.Xaml.UnhandledExceptionEventArgs e)
		{
			MiscUtils.Global_UnhandledException(Log, sender, e);
		}

        /// <summary>
        /// Forwards unobserved task exceptions to MiscUtils. Its own exceptions are logged and not
        /// rethrown, so the handler never throws into the finalizer path.
        /// </summary>
        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            try
            {
                MiscUtils.TaskScheduler_UnobservedTaskException(Log, sender, e);
            }
            catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
            }
        }

        #endregion Constructors

        #region Private Functions
        /// <summary>
        /// Sends the new-install request only on first start, and only when no request in that
        /// group is already queued. A DONE result for the group then sets IsFirstStart to false, so
        /// later startups skip it.
        /// </summary>
        private async Task SendNewRequest()
        {
            var foundRequests = await netManager.FindActiveRequestsByCidsAsync(nsNewRequest);
            // Only initiate for First start
            if (InstanceManager.Environemnt[m_ns].IsFirstStart && !foundRequests.Any())
            {
                // Starts from the environment's base request and adds device-ID query fields;
                // PlatformDisabledMsaid from CoppaController is passed into that query.
                NetworkRequest request = InstanceManager.Environemnt[m_ns].NetworkRequest;

                MiscUtils.Merge(request.Query, InstanceManager.Environemnt[m_ns].DeviceId.AsQuery(InstanceManager.Environemnt[m_ns].CoppaController.PlatformDisabledMsaid));

                request.Method = NetworkRequestMethod.POSTJSON;
                request.Url = InstanceManager.Environemnt[m_ns].Config.EndpointNew;
                // Five retries, a fixed count unlike the environment-based retry settings used for
                // config and reports.
                request.RetryCount = 5;

                request.Group = nsNewRequest;
                request.ExpectedContentType = NetworkResultContentType.JSON;

                await netManager.AddRequestAsync(request);
            }
        }

		/// <summary>
		/// AdManager availability handler, run in the background. Events are ignored until m_ready
		/// is true and isInitialized is set. A positive count waits for nextPlayTime, then stores
		/// the manager's current answer in PlayableAd. A zero count marks the placement unplayable.
		/// </summary>
		internal void AdManager_AdAvailability(object sender, AdManager.AdAvailaibilityEvent e)
		{
            Task.Run(async delegate ()
            {
                try
                {
                    // Waits for startup to finish. Events that arrive earlier are held here rather
                    // than dropped, unless startup fails.
                    if (!await this.m_ready.Task)
                        return;

                    lock (this.initializedLock)
                    {
                        if (!this.isInitialized)
                            return;
                    }

                    // Count > 0 means the manager reports at least one ad. The stored flag still
                    // comes from isAdAvailableAsync, not from the count.
                    if (e.Count > 0)
                    {
                        DateTime now = DateTime.Now;
                        // Example: an ad ended with delay 30, so nextPlayTime is the end time plus
                        // 30 s. An event 10 s after the end waits 20 s before updating the flag.
                        if (now < this.nextPlayTime)
                            await Task.Delay(this.nextPlayTime - now);

                        ConcurrentDictionary<string, AdManager> adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                        // Read after the delay, so the value goes into whichever PlayableAd is
                        // current once a new config has replaced it.
                        PlayableAd adPlayable = this.m_adPlayable;
                        string placement = e.Placement;
                        bool isAvailable = await adManagers[e.Placement].isAdAvailableAsync();
                        adPlayable[placement] = isAvailable;
                    }
                    else
                    {
                        // The setter already notifies subscribers. On low disk space a second
                        // false notification is sent directly.
                        this.m_adPlayable[e.Placement] = false;

                        // Low disk space is checked on each zero-count event.
                        if (!await LowDiskSpaceController.GenerallyHaveEnoughDiskSpace())
                        {
                            OnAdPlayableChangedController.NotifyAdLoadStateChanged(this,
                                EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdPlayableChangedTable).InvocationList,
                                e.Placement, false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
            });
		}
        #endregion Private Functions

        #region Play Ad

        /// <summary>
        /// Entry point for playing a header-bidding bid. Bad markup or an unknown placement, and
        /// expired bids, return a null ID at once and record a failed play against the event ID
        /// (empty when validation failed). Otherwise PlayMediatedAd_Impl runs.
        /// </summary>
        public IAsyncOperation<string> PlayMediatedAd(string placementId, AdConfig config, string adMarkup)
        {
            try
            {
                string eventId;
                int hbVersion;
                // eventId and hbVersion come from the markup; hbVersion is not used further in
                // this method.
                if (!this.ValidateAdmInputs(placementId, adMarkup, out eventId, out hbVersion))
                {
                    Log.Warn(string.Format("Couldn't play HB ad for placement {0} because its ADM is bad {1}", placementId, adMarkup));
                    // Timing is taken here, because these failures never reach playAdAsync's own
                    // timestamp.
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, MiscUtils.GetTimeStamp(), false);
                    return Task.FromResult<string>(null).AsAsyncOperation();
                }

                if (this.IsHeaderBiddingAdExpired(placementId, adMarkup))
                {
                    Log.Warn(string.Format("Couldn't play HB ad for placement {0} because its bundle has expired", placementId));
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberAdExpired(eventId);
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, MiscUtils.GetTimeStamp(), false);
                    return Task.FromResult<string>(null).AsAsyncOperation();
                }

                return this.PlayMediatedAd_Impl(placementId, config, adMarkup).AsAsyncOperation();
            }
            catch (Exception e) { Log.Error(e.ToString()); }
            return Task.FromResult<string>(null).AsAsyncOperation();
        }

        /// <summary>
        /// Requires a prior successful LoadMediatedAd, checked through IsMediatedAdPlayable. Markup
        /// is parsed once more for its tracking URLs, which playAdAsync fires after saving a
        /// header-bidding session.
        /// </summary>
        private Task<string> PlayMediatedAd_Impl(string placementId, AdConfig config, string adMarkup)
        {
            try
            {
                // This also repeats the initialization, markup and placement checks.
                if (!this.IsMediatedAdPlayable(placementId, adMarkup))
                {
                    Log.Error("You must load assets (LoadMediatedAd) successfully before calling PlayMediatedAd.");
                    return Task.FromResult<string>(null);
                }
                // The test for Playable is based on the Event ID, so get the event ID from the AdMarkup.
                string eventId = InstanceManager.Environemnt[m_ns].SdkTokenApiController.GetEventIdFromAdMarkup(adMarkup);

                AdMarkupModel adMarkupModel = InstanceManager.Environemnt[m_ns].SdkTokenApiController.ParseAdMarkup(adMarkup);
                if (!adMarkupModel.VerifyMarkupIsGood())
                {
                    Log.Error("Can't play Ad because markup is bad.");
                    return Task.FromResult<string>(null);
                }

                AdManager adManager = InstanceManager.Environemnt[m_ns].AdManagers[placementId];
                // Resets to Constants.k_badHbEventId and version 0, so the stored bid from
                // LoadMediatedAd no longer applies once play begins.
                adManager.m_lastHbEventId = Constants.k_badHbEventId;
                adManager.m_lastHbVersion = 0;

                // The event ID lets GetBundleToPlayAsync pick this bid's bundle instead of any
                // cached one.
                return this.playAdAsync(config, placementId, eventId, adMarkupModel.TrackingURLs);
            }
            catch (Exception e) { Log.Error(e.ToString()); }
            return Task.FromResult<string>(null);
        }

		/// <summary>
		/// Plays a regular ad for a named placement. Header-bidding placements return null and log
		/// the error text passed to IsPlacementAnHbPlacement.
		/// </summary>
		public IAsyncOperation<string> PlayAdAsync(AdConfig config, string placement)
		{
			try
			{
                if (this.IsPlacementAnHbPlacement(placement, "Don't call PlayAdAsync() for Header Bidding Ads.  Instead, use PlayMediatedAd()."))
                    return Task.FromResult<string>(null).AsAsyncOperation();

				return playAdAsync(config, placement).AsAsyncOperation();
			}
			catch (Exception e) { Log.Error(e.ToString()); }
            return Task.FromResult<string>(null).AsAsyncOperation();
        }

        /// <summary>
        /// Plays the first placement in config order. It returns null when there are no placements
        /// or when that first one is header bidding.
        /// </summary>
        public IAsyncOperation<string> PlayAdAsync(AdConfig config)
        {
            try
            {
                string[] Placements = InstanceManager.Environemnt[m_ns].Placements;
                if (Placements == null || Placements.Length == 0)
                {
                    Log.Error("PlayAdAsSync: No Ads to Play Now");
                    return Task.FromResult<string>(null).AsAsyncOperation();
                }
                // Only Placements[0] is considered; later placements are never tried.
                if (this.IsPlacementAnHbPlacement(Placements[0], "Don't call PlayAdAsync() for Header Bidding Ads.  Instead, use PlayMediatedAd()."))
                    return Task.FromResult<string>(null).AsAsyncOperation();

                return playAdAsync(config, Placements[0]).AsAsyncOperation();
            }
            catch (Exception e) { Log.Error(string.Format("PlayAdAsync2: Couldn't play Ad {0}", e.ToString())); }
            return Task.FromResult<string>(null).AsAsyncOperation();
        }

		/// <summary>
		/// Returns the played bundle ID once playback has started, or null. Each early failure
		/// records a failed publisher play with the call timestamp. The placement is claimed in
		/// m_isPlaying under a lock; showAd then creates the player on the UI thread, loads the
		/// bundle, starts playback and saves the session.
		/// </summary>
		private async Task<string> playAdAsync(AdConfig config, string placement, string eventId = null, List<string> trackingUrls = null)
		{
			// Taken before awaiting m_ready, so time spent waiting for startup counts in the
			// recorded timing.
			var whenPublisherCalled = MiscUtils.GetTimeStamp();
            // Blocks until startup has an outcome. A call made during startup waits rather than
            // failing.
            if (!await this.m_ready.Task)
            {
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                return null;
            }

            lock (this.initializedLock)
            {
                if (!this.isInitialized)
                {
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                    return null;
                }
            }

            // Only placements from the last applied /config have managers.
            if (!InstanceManager.Environemnt[m_ns].AdManagers.ContainsKey(placement))
            {
                this.Log.Warn("Can't play Ad {0} because it was not listed in /config response.", placement);
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                return null;
            }

            // A sleeping placement cannot play, with no header-bidding exception here, unlike
            // InternalLoadAd.
            if (InstanceManager.Environemnt[m_ns].AdManagers[placement].IsSleeping())
            {
                this.Log.Warn("Can't play Ad {0} because it is sleeping", placement);
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                return null;
            }

            // Locking the dictionary makes check-and-claim atomic. Of two concurrent calls for one
            // placement, the second sees a non-None style and fails.
            lock (this.m_isPlaying)
            {
                if (!this.m_isPlaying.ContainsKey(placement))
                {
                    this.m_isPlaying[placement] = AdViewStyle.None;
                }

                if (this.m_isPlaying[placement] != AdViewStyle.None)
				{
					this.Log.Warn("Ad for this placement already playing");

                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                    return null;
				}
                // Any FullScreen entry, for any placement, blocks every new play, including Flex
                // plays.
                if (IsFullScreenAdPlaying())
                {
                    this.Log.Warn("Some ad already playing in FullScreen mode");

                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                    return null;
                }
                // Example: a config with an AdContainer maps to Flex, a config without one maps to
                // FullScreen, and so does a null config, which is replaced below by one without a
                // container, so the ad fills the app's content.
                this.m_isPlaying[placement] = config != null && config.AdContainer != null ? AdViewStyle.Flex : AdViewStyle.FullScreen;
            }

            try
            {
                if (config == null)
                {
                    config = new AdConfig();
                }

                // Orientation is recorded from the config as given, or from the default config
                // when none was passed.
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberOrientationByPublisher(config.Orientation);

                // There are a few pieces of AdConfig that are stored on /config response;  copy those to Ad Config now:
                if (InstanceManager.Environemnt[m_ns].Config.Placements != null)
                {
                    foreach (var p in InstanceManager.Environemnt[m_ns].Config.Placements)
                    {
                        // The server's is_incentivized value replaces whatever the publisher set
                        // for this placement.
                        if (p.referenceId.Equals(placement))
                        {
                            config.Incentivized = p.isIncentivized;
                            break;
                        }
                    }
                }

                // Run again before each play.
                InstanceManager.Environemnt[m_ns].GDPRManager.CheckWatchForTimeout();
                Windows.Graphics.Display.DisplayOrientations curOrienation = Windows.Graphics.Display.DisplayOrientations.None;
                Windows.Graphics.Display.DisplayOrientations origOrienation = Windows.Graphics.Display.DisplayOrientations.None;

                IAdViewPlay player = null;
                // Must run on the UI thread, as in showAd. The player gets a clone of config, so
                // later changes to config do not reach it. It is registered in m_adPlayers for the
                // close methods.
                Func<IAdViewPlay> getPlayer = delegate()
                {
                    IAdViewPlay player_ = InstanceManager.Environemnt[m_ns].AdPlayer;
                    // The ad is hosted in the publisher's container content when given, otherwise
                    // in the app's current content.
                    UIElement content = config.AdContainer != null ? config.AdContainer.Content : ContentUtils.CurrentContent;
                    player_.Initialize(config.Clone(), content, placement);
                    m_adPlayers[placement] = player_ as AdViewContainer;
                    return player_;
                };

                // Used on both the normal end path and the failure path. It disposes the player,
                // clears its m_adPlayers entry, restores the rotation preference, and frees the
                // placement in m_isPlaying even if disposal throws.
                Func<Task> disposePlayer = async delegate ()
                {
                    try
                    {
                        if (player != null)
                        {
                            player.Dispose();
                            player = null;

                            m_adPlayers[placement] = null;
                        }

                        // Two assignments; the final value is the rotation preference saved before
                        // the player was created.
                        DisplayInformation.AutoRotationPreferences = curOrienation;
                        DisplayInformation.AutoRotationPreferences = origOrienation;

                        // Freeing the slot here lets the next PlayAdAsync for this placement
                        // proceed.
                        this.m_isPlaying[placement] = AdViewStyle.None;
                    }
                    catch (Exception e)
                    {
                        this.Log?.Error(e.ToString());
                        this.m_isPlaying[placement] = AdViewStyle.None;
                    }
                };

                AdManager am = InstanceManager.Environemnt[m_ns].AdManagers[placement];

                // Returns the bundle once playback reports its start, or null on any failure
                // before that. The OnStartEnd handler, the session save and the SessionToAd entry
                // meet through beginShowAd and adSessionInfo.ready.
                Func<Task<AdBundle>> showAd = async delegate ()
                {
                    // Completed by the OnStartEnd handler: with player.Ad on start, or with null
                    // when the end arrives before any start.
                    TaskCompletionSource<AdBundle> beginShowAd = new TaskCompletionSource<AdBundle>();
                    AdBundle ad = null;
                    // The session is created for the placement before any bundle is known. Its ad
                    // data is filled in only after start.
                    AdSession session = new AdSession(placement);
                    ConcurrentDictionary<string, AdManager> adManagers = null;
                    bool isAdViewLoaded = false;
                    bool hasStarted = false;

                    // Registers the bundle in SessionToAd before PlayAd, so an end event can find
                    // its session. The entry's ready task stays open until the session row is
                    // saved.
                    Func<Task> startPlayback = delegate ()
                    {
                        SessionToAd[player.Ad.Id] = new adSessionInfo
                        {
                            Id = session.Id,
                            ready = new TaskCompletionSource<bool>()
                        };

                        // Start and end times are set both before and after PlayAd, so a very
                        // short ad still has equal, recent timestamps.
                        return MiscUtils.ExecuteActionInUIThreadAsync(delegate ()
                        {
                            session.StartTime = session.EndTime = DateTime.Now;
                            player.PlayAd();
                            session.StartTime = session.EndTime = DateTime.Now;
                        }, Log);
                    };

                    // Returns at once when the player's page is already the target content.
                    // Otherwise it subscribes to Loaded, hands the player to DisplayAdController,
                    // and waits. A null page counts as loaded immediately.
                    Func<Task> waitForPageLoad = async delegate ()
                    {
                        bool isShown;
                        if (config.AdContainer != null)
                            isShown = config.AdContainer.Content == player.Page;
                        else
                            isShown = ContentUtils.CurrentContent == player.Page;
                        // Skipping here avoids waiting for a Loaded event that has already fired.
                        if (isShown)
                            return;

                        TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
                        RoutedEventHandler handlerPlayerViewLoaded = delegate (object s, RoutedEventArgs arg)
                        {
                            loaded.SetResult(true);
                        };

                        // The handler is attached before the display call below, so a Loaded
                        // raised during that call is not missed.
                        if (player.Page != null)
                            player.Page.Loaded += handlerPlayerViewLoaded;
                        else
                            loaded.SetResult(true);

                        // Replaces publisher content with the ad view.
                        InstanceManager.Environemnt[m_ns].DisplayAdController.HidePublisherContentAndDisplayAd(config, placement, player);

                        isAdViewLoaded = await loaded.Task;
                        if (player.Page != null)
                            player.Page.Loaded -= handlerPlayerViewLoaded;
                    };

                    // Waiting for the page to load before LoadAdAsync avoids the blink noted
                    // inside; isAdViewLoaded keeps it from running twice.
                    Func<Task> loadAdView = async delegate ()
                    {
                        // This allows to wait for ad to be loaded;
                        // without this wait we get visual blink.
                        try
                        {
                            if (!isAdViewLoaded)
                            {
                                await MiscUtils.ExecuteTaskInUIThreadAsync(waitForPageLoad, Log);
                            }
                        }
                        catch (Exception e)
                        {
                            Log?.Error(e.ToString());
                        }
                    };

                    // The orientation values are read on the UI thread, since
                    // DisplayInformation.GetForCurrentView needs a view thread, and the player is
                    // created there too.
                    await MiscUtils.ExecuteActionInUIThreadAsync(delegate ()
                    {
                        curOrienation = DisplayInformation.GetForCurrentView().CurrentOrientation;
                        origOrienation = DisplayInformation.AutoRotationPreferences;
                        player = getPlayer();
                    }, Log);

                    // Subscribed before any play, so no start or end is missed. OnStateChanged
                    // runs first; its returned action, which raises OnAdStart or OnAdEnd, is
                    // invoked after beginShowAd is resolved.
                    player.OnStartEnd += async delegate (object sender, StartEndEvent arg)
                    {
                        try
                        {
                            // An end with no start before it never gets its session saved, so the
                            // entry that startPlayback registered is released with false here.
                            if (!arg.IsEnd)
                                hasStarted = true;
                            else if (!hasStarted && SessionToAd.TryGetValue(player.Ad.Id, out adSessionInfo unstarted))
                                unstarted.ready.TrySetResult(false);
                            Action onStateChanged = await this.OnStateChanged(sender, arg, placement);
                            // On end the ad is removed, publisher content comes back and
                            // disposePlayer runs. An end with no prior start also resolves
                            // beginShowAd with null.
                            if (arg.IsEnd)
                            {
                                await InstanceManager.Environemnt[m_ns].DisplayAdController.RemoveAdAndShowPublisherContent(placement, player, disposePlayer, player.EndUnexpectedly);
                                if (!beginShowAd.Task.IsCompleted)
                                    beginShowAd.SetResult(null);
                            }
                            else
                            {
                                // A second start would make SetResult throw; the catch below logs
                                // that.
                                beginShowAd.SetResult(player.Ad);
                            }

                            // Subscribers are notified only after beginShowAd is resolved.
                            onStateChanged?.Invoke();
                        }
                        catch (Exception e)
                        {
                            Log?.Error(e.ToString());
                        }
                    };

                    try
                    {
                        // A bundle is requested only when the manager reports one available.
                        // eventId is null for regular ads and selects the bid for header bidding.
                        if (await am.isAdAvailableAsync())
                        {
                            ad = await am.GetBundleToPlayAsync(eventId);
                        }

                        // Play and mute are recorded against the bundle ID when a bundle exists,
                        // otherwise against the event ID.
                        if (ad != null)
                        {
                            InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(ad.Id, whenPublisherCalled, true);
                            InstanceManager.Environemnt[m_ns].SessionDataController.RememberMuteByPublisher(ad.Id, !config.SoundEnabled);
                        }
                        else
                        {
                            InstanceManager.Environemnt[m_ns].SessionDataController.RememberMuteByPublisher(eventId, !config.SoundEnabled);
                        }
                    }
                    catch (Exception e)
                    {
                        Log?.Error(e.ToString());
                        InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                        return null;
                    }

                    if (ad == null)
                    {
                        Log?.Error("Bundle was bad -- can't play");
                        InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                        return null;
                    }

                    // May force START_MUTED on the bundle when the publisher disabled sound.
                    this.SetupSoundBasedOnPublisherRequest(config, ad);
                    // The current player is handed to the MRAID expand/resize controller before
                    // consent and loading.
                    InstanceManager.Environemnt[m_ns].MraidExpandResizeController.CurrentPlayer = player;

                    // Consent is settled for this player and bundle before the ad view is loaded.
                    await InstanceManager.Environemnt[m_ns].GDPRManager.CheckForConsent(player, ad, this.Log);

                    adManagers = InstanceManager.Environemnt[m_ns].AdManagers;

                    bool success = false;
                    if (ad != null)
                    {
                        this.Log.Trace("Playing cached ad");
                        await loadAdView();
                        try
                        {
                            success = await player.LoadAdAsync(ad, session);
                        }
                        catch (Exception e)
                        {
                            this.Log?.Error(e.ToString());
                            success = false;
                        }
                    }

                    // On failure, on the UI thread: restore publisher content, dispose the player,
                    // report the bundle as bad, and refresh the playable flag from the manager.
                    // Null is returned.
                    if (!success)
                    {
                        this.Log.Trace("No valid ads are available, can't play");

                        // All of this runs on the UI thread, since RestoreContent and Dispose
                        // touch XAML content.
                        await MiscUtils.ExecuteTaskInUIThreadAsync(async delegate ()
                        {
                            InstanceManager.Environemnt[m_ns].PreviousUIController.RestoreContent(player.AdContext.AdConfig.AdContainer, placement);
                            await disposePlayer();
                            if (ad != null)
                                await adManagers[placement].NotifyAdIsBad(ad.Id);
                            // The flag is recomputed rather than set to false, because the manager
                            // may have another bundle.
                            m_adPlayable[placement] = await adManagers[placement].isAdAvailableAsync();
                        }, this.Log);
                        return null;
                    }

                    // Starts playback, then waits below for the player to report start or end.
                    await startPlayback();

                    // Null means the ad ended before it started.
                    AdBundle playedAd = await beginShowAd.Task;
                    if (playedAd == null)
                    {
                        InstanceManager.Environemnt[m_ns].SessionDataController.RememberPlayAdByPublisher(eventId, whenPublisherCalled, false);
                        return null;
                    }

                    // Session fields are filled only after start, so the row saved below always
                    // belongs to an ad that began.
                    session.AdData = playedAd.RequestAd;
                    session.ReadyIn = playedAd.ReadyIn;
                    session.User = config.UserId;
                    session.Incentivized = config.Incentivized;
                    if (!string.IsNullOrWhiteSpace(playedAd.BannerSize))
                        session.BannerSize = playedAd.BannerSize;
                    session.IsHeaderBidding = InstanceManager.Environemnt[m_ns].AdManagers[placement].isHeaderBidding;

                    // Saved inside a bulk write on db. A failed save releases the end handling
                    // with false, as there is no row for it to finish.
                    try
                    {
                        await db.BulkWriteAsync(delegate ()
                        {
                            sessions.Save(session);
                        });
                    }
                    catch (Exception)
                    {
                        this.SessionToAd[playedAd.Id].ready.TrySetResult(false);
                        throw;
                    }

                    // Releases OnStateChanged's end handling, which waits on this before loading
                    // the saved row.
                    this.SessionToAd[playedAd.Id].ready.SetResult(true);

                    // Tracking URLs are fired only for header bidding, and only after the session
                    // is saved.
                    if (session.IsHeaderBidding)
                    {
                        InstanceManager.Environemnt[m_ns].SdkTokenApiController.FireTrackingUrls(trackingUrls);
                    }

                    return playedAd;
                };

                // Success path: an MREC placement that was not auto-cached switches to
                // auto-caching, the placement is marked unplayable, the ad view is saved for the
                // vision controller, and the ID is returned. m_isPlaying stays set until
                // disposePlayer runs at the end of the ad.
                AdBundle result = await showAd();
                if (result != null)
                {
                    // Reads m_adPlayers, which still holds this player, because disposal happens
                    // only at the ad's end.
                    this.IfAdIsNonAutoCachedMrecAdThenLoadIt(placement);
                    this.m_adPlayable[placement] = false;
                    InstanceManager.Environemnt[m_ns].SdkVisionController.SaveAdView(placement, result);
                    return result.Id;
                }

                // Failure after the slot was claimed: the slot is freed here, as disposePlayer may
                // not have run.
                this.m_isPlaying[placement] = AdViewStyle.None;
                return null;
            }
            catch (Exception e)
            {
                Log.Error("PlayAd", e);
                this.m_isPlaying[placement] = AdViewStyle.None;
                return null;
            }
        }

        /// <summary>
        /// Handles player start and end, and returns an action that raises OnAdStart or OnAdEnd for
        /// the caller to invoke later. Start marks the placement unplayable and reports the ad as
        /// seen. End finishes the saved session, updates nextPlayTime, removes the SessionToAd
        /// entry, reports the session and asks the manager for availability.
        /// </summary>
        private async Task<Action> OnStateChanged(object sender, StartEndEvent e, string placement)
        {
            IAdViewPlay player = (IAdViewPlay)sender;
            string adid = player.Ad.Id;
            string campaignId = string.Empty;
            string creativeId = string.Empty;
            // The campaign string is split into campaign and creative IDs; both stay empty when
            // Campaign is blank.
            if (!string.IsNullOrWhiteSpace(player.Ad.Campaign))
                MiscUtils.ParseCampaignAndCreative(player.Ad.Campaign, out campaignId, out creativeId, Log);

            Action ret = null;
            // Start branch. The action raises OnAdStart on a background task, and only when
            // handlers exist.
            if (!e.IsEnd)
            {
                ret = delegate ()
                {
                    Log.Info(string.Format("Start Play of Creative ID {0} for Campaign {1}", creativeId, campaignId));
                    EventHandler<AdEventArgs> onAdStart = EventRegistrationTokenTable<EventHandler<AdEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdStartTable).InvocationList;
                    if (onAdStart != null)
                    {
                        Log.Info(string.Format("Raising event OnAdStart(Id: {0}, placement: {1})", adid, placement));
                        Task.Run(delegate ()
                        {
                            try
                            {
                                InstanceManager.Environemnt[m_ns].SessionDataController.RememberWillShowAd(adid);
                                onAdStart.Invoke(this, new AdEventArgs(adid, placement, campaignId, creativeId));
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex.ToString());
                            }
                        });
                    }
                };

                // The playing bundle is consumed, so the placement is unplayable until the manager
                // reports another.
                this.m_adPlayable[placement] = false;

                // Streaming ads are not reported as seen to the AdManager.
                if (!player.IsStreaming)
                {
                    await InstanceManager.Environemnt[m_ns].AdManagers[placement].NotifyAdIsSeen(adid);
                }

                return ret;
            }

            // End branch. An unknown bundle ID, for example an end that came before startPlayback
            // registered it, only logs a warning and returns a null action.
            adSessionInfo sessionInfo = null;
            string adseen = null;
            if (SessionToAd.ContainsKey(adid))
            {
                sessionInfo = SessionToAd[adid];
            }

            // Without a session entry there is nothing to report and no OnAdEnd is raised.
            if (sessionInfo == null)
            {
                Log.Warn("Got state check for unknown session");
                return ret;
            }

            try
            {
                // Waits until playAdAsync has saved the row, so LoadByKey below finds it. False
                // means no row was saved (an end before any start, or a failed save): the entry
                // is dropped and no OnAdEnd is raised.
                if (!await sessionInfo.ready.Task)
                {
                    SessionToAd.TryRemove(adid, out sessionInfo);
                    return ret;
                }

                AdSession session = null;
                // Loading, updating and saving the row happen in one bulk write. adseen is set
                // inside it, so the report below runs only when this block completes.
                await db.BulkWriteAsync(delegate ()
                {
                    session = sessions.LoadByKey(sessionInfo.Id);
                    adseen = player.Ad.Id;
                    session.EndTime = DateTime.Now;
                    sessions.Save(session);

                    try
                    {
                        double delay;
                        // The delay is in seconds, read from the bundle's RequestAd JSON. Example:
                        // 90 sets nextPlayTime to now plus 90 s, -5 becomes 0, and 100000 s (about
                        // 27.8 h) becomes 24 h. Bad JSON throws and is logged without changing
                        // nextPlayTime.
                        if (JsonUtils.TryGetNamedValue<double>(JsonValue.Parse(player.Ad.RequestAd).GetObject(), "delay", out delay, 0.0))
                        {
                            TimeSpan delayTime = TimeSpan.FromSeconds(delay);
                            // Negative delays are treated as zero and delays over a day are capped
                            // at 24 hours.
                            if (delayTime.TotalMilliseconds < 0)
                            {
                                this.Log.Warn("Sleep before next play is lower than 0. Replaced to 0s");
                                delayTime = TimeSpan.FromSeconds(0);
                            }
                            else if (delayTime.TotalHours > 24)
                            {
                                this.Log.Warn("Sleep before next play is greater than 24h. Replaced to 24h");
                                delayTime = TimeSpan.FromHours(24);
                            }
                            // AdManager_AdAvailability waits until this time before updating
                            // playable flags.
                            nextPlayTime = DateTime.Now + delayTime;
                        }
                    }
                    catch (Exception delayError)
                    {
                        Log.Error("Error fetching play delay", delayError);
                    }

                    // Removing the entry means a repeated end event for the same bundle is treated
                    // as unknown.
                    lock (SessionToAd)
                    {
                        adSessionInfo remove;
                        SessionToAd.TryRemove(player.Ad.Id, out remove);
                    }

                    // Built inside the write so it can use the loaded session. The handler list is
                    // read when the action runs, and the handlers are invoked on a background
                    // task.
                    ret = delegate ()
                    {
                        EventHandler<AdEndEventArgs> onAdEnd = EventRegistrationTokenTable<EventHandler<AdEndEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onAdEndTable).InvocationList;
                        if (onAdEnd != null)
                        {
                            // watched is the longest recorded play duration, or TimeSpan.MinValue
                            // when none was recorded.
                            var watched = session.PlaysDuration.Count > 0 ? session.PlaysDuration.Max() : TimeSpan.MinValue;
                            // A call to action counts as clicked when session.Clicks contains
                            // "download" or "cta".
                            var ctaClicked = session.Clicks.Contains("download") || session.Clicks.Contains("cta");
                            Log.Info(string.Format("Raising event OnAdEnd(CallToActionClicked: {0}, Id: {1}, placement: {2}, isCompletedView: {3}, watched: {4})",
                                ctaClicked,
                                adid,
                                placement,
                                session.IsCompletedView,
                                watched));
                            Task.Run(delegate ()
                            {
                                try
                                {
                                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberCloseEvent(adid);
                                    // The close event is recorded before the handlers run. The
                                    // last argument comes from CalculateMSFTNotify.
                                    onAdEnd.Invoke(this, new AdEndEventArgs(adid, ctaClicked, placement, session.IsCompletedView, watched, this.CalculateMSFTNotify(session)));
                                }
                                catch (Exception endError)
                                {
                                    Log.Error(endError.ToString());
                                }
                            });
                        }
                    };
                });

                // The report and the availability recheck run only after the bulk write finished
                // setting adseen.
                if (adseen != null)
                {
                    await SendAdReport(session);

                    // Triggers AdManager_AdAvailability, which waits for the nextPlayTime just set
                    // before updating the flag.
                    InstanceManager.Environemnt[m_ns].AdManagers[placement].FireAddAvailabilityChanges();
                    Log.Info(string.Format("Finished Play of Creative ID {0} for Campaign {1}", creativeId, campaignId));
                }
            }
            catch (Exception ex)
            {
                Log.Error("OnStateChanged", ex);
            }

            return ret;
        }

        /// <summary>
        /// An incentivized session yields its completed-view flag; any other session yields true.
        /// Example: incentivized and skipped gives false, non-incentivized and skipped gives true.
        /// An exception gives false.
        /// </summary>
        private bool CalculateMSFTNotify(AdSession session)
        {
            bool result = false;
            try
            {
                if (session.Incentivized)
                    result = session.IsCompletedView;
                else
                    result = true;
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
            return result;
        }

        /// <summary>
        /// Called inside the m_isPlaying lock in playAdAsync, so it sees the same claims that are
        /// checked there.
        /// </summary>
        internal bool IsFullScreenAdPlaying()
        {
            try
            {
                if (m_isPlaying == null)
                    return false;
            }
            catch (Exception e)
            {
                this.Log.Error(e.ToString());
                return false;
            }

            // Scans every placement's style; one FullScreen entry is enough.
            return m_isPlaying.Values.Contains(AdViewStyle.FullScreen);
        }

        /// <summary>
        /// After a successful play, if the bundle uses an MREC template and the placement is not
        /// already in Infinite mode, it switches to Infinite, starts a fetch and runs a load. Later
        /// MREC plays for the placement are then cached ahead of time.
        /// </summary>
        private void IfAdIsNonAutoCachedMrecAdThenLoadIt(string placement)
        {
            try
            {
                // Reads the bundle from the player still registered for the placement.
                RequestAdResponse response = new RequestAdResponse(m_adPlayers[placement].Ad.RequestAd, Log);
                if (response.IsMrecTemplate())
                {
                    ConcurrentDictionary<string, AdManager> adManager = InstanceManager.Environemnt[m_ns].AdManagers;

                    // An Infinite placement is skipped, so this runs at most once per placement
                    // until config resets the mode.
                    if (adManager[placement].AdFetch != AdManager.AdFetchMode.Infinite)
                    {
                        adManager[placement].AdFetch = AdManager.AdFetchMode.Infinite;
                        adManager[placement].TryToFetchAd();
                        this.InternalLoadAd(placement);
                        Log.Info(string.Format("{0} is a non-autocached MREC Ad;  Since we just played, we're auto-caching now", placement));
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Can only mute: when sound is disabled and the bundle already has a START_MUTED setting,
        /// that setting becomes "true". Bundles without the key, and sound-enabled configs, are
        /// left unchanged.
        /// </summary>
        private void SetupSoundBasedOnPublisherRequest(AdConfig config, AdBundle ad)
        {
            try
            {
                // A null config or a bundle without a setting map throws; the catch logs it.
                if (!config.SoundEnabled && ad.TemplateSettingMap.ContainsKey("START_MUTED"))
                    ad.TemplateSettingMap["START_MUTED"] = "true";
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        #endregion Play Ad

        #region Consent

        /// <summary>
        /// Get the GDPR consent that applies to all Placements: publisher, system, and device.
        /// </summary>
        /// <returns>Consent</returns>
        public ConsentDecision? GetCurrentConsentStatus()
        {
            ConsentDecision? result;
            try
            {
                // Reads the internal status, which has more states than the public enum.
                ZentezaConsentStatusInternal internalConsent = InstanceManager.Environemnt[m_ns].GDPRManager.GetInternalConsentStatus();
                // Accepted maps to accepted. Denied and VungledDeniedByTimeout both map to denied.
                // Unknown and any unlisted value map to null.
                switch (internalConsent)
                {
                    case ZentezaConsentStatusInternal.ZentezaConsentAccepted:
                        result = ConsentDecision.ZentezaConsentAccepted;
                        break;
                    case ZentezaConsentStatusInternal.ZentezaConsentDenied:
                    // A timeout denial is reported the same as an explicit denial.
                    case ZentezaConsentStatusInternal.VungledDeniedByTimeout:
                        result = ConsentDecision.ZentezaConsentDenied;
                        break;
                    // Null means no decision yet, as opposed to a denial.
                    case ZentezaConsentStatusInternal.ZentezaConsentUnknown:
                        result = null;
                        break;
                    default:
                        Log.Error(string.Format("Bad Consent Value! {0}", internalConsent));
                        result = null;
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
                result = null;
            }

            return result;
        }

        public void UpdateConsentStatus(ConsentDecision status, string version)
        {
            try
            {
                ZentezaConsentStatusInternal internalStatus;
                // Maps the public decision to the internal status. ZentezaDeniedByTimeout keeps its
                // own internal state.
                switch (status)
                {
                    case ConsentDecision.ZentezaConsentAccepted:
                        internalStatus = ZentezaConsentStatusInternal.ZentezaConsentAccepted;
                        break;
                    case ConsentDecision.ZentezaConsentDenied:
                        internalStatus = ZentezaConsentStatusInternal.ZentezaConsentDenied;
                        break;
                    case ConsentDecision.ZentezaDeniedByTimeout:
                        internalStatus = ZentezaConsentStatusInternal.VungledDeniedByTimeout;
                        break;
                    // Any value not listed, including ones added to the enum later, becomes
                    // unknown.
                    default:
                        internalStatus = ZentezaConsentStatusInternal.ZentezaConsentUnknown;
                        break;
                }

                // The version is passed through unchanged with the status.
                InstanceManager.Environemnt[m_ns].GDPRManager.UpdateConsentStatusByPublisher(internalStatus, version);
            }
            catch (Exception e) { Log.Error(string.Format("UpdateConsentStatus() {0}", e.ToString())); }
        }

        /// <summary>
        /// Returns null when the GDPR manager throws.
        /// </summary>
        public string GetConsentMessageVersion()
        {
            try
            {
                return InstanceManager.Environemnt[m_ns].GDPRManager.GetConsentMessageVersion();
            }
            catch (Exception e) { Log.Error(string.Format("GetConsentMessageVersion() {0}", e.ToString())); }
            return null;
        }

        /// <summary>
        /// Used to reset the stored consent status to unknown; exceptions are only logged.
        /// </summary>
        internal void ResetConsentStatusToUnkown()
        {
            try
            {
                InstanceManager.Environemnt[m_ns].GDPRManager.ResetConsentStatusToUnknown();
            }
            catch (Exception e) { Log.Error(e.ToString()); }
        }

        #endregion //Consent

        #region flexview
        /// <summary>
        /// Requires a live player for the placement. Only FlexView or MREC templates can be closed,
        /// unless s_allowCloseOfAllAdTypes is set. The dismissal is recorded before ForceClose,
        /// which closes in the background, so the method returns before the ad is gone.
        /// </summary>
        public void CloseFlexViewAd(string placementId)
        {
            try
            {
                // A null entry means the player was already disposed by the end of its ad.
                if (!m_adPlayers.ContainsKey(placementId) || m_adPlayers[placementId] == null)
                {
                    Log.Error(string.Format("Can't stop Ad because we don't have a player for {0}.", placementId));
                    return;
                }

                RequestAdResponse rar = new RequestAdResponse(m_adPlayers[placementId].Ad.RequestAd, this.Log);
                // The template type is read from the playing bundle's RequestAd.
                if (!rar.IsFlexViewTemplate() && !rar.IsMrecTemplate() && !s_allowCloseOfAllAdTypes)
                {
                    Log.Error(string.Format("You can only stop FlexView and MREC Ads. {0} is not a FlexView/MREC Ad.", placementId));
                    return;
                }

                // Recorded as a publisher dismissal.
                InstanceManager.Environemnt[m_ns].SessionDataController.RememberPublisherDismissedAd(m_adPlayers[placementId].Ad.Id);
                this.ForceClose(placementId);
            }
            catch (Exception e)
            {
                Log.Error(string.Format("CloseFlexViewAd {0}", e.ToString()));
            }
        }

		/// <summary>
		/// Closes the placement's player on the thread pool. Nothing happens when no player is
		/// registered or the entry is null.
		/// </summary>
		internal void ForceClose(string placementId)
		{
			Task.Run(() => {
				try
				{
					if (m_adPlayers.ContainsKey(placementId))
					{
						if (m_adPlayers[placementId] != null)
							m_adPlayers[placementId].ForceClose();
					}
				}
				catch (Exception e)
				{
					this.Log.Error(e.ToString());
				}
			});
		}

        /// <summary>
        /// Like ForceClose, but asks the player to close itself through closeAsync. That call is
        /// not awaited, so completion and its errors are not observed here.
        /// </summary>
        internal void PoliteClose(string placementId)
        {
            Task.Run(() => {
                try
                {
                    if (m_adPlayers.ContainsKey(placementId))
                    {
                        if (m_adPlayers[placementId] != null)
                            m_adPlayers[placementId].closeAsync();
                    }
                }
                catch (Exception e)
                {
                    this.Log.Error(e.ToString());
                }
            });
        }

        /// <summary>
        /// Closes the placement's ad after the given number of seconds, using CloseFlexViewAd, so
        /// the same template rules apply. Example: 15 closes whatever player occupies the placement
        /// 15 s later, even if a newer ad has started in it since.
        /// </summary>
        public void SetFlexViewCloseTimeInSec(string placementId, int seconds)
        {
            try
            {
                Task.Run(async delegate ()
                {
                    await MiscUtils.ExecuteActionInUIThreadAsync(delegate ()
                    {
                        // Created on the UI thread, because a DispatcherTimer ticks on the
                        // dispatcher of the thread that creates it.
                        DispatcherTimer timer = new DispatcherTimer();
                        timer.Interval = TimeSpan.FromSeconds(seconds);
                        // Each call creates a separate timer, so several calls for one placement
                        // each close it once.
                        timer.Tick += delegate (object sender, object args)
                        {
                            try
                            {
                                // Stopping on the first tick makes the timer one-shot.
                                timer.Stop();
                                this.CloseFlexViewAd(placementId);
                            }
                            catch (Exception tickError)
                            {
                                this.Log.Error(tickError.ToString());
                            }
                        };
                        timer.Start();
                    }, this.Log);
                });
            }
            catch (Exception e) { Log.Error(e.ToString()); }
        }

        #endregion

        #region Load Config
        /// <summary>
        /// Applies one /config reply. It parses the JSON, lets the controllers read their sections,
        /// creates or updates an AdManager per placement, replaces Placements and PlayableAd,
        /// removes managers for dropped placements, clamps timing values and publishes the config.
        /// Unless noInit is set, it then runs the initialization steps. The finally block always
        /// completes m_configReady.
        /// </summary>
        internal async Task ApplyConfig(string config, bool noInit = false)
        {
            try
            {
                // An unparsable reply records a failed initialization and throws.
                // NetManager_RequestComplete catches that and falls back or reports failure.
                JsonObject reply = JsonUtils.GetJsonFromText(config);
                if (reply == null)
                {
                    this.Log.Warn("ApplyConfig got bad response");
                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberInitializationEnd(false);
                    throw new InvalidOperationException("ApplyConfig got bad response");
                }

                JsonObject obj = null;
                SharedConfig cfg = new SharedConfig();
                // Starts with connection type OTHER; the endpoint and feature readers below can
                // change fields on cfg.
                cfg.StreamingConnection = ConfigConnectionType.OTHER;
                obj = reply.GetNamedObject("config", null);
                if (obj != null)
                {
                    // refresh_time is in milliseconds and becomes the delay before the next
                    // /config fetch, clamped further down.
                    cfg.ConfigUpdateDelay = TimeSpan.FromMilliseconds(JsonUtils.GetNamedValue<double>(obj, "refresh_time"));
                }
                // Feature flags and endpoints are read into cfg before the controllers below,
                // which receive cfg and the raw reply.
                ConfigResponse.GetEnabledFeatures(reply, cfg, this.Log);
                obj = reply.GetNamedObject("playback", null);
                if (obj != null)
                {
                    cfg.StreamingBufferWait = TimeSpan.FromMilliseconds(JsonUtils.GetNamedValue<double>(obj, "buffer_timeout"));
                }
                JsonObject RtbComponentEndpoints = ConfigResponse.ReadEndpoints(reply, cfg, this.Log);

                // Each controller reads its own part of the reply. Order matters where later ones
                // use fields written into cfg by earlier ones.
                InstanceManager.Environemnt[m_ns].OnDeviceDecisioningController.ReadConfigResponse(cfg, reply, RtbComponentEndpoints);
                InstanceManager.Environemnt[m_ns].LoggingController.ReadConfigResponse(cfg, reply, RtbComponentEndpoints);
                InstanceManager.Environemnt[m_ns].SdkTokenApiController.UpdateAfterConfigResponse(cfg, this, reply, RtbComponentEndpoints);
                InstanceManager.Environemnt[m_ns].LoggingController.UpdateAfterConfigResponse(cfg);
                InstanceManager.Environemnt[m_ns].CacheBusterController.UpdateAfterConfigResponse(cfg, this);
                InstanceManager.Environemnt[m_ns].SessionDataController.UpdateAfterConfigResponse(cfg, this, reply);
                // Returns whether the COPPA setting changed. Old data is cleared only after the
                // new config is published below.
                bool coppaConfigChange = InstanceManager.Environemnt[m_ns].CoppaController.UpdateAfterConfigResponse(reply);

                List<string> active = new List<string>();

                // The placements array is located by ConfigController. Null leaves cfg.Placements,
                // launches and the new placement list empty.
                JsonArray placements = InstanceManager.Environemnt[m_ns].ConfigController.GetPlacementsArray(reply);
                ConcurrentDictionary<string, AdManager> adManagers = null;
                string[] firstTimePlacements = null;
                AdPlacementConfig[] launches = null;

                if (placements != null)
                {
                    // Each placement fills cfg.Placements[i] and launches[i] at the same index i.
                    Int32 count = placements.Count;
                    cfg.Placements = new Placement[count];
                    launches = new AdPlacementConfig[count];
                    for (UInt32 i = 0; i < count; i++)
                    {
                        obj = placements.GetObjectAt(i);

                        cfg.Placements[i] = new Placement();
                        cfg.Placements[i].id = JsonUtils.GetNamedValue<string>(obj, "id");
                        cfg.Placements[i].referenceId = JsonUtils.GetNamedValue<string>(obj, "reference_id");
                        // header_bidding defaults to false when absent.
                        cfg.Placements[i].IsHeaderBidding = JsonUtils.GetBoolValueOrDefault(obj, "header_bidding", false, this.Log);
                        TokenApiJson.GetMaxHeaderBiddingCacheSize(obj, cfg, i, this.Log);
                        active.Add(cfg.Placements[i].referenceId);
                        cfg.Placements[i].isAutoCached = JsonUtils.GetBoolValueOrDefault(obj, "is_auto_cached", false, this.Log);

                        // CreateAdManager returns true only for a placement with no existing
                        // manager. Every new manager gets the availability handler here, exactly
                        // once.
                        var created = InstanceManager.Environemnt[m_ns].CreateAdManager(m_ns, InstanceManager.Environemnt[m_ns].EndPoint, AdManager.AdFetchMode.None, cfg.Placements[i].referenceId, cfg.Placements[i].IsHeaderBidding, cfg.Placements[i].MaxHbCache);
                        adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                        // Re-read on each pass, because CreateAdManager may have added an entry.
                        if (created)
                        {
                            // new placement
                            var adManager = adManagers[cfg.Placements[i].referenceId];
                            adManager.AdAvailability += this.AdManager_AdAvailability;
                        }
                        else
                        {
                            var placement = cfg.Placements[i].referenceId;
                            // An existing placement is rebuilt only when ConfigController says it
                            // changed in the last config. Its settings are updated, bundles are
                            // deleted, and then header-bidding tokens are pre-cached or an
                            // auto-cached ad is loaded.
                            if (adManagers.ContainsKey(placement) && InstanceManager.Environemnt[m_ns].ConfigController.DidPlacementChangeInLastConfig(placement))
                            {
                                adManagers[placement].isHeaderBidding = cfg.Placements[i].IsHeaderBidding;
                                adManagers[placement].MaxHeaderBiddingCache = cfg.Placements[i].MaxHbCache;
                                // Old bundles are dropped before caching again, so nothing cached
                                // under the old settings gets played.
                                await adManagers[placement].DeleteAllBundles();
                                if (cfg.Placements[i].IsHeaderBidding)
                                {
                                    await InstanceManager.Environemnt[m_ns].SdkTokenApiController.PreCacheHBBidTokensAfterInitialization(this, new Placement[] { cfg.Placements[i] });
                                }
                                else if (cfg.Placements[i].isAutoCached)
                                {
                                    this.LoadAd(placement);
                                }
                            }
                        }

                        if (cfg.Placements[i].IsHeaderBidding && !cfg.Placements[i].isAutoCached)
                        {
                            // Strangely, IsHeaderBidding implies isAutoCache.  Not sure why.
                            cfg.Placements[i].isAutoCached = cfg.Placements[i].IsHeaderBidding;
                        }

                        // Auto-cached placements, which here include every header-bidding one,
                        // fetch continuously. All others stay idle until LoadAd sets OneShot.
                        if (cfg.Placements[i].isAutoCached)
                            adManagers[cfg.Placements[i].referenceId].AdFetch = AdManager.AdFetchMode.Infinite;
                        else
                            adManagers[cfg.Placements[i].referenceId].AdFetch = AdManager.AdFetchMode.None;

                        // is_incentivized is later copied into the AdConfig at play time.
                        cfg.Placements[i].isIncentivized = JsonUtils.GetBoolValueOrDefault(obj, "is_incentivized", false, this.Log);
                        cfg.Placements[i].SupportedAdFormats = JsonUtils.GetStringListFromJson(obj, "supported_ad_formats", this.Log);
                        cfg.Placements[i].SupportedTemplateTypes = JsonUtils.GetStringListFromJson(obj, "supported_template_types", this.Log);
                        cfg.Placements[i].AdRefreshDurationInSeconds = JsonUtils.GetNullableIntFromJson(obj, "ad_refresh_duration", this.Log);

                        // launches carries the per-placement summary that OnInitCompleted and
                        // OnReInitCompleted hand to subscribers.
                        launches[i] = new AdPlacementConfig(cfg.Placements[i].referenceId, cfg.Placements[i].isAutoCached, cfg.Placements[i].isIncentivized, cfg.Placements[i].IsHeaderBidding, cfg.Placements[i].MaxHbCache );
                    }
                }

                // Keeps the previous list, which CleanupObsoletedAdManagers compares against the
                // new placements.
                firstTimePlacements = InstanceManager.Environemnt[m_ns].Placements;
                InstanceManager.Environemnt[m_ns].Placements = active.ToArray();

                // Need to do this after we've set Placeemnts so GetPlacements() works right.
                this.m_adPlayable = new PlayableAd(this, InstanceManager.Environemnt[m_ns].Placements);

                // GDPR settings, vision settings and clever cache settings are taken from the
                // reply after Placements and PlayableAd are replaced.
                this.GetGDPRSettings(reply);
                InstanceManager.Environemnt[m_ns].SdkVisionController.GetSdkVisionSettings(reply);
                InstanceManager.Environemnt[m_ns].CleverCacheController.GetCleverCacheSettings(reply);

                // Runs after the new list is stored, so managers for dropped placements are shut
                // down only once the new placements are in place.
                await this.CleanupObsoletedAdManagers(cfg.Placements, firstTimePlacements);

                // Negative wait values become 1 ms.
                TimeSpan configReplyWait = cfg.StreamingReplyWait;
                if (configReplyWait.TotalMilliseconds < 0)
                {
                    this.Log.Warn("Config StreamingReplyWait value is lower than 0. Replaced to 1ms");
                    cfg.StreamingReplyWait = TimeSpan.FromMilliseconds(1);
                }

                configReplyWait = cfg.StreamingBufferWait;
                if (configReplyWait.TotalMilliseconds < 0)
                {
                    this.Log.Warn("Config StreamingBufferWait value is lower than 0. Replaced to 1ms");
                    cfg.StreamingBufferWait = TimeSpan.FromMilliseconds(1);
                }

                // Example: refresh_time 500 ms becomes 2 s, 172800000 ms (48 h) becomes 24 h, and
                // 600000 ms stays 10 minutes.
                configReplyWait = cfg.ConfigUpdateDelay;
                if (configReplyWait.TotalSeconds < 2)
                {
                    this.Log.Warn("Config UpdateDelay value is lower than 2s. Replaced to 2s");
                    cfg.ConfigUpdateDelay = TimeSpan.FromSeconds(2);
                }
                else if (configReplyWait.TotalHours > 24)
                {
                    this.Log.Warn("Config UpdateDelay value is greater than 24h. Replaced to 24h");
                    cfg.ConfigUpdateDelay = TimeSpan.FromHours(24);
                }

                // Published only after clamping, so ScheduleConfigUpdateAsync never reads an
                // unclamped delay.
                InstanceManager.Environemnt[m_ns].Config = cfg;

                // Runs after the new config is in place, so clearing sees the updated COPPA state.
                if (coppaConfigChange)
                    await DraleRel.shared.Controllers._6._11.x.CoppaController.ClearOldDataAfterCoppaChange(this.m_ns);

                // Banner and MREC placement checks are isolated, so their errors are logged
                // without stopping initialization.
                try
                {
                    InstanceManager.Environemnt[m_ns].SkinnyBannerController.CheckConfigResponseForBannerPlacements(cfg);
                    InstanceManager.Environemnt[m_ns].SkinnyBannerController.CheckConfigResponseForMrecPlacements(cfg);
                }
                catch (Exception e) { this.Log?.Exception(e); }

                // The steps below run only for a full application, not for a noInit call.
                if (!noInit)
                {
                    // The new-install request and the clever cache purge run on every full
                    // application.
                    await SendNewRequest();
					await InstanceManager.Environemnt[m_ns].CleverCacheController.FullPurge();

                    bool isFirstInit = false;
                    // isFirstInit receives the previous isInitialized value. It is false on the
                    // first successful application and true afterwards, which selects
                    // OnInitCompleted or OnReInitCompleted below.
                    lock (this.initializedLock)
                    {
                        isFirstInit = isInitialized;
                        isInitialized = true;
                    }
                    if (!isFirstInit)
                    {
                        // m_ready is set here only when an OnInitCompleted handler exists. Without
                        // handlers, startup's own TrySetResult(true) resolves it after config.
                        var invocationList = EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onInitCompletedTable).InvocationList;
                        if (invocationList != null)
                        {
                            Log.Info("Raising event OnInitCompleted(ApplyConfig: success)");
                            try
                            {
                                // Resolved before the handlers run, so a handler that calls
                                // PlayAdAsync does not wait on m_ready.
                                m_ready.TrySetResult(true);
                                invocationList(this, new InitCompletedEventArgs(true, launches));
                            }
                            catch (Exception e)
                            {
                                Log.Error(e.ToString());
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // On reapplication only OnReInitCompleted is raised; OnInitCompleted
                            // fires once.
                            var handler = EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.onReInitCompletedTable).InvocationList;
                            handler?.Invoke(this, new InitCompletedEventArgs(true, launches));
                        }
                        catch (Exception e)
                        {
                            Log.Error(e.ToString());
                        }
                    }
                    // Aligns the new PlayableAd with the managers. Header-bidding placements are
                    // false, and other placements take the manager's answer. A value is written
                    // only when it differs, to avoid a redundant notification.
                    if (launches != null)
                    {
                        foreach (var launch in launches)
                        {
                            // A fresh PlayableAd reads false for every placement, so in practice
                            // only placements that now report true are written. Example: a cached
                            // regular placement goes from false to true and raises
                            // OnAdPlayableChanged.
                            var init = this.m_adPlayable[launch.ReferenceId];
                            // Indexing adManagers assumes every launch has a manager, which
                            // CreateAdManager provided in the loop.
                            var result = !launch.IsHeaderBidding && await adManagers[launch.ReferenceId].isAdAvailableAsync();
                            if (init != result)
                                this.m_adPlayable[launch.ReferenceId] = result;
                        }
                    }

                    // Resumes network work, which startup or suspension may have paused.
                    InstanceManager.Environemnt[m_ns].NetworkManager.Resume();

                    // The cache-bust request is sent only on the first successful application.
                    if (!isFirstInit)
                    {
                        await InstanceManager.Environemnt[m_ns].CacheBusterController.SendCacheBustRequest();
                    }

                    // Pre-caches header-bidding bid tokens for all placements in this config.
                    await InstanceManager.Environemnt[m_ns].SdkTokenApiController.PreCacheHBBidTokensAfterInitialization(this, cfg.Placements);

                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberInitializationEnd(true);

                    adManagers = InstanceManager.Environemnt[m_ns].AdManagers;
                    // Re-read after cleanup, so only managers for current placements are pinged.
                    foreach (AdManager am in adManagers.Values)
                    {
                        am.pingEverythingAfterInitialization();
                    }
                }
            }
            finally
            {
                // We check the null-ness here too, because ApplyConfig can be called from Init()
                // (m_configReady will be null) and as part of AdManager_AdAvailability (m_configReady
                // likely will be null).
                if (m_configReady != null)
                {
                    // Cleared after completion, so later applications skip this step; startup
                    // waits on the first completion only.
                    m_configReady.TrySetResult(true);
                    m_configReady = null;
                }
            }
        }

		/// <summary>
		/// Shuts down and removes managers whose placement was in the previous list but not in the
		/// new one. Nothing is removed when either list is null or empty. Example: a config with
		/// zero placements leaves all old managers in place.
		/// </summary>
		private async Task CleanupObsoletedAdManagers(Placement[] placements, string[] oldPlacements)
		{
			ConcurrentDictionary<string, AdManager>
				adManager = InstanceManager.Environemnt[m_ns].AdManagers;

			// The first application has no previous list, so cleanup is skipped.
			if (
				 (placements != null) &&
				 (placements.Length != 0) &&
				 (oldPlacements != null) &&
				 (oldPlacements.Length != 0))
			{
				foreach (string oldPlacementName in oldPlacements)
				{
					// Matches placements on referenceId, the same key used in AdManagers.
					if (placements.Where(p => p.referenceId.Equals(oldPlacementName)).Count() == 0)
					{
						if (adManager.ContainsKey(oldPlacementName))
						{
							// Shuts down first, then unsubscribes, then removes, so cleanup
							// finishes before the manager leaves the dictionary.
							await adManager[oldPlacementName].ShutdownAndCleanup();

							adManager[oldPlacementName].AdAvailability -= AdManager_AdAvailability;

							AdManager am;

							adManager.TryRemove(oldPlacementName, out am);
						}
					}
				}
			}
		}

		/// <summary>
		/// A "gdpr" object in the reply sets the protected-country flag, the consent texts and the
		/// stored consent message version. Without one, GDPR is disabled and every consent text
		/// becomes an empty string. Exceptions are only logged.
		/// </summary>
		private void GetGDPRSettings(JsonObject reply)
		{
			try
			{
				// GetNamedObject with a null default returns null instead of throwing when the key
				// is absent.
				JsonObject obj = reply.GetNamedObject("gdpr", null);
				if(obj != null)
				{
					InstanceManager.Environemnt[m_ns].GDPRManager.GDPREnabled = JsonUtils.GetNamedValue<Boolean>(obj, "is_country_data_protected");
                    InstanceManager.Environemnt[m_ns].GDPRManager.ConsentTitle = JsonUtils.GetStringValue(obj, "consent_title", this.Log);
                    InstanceManager.Environemnt[m_ns].GDPRManager.ConsentMessage = JsonUtils.GetStringValue(obj, "consent_message", this.Log);
                    InstanceManager.Environemnt[m_ns].GDPRManager.ConsentAcceptButtonText = JsonUtils.GetStringValue(obj, "button_accept", this.Log);
                    InstanceManager.Environemnt[m_ns].GDPRManager.ConsentDenyButtonText = JsonUtils.GetStringValue(obj, "button_deny", this.Log);

                    try
                    {
                        // Read separately, so a missing version only clears the stored version and
                        // leaves the other settings in place.
                        string consentMessageVersion = JsonUtils.GetStringValue(obj, "consent_message_version", this.Log);
                        InstanceManager.Environemnt[m_ns].PersistentSettings.GdprLastConsentMessageVersionFromServer = consentMessageVersion;
                        this.Log.Trace(string.Format("Setting to Consent Message Version to {0}", consentMessageVersion));
                    }
                    catch (Exception e)
                    {
                        // On failure the stored version becomes null.
                        this.Log.Error(string.Format("Expect this to fail until 2018-05-25 {0}", e.ToString()));
                        InstanceManager.Environemnt[m_ns].PersistentSettings.GdprLastConsentMessageVersionFromServer = null;
                        this.Log.Trace("Didn't get GDPR Consent Message Version from server!");
                    }
                }
                else
				{
					// No GDPR section: the flag and all four texts are reset, so values from an
					// earlier config do not stay.
					InstanceManager.Environemnt[m_ns].GDPRManager.GDPREnabled = false;

					InstanceManager.Environemnt[m_ns].GDPRManager.ConsentAcceptButtonText =
						InstanceManager.Environemnt[m_ns].GDPRManager.ConsentDenyButtonText =
							InstanceManager.Environemnt[m_ns].GDPRManager.ConsentMessage =
								InstanceManager.Environemnt[m_ns].GDPRManager.ConsentTitle = string.Empty;

					this.Log.Trace("Don't have any GDPR Settings from server!");
				}
			}
			catch (Exception e)
			{
				Log.Error("GetGdprSettings", e);
			}
		}

		/// <summary>
		/// Under configSheduleLock, cancels any queued config request, then queues a new one.
		/// prevConfig travels in the request's Cid2, so the fallback path can recover it. rightNow
		/// uses a zero delay; otherwise the clamped ConfigUpdateDelay is used.
		/// </summary>
		private async Task ScheduleConfigUpdateAsync(string prevConfig, bool rightNow = false)
		{
			await this.configSheduleLock.WaitAsync();
			try
			{
				// Finds config requests still queued from an earlier schedule.
				var foundRequests = await netManager.FindActiveRequestsByCidsAsync(nsConfig);

				// Cancelling first keeps at most one scheduled config request in the group.
				if (foundRequests.Count > 0)
					await netManager.CancelNewRequestByGroup(nsConfig, DateTime.Now);

				// Config.ConfigUpdateDelay must already be set by ApplyConfig when rightNow is
				// false.
				TimeSpan delay;
				if (rightNow)
					delay = TimeSpan.FromSeconds(0);
				else
					delay = InstanceManager.Environemnt[m_ns].Config.ConfigUpdateDelay;

				// Queues the request on a background task, so the lock is released before the
				// request is actually added.
				RequestConfig(delay, prevConfig);
			}
			finally
			{
				this.configSheduleLock.Release();
			}
		}


        /// <summary>
        /// Fire-and-forget wrapper used from the network completion handler; errors are only
        /// logged.
        /// </summary>
        private void ScheduleConfigUpdate(string prevConfig, bool rightNow = false)
        {
            Task.Run(async delegate()
            {
                try
                {
                    await ScheduleConfigUpdateAsync(prevConfig, rightNow);
                }
                catch (Exception e)
                {
                    this.Log.Error(e.ToString());
                }
            });
        }

        /// <summary>
        /// Builds and queues the /config request on the thread pool. The request runs at now plus
        /// delay, carries the previous config in Cid2 when given, and uses the environment's normal
        /// retry count and soft-error period.
        /// </summary>
        private void RequestConfig(TimeSpan delay, string previous = null)
        {
            Task.Run(async delegate ()
            {
                NetworkRequest request = null;
                try
                {
                    request = InstanceManager.Environemnt[m_ns].NetworkRequest;

                    // We aren't 100% clear on what should and shouldn't be in yhe encrypted part.  The platform team says all of it can go in
                    // there, so let's do that.
                    DraleRel.shared.CrossCuttingConcerns.JsonUtils.GetStandardData(this.m_ns, request.Data);

                    // The endpoint is the environment's EndPoint joined with "/config".
                    request.Url = MiscUtils.UriCombine(InstanceManager.Environemnt[m_ns].EndPoint, "/config", this.Log);
                    request.Method = NetworkRequestMethod.POSTJSON;
                    request.RetryCount = InstanceManager.Environemnt[m_ns].RetryAttemptsNormal;
                    request.RetryPeriod = InstanceManager.Environemnt[m_ns].DelayForSoftError;
                    request.Group = this.nsConfig;
                    request.ExpectedContentType = NetworkResultContentType.JSON;
                    // A blank previous config leaves Cid2 as the base request has it.
                    if (!string.IsNullOrWhiteSpace(previous))
                    {
                        request.Cid2 = previous;
                    }
                    // Example: a 10-minute ConfigUpdateDelay schedules the request ten minutes
                    // from now, and a zero delay makes it due immediately.
                    request.When = DateTime.Now + delay;
                    await netManager.AddRequestAsync(request, sendSynchronously: true);
                }
                catch (Exception e)
                {
                    this.Log?.Error(e.ToString());
                    if (request != null)
                        this.Log?.Error(request.ToJsonObject());
                }
            });
        }
        #endregion Load Config

        /// <summary>
        /// Takes a suspending deferral so the OS waits, then works on the thread pool. Before
        /// startup has finished nothing is done. Otherwise it pauses the network (unless resume
        /// already ran), waits 300 ms, and flushes the database. The deferral is completed in
        /// finally on every path.
        /// </summary>
        private void DraleRel_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
		{
			SuspendingDeferral
				deferral = null;

			try
			{
				// Set before the task starts, so DraleRel_Resuming can clear it in time to skip
				// the pause.
				Suspending = true;
				if (e != null)
				{
					Log.Info("Suspending sdk");
					// e can be null, in which case no deferral is taken.
					deferral = e.SuspendingOperation.GetDeferral();
				}

				Task.Run(async delegate()
				{
					try
					{
						// db is assigned during startup, so nothing is flushed before m_ready
						// completes.
						if (!m_ready.Task.IsCompleted)
							return;

						// Read inside the task, so a resume that arrived first keeps the network
						// running.
						if (Suspending)
						{
							InstanceManager.Environemnt[m_ns].NetworkManager.Pause();

							// little dirty hack to wait a bit for networkconnection to breake
							// to fix this we have to start async socket ops after socket connection change
							await Task.Delay(TimeSpan.FromMilliseconds(300));

                            this.db.Flush();
						}

						Log.Trace("Suspending complete");
                        // Flushes even when resume came first, so pending writes are persisted
                        // either way.
                        this.db.Flush();
					}
					catch (Exception taskError) { Log.Error("SDK Task", taskError); }
					finally
					{
						// Runs even when the task throws.
						if (deferral != null)
							deferral.Complete();
					}
				});
			}
			catch (Exception ex) { Log.Error("SDK Suspending", ex); }
		}

		/// <summary>
		/// Clears the suspending flag first, so an in-flight suspend task skips the pause, then
		/// resumes the network.
		/// </summary>
		private void DraleRel_Resuming(object sender, EventArgs e)
		{
			try
			{
				// Must precede Resume; otherwise a suspend task running in between could pause the
				// network again.
				Suspending = false;
				InstanceManager.Environemnt[m_ns].NetworkManager.Resume();
				Log.Info("Resuming sdk ...");
			}
			catch (Exception ex) { Log.Error("DraleRel_Resuming", ex); }
		}

        /// <summary>
        /// Queues an ad report for one session, then deletes its row. It needs
        /// Config.EndpointReportAd from /config; without it the row stays for a later attempt. If
        /// queueing throws, the row also stays and is reported at the next startup.
        /// </summary>
        private async Task SendAdReport(AdSession session)
        {
            try
            {
                NetworkRequest request = InstanceManager.Environemnt[m_ns].NetworkRequest;

                request.Url = InstanceManager.Environemnt[m_ns].Config.EndpointReportAd;
                // The endpoint comes from the last applied config, so reports sent before any
                // config apply stop here.
                if (string.IsNullOrWhiteSpace(request.Url))
                {
                    this.Log.Error("Trying to send a report without a Report Url;  something went wrong with /config");
                    return;
                }
                request.Method = NetworkRequestMethod.POSTJSON;
                request.RetryCount = InstanceManager.Environemnt[m_ns].RetryAttemptCritical;
                request.RetryPeriod = InstanceManager.Environemnt[m_ns].DelayForSoftError;
                request.Group = nsReportAd;


                // A play that started but has no recorded duration gets one: the time from the
                // last start to EndTime, clamped at zero. Example: last start at 10:00:05 and
                // EndTime 10:00:35 adds 30 s.
                if (session.PlaysStart.Count > session.PlaysDuration.Count)
                {
                    TimeSpan timeSpanFormOnStartSignalToApplicationTerminate = session.EndTime - session.PlaysStart.Last();
                    // applications have been closed, and session restages
                    if (timeSpanFormOnStartSignalToApplicationTerminate.TotalMilliseconds < 0)
                    {
                        this.Log.Warn(string.Format("App was killed, and Duration was bad! {0}", timeSpanFormOnStartSignalToApplicationTerminate));
                        timeSpanFormOnStartSignalToApplicationTerminate = TimeSpan.FromMilliseconds(0);
                    }
                    // Keeps PlaysDuration in step with PlaysStart, so the report sees a duration
                    // for each start.
                    session.PlaysDuration.Add(timeSpanFormOnStartSignalToApplicationTerminate);
                }

                // The report body is built from the session together with namespace-wide data.
                request.Data = JsonUtils.CreateAdReportData(session, this.m_ns);

                await netManager.AddRequestAsync(request);

                // Deleted only after AddRequestAsync returns, so a failure to queue keeps the row.
                sessions.DeleteByKey(session.Id);
            }
            catch (Exception e) { Log.Error("ReportAd fails", e); }
        }

		/// <summary>
		/// Routes network completions by group. Report, tracking and session failures are logged. A
		/// DONE new-install request clears IsFirstStart. Config replies are applied; on failure the
		/// stored old config is tried once, and a 400 with no old config ends initialization. A new
		/// config fetch is then scheduled while initialized and not 400.
		/// </summary>
		private void NetManager_RequestComplete(object sender, NetworkResult e)
		{
            try
            {
                EventHandler<InitCompletedEventArgs>
                    onAdInitCompleted = EventRegistrationTokenTable<EventHandler<InitCompletedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref onInitCompletedTable).InvocationList;

                // Completions in these groups are only logged on error.
                if (e.Group == nsReportAd || e.Group == nsTPAT ||
                    e.Group == nsSessionEnd || e.Group == nsSessionStart)
                {
                    if (e.Result == NetworkResultStatus.ERROR)
                        Log.Warn("Request fails: " + e.Group + " - " + e.Data);
                }

                // Only DONE counts; any other status leaves IsFirstStart set, so SendNewRequest
                // tries again after a later config.
                if (e.Group == nsNewRequest)
                {
                    if (e.Result == NetworkResultStatus.DONE)
					{
						InstanceManager.Environemnt[m_ns].IsFirstStart = false;
                    }
                }

                // Config completion. Async work is waited on synchronously here, so this handler
                // blocks its caller until the config is applied.
                if (e.Group == nsConfig)
                {
                    string successfulConfig = null;
                    // Any status other than ERROR is treated as a reply to apply.
                    if (e.Result != NetworkResultStatus.ERROR)
                    {
                        try
                        {
                            IConfigController config = InstanceManager.Environemnt[m_ns].ConfigController;
                            // Order: bundles are cleared if placements changed, then the config is
                            // applied, then it is saved. A reply that fails to apply is never
                            // saved.
                            config.ClearBundlesIfPlacementsChanged(e.Data).GetAwaiter().GetResult();
                            // When ApplyConfig throws, successfulConfig stays null and the next
                            // scheduled request carries no previous config.
                            this.ApplyConfig(e.Data).GetAwaiter().GetResult();
                            successfulConfig = e.Data;
                            // Saved only after ApplyConfig returns without throwing.
                            config.SaveLastConfig(e.Data).GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed apply remote config", ex);
                            try
                            {
                                // m_ready becomes false only if nothing resolved it earlier. A
                                // failure after a successful first init leaves it true.
                                m_ready.TrySetResult(false);
                                if (onAdInitCompleted != null)
                                {
                                    onAdInitCompleted(this, new InitCompletedEventArgs("Failed apply remote config"));
                                }
                            }
                            catch (Exception exc)
                            {
                                Log.Error(exc.ToString());
                            }
                        }
                    }
                    else
                    {
                        // something went wrong but we dint reach the last response retry attempt... 
                        // we using old config at least
                        Log.Warn("Can't fetch config after all attempts");
                        Log.Warn("Trying to use old /config response");
                        // The fallback is the stored request's previous reply from startup. It is
                        // tried once and cleared in finally whatever the outcome.
                        if (!string.IsNullOrWhiteSpace(this.m_lastConfigResponse))
                        {
                            try
                            {
                                // Cleared afterwards, so a later failure with no newer reply finds
                                // no old config and goes to the 400 check.
                                this.ApplyConfig(this.m_lastConfigResponse).GetAwaiter().GetResult();
                                successfulConfig = this.m_lastConfigResponse;
                                this.Log.Warn("Successfully used old /config response");
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Failed apply remote config using old data", ex);
                                try
                                {
                                    m_ready.TrySetResult(false);
                                    if (onAdInitCompleted != null)
                                    {
                                        onAdInitCompleted(this, new InitCompletedEventArgs("Failed applying cached remote config"));
                                    }

                                    InstanceManager.Environemnt[m_ns].SessionDataController.RememberInitializationEnd(false);
                                }
                                catch (Exception exc)
                                {
                                    Log.Error(exc.ToString());
                                }
                            }
                            finally
                            {
                                // if this method is called synchronously from ApplyConfig (in m_ready.TrySetResult() we will loop otherwise!
                                m_lastConfigResponse = null;
                            }
                        }
                        else
                        {
                            // Only status 400 without a fallback marks the controller
                            // uninitialized and fails init. Other errors leave state unchanged and
                            // stop config scheduling only if never initialized.
                            if (e.Status == 400)
                            {
                                // bad request? - something wrong with init - no chances to get config ever.
                                isInitialized = false;
                                if (onAdInitCompleted != null)
                                {
                                    Log.Info("Raising event OnInitCompleted(ApplyConfig: failure): " + e.Data);
                                    try
                                    {
                                        // m_ready and OnInitCompleted are set here only when a
                                        // handler is subscribed.
                                        m_ready.TrySetResult(false);
                                        onAdInitCompleted(this, new InitCompletedEventArgs("400 - bad request - " + e.Data));
                                    }
                                    catch (Exception exc)
                                    {
                                        Log.Error(exc.ToString());
                                    }
                                }
                            }
                        }
                    }

                    // need this for init
                    if (isInitialized && e.Status != 400)
                    {
                        // Example: after a successful apply the next fetch waits ConfigUpdateDelay
                        // and carries this reply in Cid2. After a failed fallback the next fetch
                        // carries nothing. A 400, or any failure before first init, schedules
                        // nothing.
                        ScheduleConfigUpdate(successfulConfig);
                    }
                }
            }
            catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
            }
        }

        #region Click Button Special
        /// <summary>
        /// Returns true and logs errorMessage only for a known placement whose manager is header
        /// bidding. An unknown placement or an exception returns false, so callers go on to their
        /// own placement checks.
        /// </summary>
        private bool IsPlacementAnHbPlacement(string placement, string errorMessage)
        {
            try
            {
                ConcurrentDictionary<string, AdManager>
                    adManager = InstanceManager.Environemnt[m_ns].AdManagers;

                if (adManager.ContainsKey(placement))
                {
                    AdManager am = adManager[placement];
                    if (am.isHeaderBidding)
                    {
                        this.Log?.Error(errorMessage);
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                this.Log?.Error(e.ToString());
            }
            return false;
        }
        #endregion Click Button Special
		#endregion //Class members
	}
}
