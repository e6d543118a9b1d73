/*
 * Shows banner and medium-rectangle ads inside a XAML user control. Once an app id and placement
 * are set, it obtains the SDK ad object on the UI thread and waits for initialisation to finish.
 * It loads ads through the per-placement ad managers and drives playback with a banner state
 * machine, which each setup call replaces. While an ad shows, the control's Content is swapped
 * out, and the saved original content comes back when the matching end event arrives. SDK events
 * are filtered by placement before the host sees them, and playable events also feed the state
 * machine so that a loaded banner starts when the machine allows it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Models.SkinnyBanners;
using DraleRel.utils;

namespace DraleRel.UI
{
    public sealed partial class ZentezaAdControl : UserControl, IZentezaAdControlClass
    {
        /// <summary>
        /// Fetched on the first LogError call for this control's namespace. It stays null while
        /// that namespace is missing from the environment table.
        /// </summary>
        private IDiagnosticLog m_log;

        /// <summary>
        /// Null until initSdk obtains it on the UI thread; initSdk also subscribes this control's
        /// handlers to its events.
        /// </summary>
        internal ZentezaAdController m_zenteza_ad;
        /// <summary>
        /// Passed with each play request. The pass-through properties below read and write it
        /// directly.
        /// </summary>
        private AdConfig m_config;

        /// <summary>
        /// Placement of the current play request. The start handler accepts only events for it, and
        /// the end handler clears it.
        /// </summary>
        private string targetPlacement;
        /// <summary>
        /// Placement whose ad has started and not yet ended. Null or empty means nothing is
        /// playing, which is exactly what isPlaying tests.
        /// </summary>
        private string playingPlacement;

        /// <summary>
        /// What the control shows when no ad is on screen. PlayAd saves it before the first ad, and
        /// the end handler puts it back.
        /// </summary>
        private UIElement m_originalContent = null;
        private bool isPlaying
        {
            get { return ! string.IsNullOrEmpty(playingPlacement);}
        }

        /// <summary>
        /// Size most recently set up or loaded. A play request for another size triggers recovery,
        /// and the MREC size skips the consent update in PlayAd.
        /// </summary>
        private BannerSize m_loadedBannerSize;
        /// <summary>
        /// Drives banner timing and refresh for the current placement. It is rebuilt by
        /// SetupAndLoadBannerAd and set to null by both stop paths.
        /// </summary>
        private SkinnyBannerStateMachine m_bannerStateMachine;
        /// <summary>
        /// Guards m_alreadyStopping, so a StopBannerAd that arrives while another is in progress
        /// returns at once instead of tearing down twice.
        /// </summary>
        private object m_stopBannerLock;
        private bool m_alreadyStopping;
        /// <summary>
        /// Guards the one-time logger lookup in LogError.
        /// </summary>
        private object m_syncObject;

        /// <summary>
        /// The host creates the control (in its page, as XAML would) with an empty ad config, in
        /// the SDK's namespace; placing it in the page raises Loaded, which starts initialisation.
        /// </summary>
        public ZentezaAdControl()
        {
            m_config = new AdConfig();
            m_stopBannerLock = new object();
            m_syncObject = new object();
            initCompleted = new TaskCompletionSource<bool>();
            adEnded = new TaskCompletionSource<bool>();
            // The start and end handlers lock on these, so they start empty rather than null.
            targetPlacement = "";
            playingPlacement = "";
            NameSpace = AdFactory2.k_sdkNamespace;
            Loaded += ZentezaAdControl_Loaded;
        }

        /// <summary>
        /// Unsubscribes itself first so the handler runs once even if the control is loaded again,
        /// then starts initialisation. Because the method is async void, errors are logged here
        /// rather than thrown.
        /// </summary>
        private async void ZentezaAdControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Loaded -= ZentezaAdControl_Loaded;
                await initSdk();
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }
        
        /// <summary>
        /// Completed by the end handler. PlayAd waits on it when a new play starts while an earlier
        /// ad is still showing.
        /// </summary>
        TaskCompletionSource<bool> adEnded;
        /// <summary>
        /// Completed with the SDK's initialised flag by the init-completed handler; initSdk awaits
        /// it while the SDK is not yet initialised.
        /// </summary>
        TaskCompletionSource<bool> initCompleted;
        #region IZentezaAdControlClass Interface

        public AdConfig AdConfig
        {
            get
            {
                return m_config;
            }

            set
            {
                m_config = value;
            }
        }

        private string appId;
        public string AppID
        {
            get
            {
                return appId;
            }
            set
            {
                appId = value;
            }
        }
        private string placements;
        public string Placements
        {
            get
            {
                return placements;
            }
            set
            {
                placements = value;
            }
        }

        /// <summary>
        /// These accessors pass straight through to m_config, so AdConfig must hold a value first
        /// or they throw NullReferenceException.
        /// </summary>
        public string UserId
        {
            get
            {
                return m_config.UserId;
            }
            set
            {
                m_config.UserId = value;
            }
        }
        public bool SoundEnabled
        {
            get
            {
                return m_config.SoundEnabled;
            }
            set
            {
                m_config.SoundEnabled = value;
            }
        }

        public bool BackButtonImmediatelyEnabled
        {
            get
            {
                return m_config.BackButtonImmediatelyEnabled;
            }
            set
            {
                m_config.BackButtonImmediatelyEnabled = value;
            }
        }

        public String IncentivizedDialogTitle
        {
            get { return m_config.IncentivizedDialogTitle; }
            set { m_config.IncentivizedDialogTitle = value; }
        }

        public String IncentivizedDialogBody
        {
            get { return m_config.IncentivizedDialogBody; }
            set { m_config.IncentivizedDialogBody = value; }
        }

        public String IncentivizedDialogCloseButton
        {
            get { return m_config.IncentivizedDialogCloseButton; }
            set { m_config.IncentivizedDialogCloseButton = value; }
        }

        public String IncentivizedDialogContinueButton
        {
            get { return m_config.IncentivizedDialogContinueButton; }
            set { m_config.IncentivizedDialogContinueButton = value; }
        }

        /// <summary>
        /// Picks a size from the laid-out size. A 300x50 area gives BannerShort_300x50 (width under
        /// 310, height under 100), 300x250 gives MREC, 320 wide gives Banner_320x50 whatever the
        /// height, and 728 or wider gives the leaderboard. Before layout both actual sizes are 0,
        /// which yields the short banner.
        /// </summary>
        private BannerSize InferBannerAdSize()
        {
            if (ActualWidth < 310d)
            {
                if (ActualHeight < 100d)
                {
                    return BannerSize.BannerShort_300x50;
                }
                return BannerSize.MREC_Banner_Medium;
            }

            if (ActualWidth < 710d)
            {
                return BannerSize.Banner_320x50;
            }

            return BannerSize.BannerLeaderboard_728x90;
        }

        /// <summary>
        /// Runs on the thread pool and returns at once. The placement is read before awaiting
        /// initialisation, and nothing is loaded when initialisation returns false or the placement
        /// is empty.
        /// </summary>
        public void LoadAd()
        {

            var ignore = Task.Run(async () =>
            {
                try
                {
                    var placement = Placement;
                    if (await initSdk() && !string.IsNullOrEmpty(placement))
                    {
                        m_zenteza_ad.LoadAd(placement);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Same flow as LoadAd but goes through the SDK's internal load call. SetupAndLoadBannerAd
        /// picks this path when logSessionDataLoad is false.
        /// </summary>
        internal void InternalLoadAd()
        {

            var ignore = Task.Run(async () =>
            {
                try
                {
                    var placement = Placement;
                    if (await initSdk() && !string.IsNullOrEmpty(placement))
                    {
                        m_zenteza_ad.InternalLoadAd(placement, null, false);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex.ToString());
                }
            });
        }


        public void LoadAndPlayMrecAd(string placement)
        {

            LoadAndPlayBannerAd(placement, ZentezaBannerSizes.MREC_Banner_Medium);
        }

        /// <summary>
        /// Passes startBannerAd as true, and the new state machine receives it as its start flag.
        /// Setup logs its own errors.
        /// </summary>
        public void LoadAndPlayBannerAd(string placement, ZentezaBannerSizes bannerSize)
        {
            try
            {
                SetupAndLoadBannerAd(placement, (BannerSize)bannerSize, true);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        public async void LoadMrecAd(string placement)
        {
            this.LoadBannerAd(placement, ZentezaBannerSizes.MREC_Banner_Medium);
        }

        /// <summary>
        /// Checks whether the placement's ad manager already records a size. A nonzero size that
        /// differs from the request retires the old ad before the new size is set up, while 0 means
        /// no size has been recorded yet. For example, a recorded Banner_320x50 with an MREC
        /// request runs the cleanup first. A placement with no ad manager makes the indexer throw,
        /// and the catch logs it.
        /// </summary>
        public async void LoadBannerAd(string placement, ZentezaBannerSizes zentezaBannerSize)
        {
            try
            {
                this.Placement = placement;

                var consecutiveFailures = InstanceManager.Environemnt[this.NameSpace].AdManagers;
                var adManager = consecutiveFailures[placement];

                if (adManager.BannerSize != 0)
                {
                    if (adManager.BannerSize != (BannerSize)zentezaBannerSize)
                    {
                        LogError(string.Format("Placement {0} had size {1} loaded, but now we're asked to load a different size, {2}", this.Placement, adManager.BannerSize, zentezaBannerSize));
                        await TryToCleanUpOldAd(consecutiveFailures, adManager);
                    }
                }
                SetupAndLoadBannerAd(placement, (BannerSize)zentezaBannerSize, false);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Takes the bundle the manager would play next and reports it as seen. When the manager is
        /// null or returns no bundle, only the playable flag changes. Each step is written through
        /// LogError, and failures are logged rather than thrown.
        /// </summary>
        async Task TryToCleanUpOldAd(
            ConcurrentDictionary<string, AdManager> adManagers,
            AdManager adManager
            )
        {
            try
            {
                LogError("Trying to cleanup Old Ad.");

                // Set this to false so that m_zenteza_ad.IsAdPlayable(Placement) will be false.
                if (this.m_zenteza_ad != null && m_zenteza_ad.m_adPlayable != null)
                {
                    LogError("Set playable false.");
                    m_zenteza_ad.m_adPlayable[this.Placement] = false;
                }

                AdBundle bundleToPlay = null;
                if (adManager != null)
                {
                    bundleToPlay = await adManager.GetBundleToPlayAsync();
                    LogError("Got bundle.");
                }

                if (bundleToPlay != null)
                {
                    await adManager.NotifyAdIsSeen(bundleToPlay.Id);
                    LogError("Marked old bundle as seen.");
                }

                LogError("Done cleaning Old Ad.");
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        public void PlayMrecAd(string placement)
        {
            PlayBannerAd(placement, ZentezaBannerSizes.MREC_Banner_Medium);
        }

        /// <summary>
        /// A state machine is created here only when none exists and an ad is already playable;
        /// otherwise the method logs and returns. A size mismatch with the loaded size restarts the
        /// process at the requested size. When every check passes, the ad plays if the state
        /// machine accepts the loaded notice or if a publisher stop is being undone.
        /// </summary>
        public async void PlayBannerAd(string placement, ZentezaBannerSizes zentezaBannerSize)
        {
            try
            {
                IsBannerAd = true;
                this.Placement = placement;

                // The machine built here gets start flag false and the refresh interval configured
                // for this placement and size.
                if (this.m_bannerStateMachine == null)
                {
                    await initSdk();
                    if (this.IsAdPlayable())
                    {
                        m_loadedBannerSize = (BannerSize)zentezaBannerSize;
                        this.m_bannerStateMachine =
                            new SkinnyBannerStateMachine(this.NameSpace, (BannerSize)zentezaBannerSize,
                            GetAdRefreshInSeconds(placement, (BannerSize)zentezaBannerSize), this, false, this.m_zenteza_ad, placement);
                    }
                    else
                    {
                        LogError("Can't play Banner Ad, because a banner Ad has not been loaded.");
                        return;
                    }
                }

                // Placement was assigned from the argument above, so this rejects a null, empty or
                // whitespace placement argument.
                if (string.IsNullOrWhiteSpace(Placement))
                {
                    LogError("You must load a valid Banner Ad before you can play it.");
                    return;
                }

                if ((BannerSize)zentezaBannerSize != m_loadedBannerSize)
                {
                    // Publisher tried to play a different Size than
                    // they loaded.
                    LogError(string.Format(
                            "You loaded a banner for Placement {2} size of {0}, but are trying to play a banner size of {1}.  Trying to recover...",
                            m_loadedBannerSize, zentezaBannerSize, this.Placement));

                    // Recovery path: the completion source is handed to MarkBundlesAsBad and then
                    // awaited separately, so the restart waits both for the call and for whatever
                    // completes the source.
                    var consecutiveFailures = InstanceManager.Environemnt[this.NameSpace].AdManagers;
                    var taskCompletionSource = new
                        TaskCompletionSource<bool>();
                    await consecutiveFailures[placement].MarkBundlesAsBad(taskCompletionSource);

                    await taskCompletionSource.Task;
                    LoadAndPlayBannerAd(this.Placement, zentezaBannerSize);
                    return;
                }

                // Placement was set from the argument earlier, so this branch runs only if another
                // call changed it during the awaits above. It sets up again and logs if the two
                // still differ.
                if (string.IsNullOrWhiteSpace(Placement) || !Placement.Equals(placement))
                {
                    if (!string.IsNullOrWhiteSpace(Placement))
                    {
                        this.SetupAndLoadBannerAd(placement, (BannerSize)zentezaBannerSize, true);
                    }
                    if (string.IsNullOrWhiteSpace(Placement) || !Placement.Equals(placement))
                    {
                        LogError(string.Format(
                            "You loaded a Placement {0}, but are trying to play Placement {1}",
                            this.Placement, placement));
                        return;
                    }
                }
                {
                    // The machine is told to stop waiting and its timer is started before the
                    // playability check, so it runs even when no ad is loaded yet.
                    this.m_bannerStateMachine.StopWaitingForPlay();
                    this.m_bannerStateMachine.StartStateMachineTimer();

                    if (this.m_zenteza_ad.IsAdPlayable(this.Placement))
                    {
                        if (this.m_bannerStateMachine.NotifyAdLoaded())
                        {
                            await PlayAd();
                        }
                        else if (this.m_bannerStateMachine.PublisherStopped)
                        {
                            this.m_bannerStateMachine.PublisherStopped = false;
                            await PlayAd();
                        }
                        else
                        {
                            LogError("Tried to play banner Ad, but we're in the wrong state!");
                        }
                    }
                    else
                    {
                        LogError("Tried to play Banner Ad, but it wasn't loaded.");
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Steps in order: record and persist the size as last loaded, invalidate a playable ad of
        /// a different recorded size, record the new size on the ad manager, stop and discard any
        /// existing state machine, build a fresh one, then start the load. The new machine is
        /// created only after the old one has been stopped and disposed.
        /// </summary>
        internal async void SetupAndLoadBannerAd(string placement, BannerSize bannerSize,
                                           bool startBannerAd, bool logSessionDataLoad = true)
        {
            try
            {
                IsBannerAd = true;
                this.Placement = placement;
                // Initialises only when no SDK object exists yet; later setups reuse the one already
                // held.
                if (m_zenteza_ad == null)
                {
                    await initSdk();
                }
                this.m_loadedBannerSize = bannerSize;

                InstanceManager.Environemnt[NameSpace].PersistentSettings.
                                SetCleverCacheLastLoadedSize
                                    (placement, bannerSize);

                var adManagers = InstanceManager.Environemnt[NameSpace].AdManagers;
                if (adManagers.ContainsKey(placement))
                {
                    var adManager = adManagers[placement];
                    {
                        var whatWeThinkTheBannerSizeIs = adManager.BannerSize;

                        // Example: the manager recorded Banner_320x50, this call asks for MREC, and an
                        // ad is playable. The bundles are marked bad and the placement's playable flag
                        // is set to false.
                        if (whatWeThinkTheBannerSizeIs != 0)
                        {
                            if (whatWeThinkTheBannerSizeIs != bannerSize)
                            {
                                if (this.m_zenteza_ad.IsAdPlayable(placement))
                                {
                                    await adManager.MarkBundlesAsBad();

                                    this.m_zenteza_ad.m_adPlayable[placement] = false;
                                }
                            }
                        }
                    }
                }
                // An ad manager must exist for the placement; otherwise this indexer throws
                // KeyNotFoundException, which the catch below logs.
                adManagers[placement].BannerSize = bannerSize;

                if (this.m_bannerStateMachine != null)
                {
                    await this.StopBannerAdInternal();
                }

                int adRefreshInSec = GetAdRefreshInSeconds(placement, bannerSize);

                this.m_bannerStateMachine = new SkinnyBannerStateMachine(
                    NameSpace, bannerSize, adRefreshInSec, this,
                    startBannerAd, this.m_zenteza_ad, placement);

                // The choice only selects between LoadAd and InternalLoadAd; both run on the thread
                // pool and return at once.
                if (logSessionDataLoad)
                {
                    this.LoadAd();
                }
                else
                {
                    this.InternalLoadAd();
                }
            }
            catch (Exception ex)
            {
                // An async void method has no caller to catch for it, so errors are logged here.
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// MREC size looks up the MREC placement list, and all other sizes use the banner list. A
        /// missing duration gives 0 through GetValueOrDefault, and any lookup failure is logged and
        /// also yields 0.
        /// </summary>
        private int GetAdRefreshInSeconds(string placement, BannerSize bannerSize)
        {
            int adRefreshInSec = 0;
            try
            {
                if (bannerSize == BannerSize.MREC_Banner_Medium)
                {
                    adRefreshInSec = InstanceManager.Environemnt[NameSpace]
                        .SkinnyBannerController
                        .GetMrecPlacementByName(placement)
                        .AdRefreshDurationInSeconds.GetValueOrDefault();
                }
                else
                {
                    adRefreshInSec = InstanceManager.Environemnt[NameSpace]
                        .SkinnyBannerController
                        .GetBannerPlacementByName(placement)
                        .AdRefreshDurationInSeconds.GetValueOrDefault();
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }

            return adRefreshInSec;
        }

        /// <summary>
        /// Publisher-initiated stop. It marks the machine publisher-stopped, stops it, reports the
        /// close, disposes and drops it, force-closes the SDK placement, then records the last
        /// shown bundle as publisher-dismissed. The finally block resets the stop flag so later
        /// stops are accepted, including after an error.
        /// </summary>
        public async void StopBannerAd()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(Placement))
                {
                    LogError("Can't stop a Banner if it was never started!");
                    return;
                }

                // The test and the set happen under one lock, so two concurrent callers cannot
                // both pass.
                lock (m_stopBannerLock)
                {
                    if (m_alreadyStopping == true)
                    {
                        LogError("Can't stop a Banner twice!");
                        return;
                    }
                    m_alreadyStopping = true;
                }

                LogError("Publisher is stopping Banner Ad Programmatically");

                if (this.m_bannerStateMachine != null)
                {
                    // We always set it to true here, because it doesn't hurt.  IF we missed
                    // a CLOSE then setting it to true will keep it closed.
                    this.m_bannerStateMachine.PublisherStopped = true;
                }

                if (this.m_bannerStateMachine != null)
                {
                    this.m_bannerStateMachine.Stop();
                    await this.m_bannerStateMachine.ReportMraidApiClose();
                    this.m_bannerStateMachine.Dispose();
                    this.m_bannerStateMachine = null;
                }

                if (this.m_zenteza_ad != null)
                {
                    this.m_zenteza_ad.ForceClose(this.Placement);
                }

                // Throws if the placement has no ad manager; the catch logs that, and the finally
                // block still clears the stop flag.
                InstanceManager.Environemnt[this.NameSpace].SessionDataController.RememberPublisherDismissedAd(InstanceManager.Environemnt[this.NameSpace].AdManagers[this.Placement].m_lastShownBundle);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
            finally
            {
                lock (m_stopBannerLock)
                {
                    m_alreadyStopping = false;
                }
            }
        }

        /// <summary>
        /// Used during setup before the state machine is replaced. Unlike StopBannerAd, it takes no
        /// stop lock, leaves PublisherStopped alone, records no dismissal and closes the placement
        /// with PoliteClose instead of ForceClose.
        /// </summary>
        private async Task StopBannerAdInternal()
        {
            try
            {
                if (this.m_bannerStateMachine != null)
                {
                    this.m_bannerStateMachine.Stop();
                    await this.m_bannerStateMachine.ReportMraidApiClose();
                    this.m_bannerStateMachine.Dispose();
                    this.m_bannerStateMachine = null;
                }

                if (this.m_zenteza_ad != null)
                {
                    this.m_zenteza_ad.PoliteClose(this.Placement);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Subscribed only when the control is a banner. It moves to the control's dispatcher
        /// because PlayAd can change Content, which XAML allows only on the UI thread. It plays
        /// only when this control's placement turns playable and the state machine accepts the
        /// loaded notice.
        /// </summary>
        private async void Banner_OnAdPlayableChanged(object sender, AdPlayableEventArgs e)
        {
            try
            {
                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    async () =>
                    {
                        try
                        {
                            if ((e.AdPlayable == true) && (e.Placement.Equals(this.Placement)))
                            {
                                if (this.m_bannerStateMachine != null)
                                {
                                    if (this.m_bannerStateMachine.NotifyAdLoaded())
                                    {
                                        await PlayAd();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex.ToString());
                        }
                    });
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Returns false when no placement is set or when any exception is raised; the exception is
        /// logged.
        /// </summary>
        public bool IsAdPlayable()
        {
            try
            {
                if (string.IsNullOrEmpty(Placement))
                {
                    return false;
                }
                initSdk();
                return m_zenteza_ad.IsAdPlayable(Placement);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Returns false without doing anything until both AppID and Placement are set. The first
        /// call obtains the SDK object on the main view's dispatcher, applies CleanStart and an
        /// optional trimmed endpoint, and hooks up the handlers. Any later call returns true at
        /// once if the SDK is initialised, and otherwise waits on initCompleted.
        /// </summary>
        private async Task<bool> initSdk()
        {
            if (string.IsNullOrEmpty(AppID) || string.IsNullOrEmpty(Placement))
            {
                return false;
            }

            if (m_zenteza_ad == null)
            {
                await Windows.ApplicationModel.Core.CoreApplication.
                MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
                {
                    // Another caller's queued run may have set it up already; subscribing twice
                    // would raise every event twice.
                    if (m_zenteza_ad != null)
                    {
                        return;
                    }

                    AdInitConfig webRequestParams = new AdInitConfig()
                    {
                        CleanStart = CleanStart
                    };

                    try
                    {
                        // An endpoint that fails to parse as a Uri is logged and reset to null, so
                        // initialisation continues without it.
                        if (!string.IsNullOrWhiteSpace(ApiEndpoint) &&
                            !string.IsNullOrWhiteSpace(ApiEndpoint.Trim()))
                        {
                            webRequestParams.ApiEndpoint =
                                new Uri(ApiEndpoint.Trim());
                        }
                    }
                    catch (Exception ex)
                    {
                        webRequestParams.ApiEndpoint = null;
                        LogError(ex.ToString());
                    }

                    try
                    {
                        m_zenteza_ad = AdFactory2.GetInstance(AppID, webRequestParams);

                        m_zenteza_ad.OnAdPlayableChanged += M_zenteza_ad_OnAdPlayableChanged;
                        m_zenteza_ad.OnAdStart += M_zenteza_ad_OnAdStart;
                        m_zenteza_ad.OnAdEnd += M_zenteza_ad_OnAdEnd;
                        m_zenteza_ad.OnInitCompleted += M_zenteza_ad_OnInitCompleted;
                        m_zenteza_ad.Diagnostic += M_zenteza_ad_Diagnostic;

                        // Removing before adding keeps a repeated run from subscribing the
                        // activation handler twice; the banner playable handler uses the same
                        // pattern.
                        Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
                        Window.Current.CoreWindow.Activated += CoreWindow_Activated;
                        // The finalizer clears this reference again.
                        m_config.AdContainer = this;
                        if (IsBannerAd)
                        {
                            m_zenteza_ad.OnAdPlayableChanged -= Banner_OnAdPlayableChanged;
                            m_zenteza_ad.OnAdPlayableChanged += Banner_OnAdPlayableChanged;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex.ToString());
                    }
                });
            }

            if (m_zenteza_ad.IsInitialized())
            {
                return true;
            }

            return await initCompleted.Task;
        }

        /// <summary>
        /// Deactivated switches the state machine to background mode, and any other activation
        /// state switches it back. Nothing happens when no machine exists.
        /// </summary>
        private void CoreWindow_Activated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            try
            {
                if (this.m_bannerStateMachine != null)
                {
                    if (args.WindowActivationState == CoreWindowActivationState.Deactivated)
                    {
                        m_bannerStateMachine.SetBackgroundMode(true);
                    }
                    else
                    {
                        m_bannerStateMachine.SetBackgroundMode(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Exposes PlayAd as a Windows Runtime async operation. The result is PlayAd's string, or
        /// null when nothing was played.
        /// </summary>
        public IAsyncOperation<string> PlayAdAsync()
        {
            return this.PlayAd().AsAsyncOperation();
        }

        /// <summary>
        /// Returns null without playing if initialisation fails. When an ad is already showing, a
        /// non-banner control returns null if the SDK still reports the placement as playing.
        /// Otherwise the call restores the original content and waits for the running ad to end
        /// before playing the next one. When nothing is showing, the current Content is saved as
        /// the original.
        /// </summary>
        private async Task<string> PlayAd()
        {
            bool isInitialized = await initSdk();
            if (!isInitialized)
            {
                return null;
            }
            targetPlacement = Placement;
            if (isPlaying)
            {
                if ((m_zenteza_ad.IsPlaying(targetPlacement)) && (!IsBannerAd))
                {
                    return null;
                }

                // The saved element is detached from its parent Panel first because a XAML element
                // can have only one parent, and assigning it as Content while it is still in a
                // panel throws.
                if (m_originalContent != null)
                {
                    var root = VisualTreeHelper.GetParent(m_originalContent);
                    if (root is Panel)
                    {
                        (root as Panel).Children.Remove(m_originalContent);
                    }
                }
                adEnded = new TaskCompletionSource<bool>();
                Content = m_originalContent;
                // Completes when the end handler sees the running ad finish. A banner then
                // re-reads Placement, which may have changed while waiting.
                await adEnded.Task;
                if (IsBannerAd)
                {
                    targetPlacement = Placement;
                }
            }
            else
            {
                m_originalContent = Content;
            }

            try
            {
                // For banner plays that are not MREC size, a consent status is recorded through
                // the GDPR manager whenever consent is required. A failure here is logged and does
                // not stop the play.
                if (InstanceManager.Environemnt[NameSpace].GDPRManager.ConsentRequired
                        && IsBannerAd && m_loadedBannerSize != BannerSize.MREC_Banner_Medium)
                {
                    ((GdprManager)InstanceManager.Environemnt[NameSpace].GDPRManager).
                            UpdateConsentStatus(
                                ZentezaConsentStatusInternal.VungledDeniedByTimeout,
                                GdprConsentSourceKind.ZentezaModal,
                                string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }

            return await m_zenteza_ad.PlayAdAsync(m_config, targetPlacement);
        }

        #region Callbacks

        /// <summary>
        /// Only events for the current Placement are passed on to the host.
        /// </summary>
        private void M_zenteza_ad_OnAdPlayableChanged(object sender, AdPlayableEventArgs e)
        {
            try
            {
                if (e.Placement.Equals(this.Placement))
                {
                    OnAdPlayableChanged?.Invoke(sender, e);
                }
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Filters on targetPlacement rather than Placement, so only the start of the requested
        /// play is recorded. The banner state machine is notified after the host's handler has run.
        /// </summary>
        private void M_zenteza_ad_OnAdStart(object sender, AdEventArgs e)
        {
            try
            {
                if (e.Placement.Equals(targetPlacement))
                {
                    lock (playingPlacement)
                    {
                        playingPlacement = e.Placement;
                    }

                    OnAdStart?.Invoke(sender, e);
                    if (IsBannerAd)
                    {
                        this.m_bannerStateMachine?.NotifyAdStarted();
                    }
                }
                
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Events for placements other than the playing one are ignored. For a match, both
        /// placements are cleared first. Then, on a pool thread, the original Content is restored
        /// on the UI thread before OnAdEnd is raised and any PlayAd waiting on adEnded is released.
        /// </summary>
        private void M_zenteza_ad_OnAdEnd(object sender, AdEndEventArgs e)
        {
            if (e.Placement.Equals(playingPlacement))
            {
                lock (playingPlacement)
                {
                    playingPlacement = "";

                    if (e.Placement.Equals(targetPlacement))
                    {
                        targetPlacement = "";
                    }
                }

                var ignore = Task.Run(async () =>
                {
                    try
                    {
                        await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                        {
                            if (Content != m_originalContent)
                            {
                                Content = m_originalContent;
                            }
                        });

                        OnAdEnd?.Invoke(sender, e);
                        if (!adEnded.Task.IsCompleted)
                        {
                            adEnded.SetResult(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Completes initCompleted only on the first call, because later calls see it already
        /// completed.
        /// </summary>
        private async void M_zenteza_ad_OnInitCompleted(object sender, InitCompletedEventArgs e)
        {
            try
            {
                if (!initCompleted.Task.IsCompleted)
                {
                    initCompleted.SetResult(e.Initialized);
                }

                OnInitCompleted?.Invoke(sender, e);

                await Dispatcher.RunAsync(CoreDispatcherPriority.Normal,
                    delegate
                    {
                        try
                        {
                            // AutoRun is cleared before loading so the automatic start happens
                            // once. The size is inferred on the UI thread, where ActualWidth and
                            // ActualHeight are current.
                            if (AutoRun && !string.IsNullOrWhiteSpace(Placement))
                            {
                                AutoRun = false;
                                LoadAndPlayBannerAd(Placement, (ZentezaBannerSizes)InferBannerAdSize());
                            }
                        }
                        catch (Exception ex)
                        {
                            LogError(ex.ToString());
                        }
                    });
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards SDK diagnostics unfiltered; an exception from a host handler is logged instead
        /// of reaching the SDK.
        /// </summary>
        private void M_zenteza_ad_Diagnostic(object sender, DiagnosticLogEvent e)
        {
            try
            {
                Diagnostic?.Invoke(sender, e);
            }
            catch (Exception ex)
            {
                LogError(ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Looks up the logger once, under m_syncObject. If the namespace is not registered yet,
        /// the message is dropped and the lookup is tried again on the next call. Any exception
        /// while logging is swallowed, so this method never throws to its callers.
        /// </summary>
        private void LogError(string error)
        {
            try
            {
                lock (m_syncObject)
                {
                    if (m_log == null)
                    {
                        if (InstanceManager.Environemnt.ContainsKey(this.NameSpace))
                        {
                            this.m_log = InstanceManager.Environemnt[this.NameSpace].GetLogger<ZentezaBannerControl>();
                        }
                        else
                        {
                            return;
                        }
                    }
                }

                m_log.Error(error);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Detaches the config from this control and unhooks the SDK event handlers and the window
        /// activation handler. Any exception here is swallowed.
        /// </summary>
        ~ZentezaAdControl()
        {
            try
            {
                if (m_config != null)
                {
                    this.m_config.AdContainer = null;
                }
                if (this.m_zenteza_ad != null)
                {
                    this.m_zenteza_ad.OnAdPlayableChanged -= M_zenteza_ad_OnAdPlayableChanged;

                    this.m_zenteza_ad.OnAdStart -= M_zenteza_ad_OnAdStart;

                    this.m_zenteza_ad.OnAdEnd -= M_zenteza_ad_OnAdEnd;

                    this.m_zenteza_ad.OnInitCompleted -= M_zenteza_ad_OnInitCompleted;
                    this.m_zenteza_ad.Diagnostic -= M_zenteza_ad_Diagnostic;
                }

                Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
            }
            catch
            {
            }
        }

    }
}
