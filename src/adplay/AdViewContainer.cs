/*
 * Hosts one ad on a XAML page and switches among three view controllers (video, web and widget),
 * which are all created up front and stored by tag. Initialize builds the context and the
 * controllers and completes m_initialized. LoadAdAsync waits on that, loads the parts on the UI
 * thread and picks initControllerTag. PlayAd then activates the widget, starts a 500 ms visibility
 * timer and activates that initial controller. Afterwards, SDK and MRAID callbacks, taps, back
 * presses, key input and window, suspend and resume events all steer playback through
 * activeViewController. That method keeps activeControllerTag as the shared record of what is
 * showing, and moving to the empty tag ends the ad.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using DraleRel.utils;
using DraleRel.shared;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using DraleRel.shared.CrossCuttingConcerns;
using SucceededCallback = System.Func<bool>;
using FailedCallback = System.Func<System.Threading.Tasks.Task<bool>>;
using DraleRel.shared.Views;
using Windows.UI.Core;
using DraleRel.shared.Models.Compliance;


namespace DraleRel.adplay
{
    /// <summary>
    /// Implements the SDK command interface, so JavaScript-side commands such as close, open, error
    /// and video progress arrive as the public async methods below. It also implements IAdViewPlay
    /// for sizing and IDisposable for teardown.
    /// </summary>
    sealed class AdViewContainer : ISDKCommandInterface, IAdViewPlay, IDisposable
    {
        private IDiagnosticLog Log;
        private Grid m_rootGrid;
		
		/// <summary>
		/// Maps each controller tag to its controller. It is filled with all three tags by
		/// initializeViewControllers. removeViewController can leave a key mapped to null until
		/// createViewController refills it.
		/// </summary>
		internal ConcurrentDictionary<string, AdViewController> viewControllers = new ConcurrentDictionary<string, AdViewController>();
		/// <summary>
		/// Holds the result of the latest Load for each tag. New controllers start at false.
		/// activeViewController refuses any non-empty tag whose entry is false, and the
		/// end-of-video logic reads the web entry to choose between the end card and closing.
		/// </summary>
		private ConcurrentDictionary<string, bool> viewControllerState = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Key input sources created in the constructor. Dispose unsubscribes and disposes each one
        /// on the UI thread.
        /// </summary>
        private List<IKeyInput> keyInputs = new List<IKeyInput>();
        private NetworkManager netManager;
        /// <summary>
        /// The ad currently loaded. setAd replaces it only when a different bundle is passed, and
        /// Dispose clears it.
        /// </summary>
        private AdBundle m_currentAd;
        /// <summary>
        /// Replaced with a new instance on every load. The state-change handler, the timer tick and
        /// the reporting methods all read it, so they expect a load to have happened first.
        /// </summary>
        internal AdStatistics adStatistics;
        public Page Page { get; private set; }
        public bool IsStreaming { get; private set; }
        public bool EndUnexpectedly { get; private set; }

        private AdContext adContext;
        /// <summary>
        /// Created in Initialize. It receives the session and event id on each load, and it gets
        /// progress updates from both the legacy video path and the MRAID path.
        /// </summary>
        private EarlyRewardManager m_earlyRewardManager;

        public AdBundle Ad
        {
            get { return m_currentAd; }
        }


        public AdContext AdContext
        {
            get { return adContext; }
        }

        private enum PlayState
        {
            Inited,
            VideoLoaded,
            VideoPlaying,
            PostBundleLoaded,
            ShowPostBundle,
            Ended
        }
        /// <summary>
        /// Both are filled by setAd from the ad request JSON. ctaURL holds the click URL and
        /// ctaURLResolved holds the destination. actionAsync prefers the destination and then
        /// requests the click URL separately.
        /// </summary>
        private Uri ctaURL, ctaURLResolved;
        // empty string represent no view controller active
        internal string activeControllerTag = string.Empty;
        /// <summary>
        /// The controller PlayAd activates first; doLoadAdAsync sets it. State changes from this
        /// controller start play statistics and fire the start event.
        /// </summary>
        private string initControllerTag = string.Empty;
        /// <summary>
        /// Network group name for the background click-URL requests. NetManager_RequestComplete
        /// filters on it so that only those failures are logged.
        /// </summary>
        private string nsCTA;
        private string ns;
        /// <summary>
        /// Written by reportVideoPlayProgress on the UI thread with the latest progress value.
        /// </summary>
        private double videoPlayedSeconds;
        /// <summary>
        /// Makes OnStartEnd(false) fire only once per ad. setAd resets it to true whenever a
        /// different bundle is set.
        /// </summary>
        private bool AdPlayFirstTime = true;
        /// <summary>
        /// True while a resume-triggered media reload is running. It stops overlapping reloads and
        /// makes processBackPressed ignore back requests in the meantime.
        /// </summary>
        private bool resuming;
        /// <summary>
        /// Last visibility verdict for the ad container, starting at true. Pause and resume act
        /// only when it is true, and PauseOrStartVideoBasedOnVisibility acts only when the verdict
        /// changes.
        /// </summary>
        private bool m_isEmbeddedAdMostlyVisible = true;

        /// <summary>
        /// Set by handleKeyForDialog before it cancels CancelDialogSource. Key value 1 stores 2 and
        /// key value 2 stores 1.
        /// </summary>
        public int DialogResult { get; set; }
        /// <summary>
        /// Assigned by outside code while a dialog is open. A non-null value makes
        /// handleKeyForDialog consume every key press during video.
        /// </summary>
        public CancellationTokenSource CancelDialogSource { get; set; }
        public string Placement { get; private set; }
        /// <summary>
        /// Builds a single-row grid whose one star-sized row fills the page. Every controller view
        /// is inserted into this grid.
        /// </summary>
        private void constructPage()
        {
            m_rootGrid = new Grid();
            m_rootGrid.Name = "rootGridAdViewContainer";
            m_rootGrid.SetZentezaAutomationID();

            m_rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        /// <summary>
        /// Polls the ad container's visibility every 500 ms once PlayAd starts it. PauseAd stops
        /// and restarts it.
        /// </summary>
        private DispatcherTimer checkAdViewPositionTimer;
        private TaskCompletionSource<bool> m_initialized;
        /// <summary>
        /// Set only as the constructor's last step. The activation and resume handlers return early
        /// until it is true, because they are subscribed earlier in the constructor.
        /// </summary>
        private bool m_completedInitialization;
        /// <summary>
        /// Exists only while an ad with a video part is loading. doLoadAdAsync creates it and
        /// completes it, and PlayAd waits on it for up to one second before choosing the first
        /// view.
        /// </summary>
        private TaskCompletionSource<bool> m_readyToActivateInitialView;

        /// <summary>
        /// ns selects the per-instance environment that supplies the logger, network manager,
        /// device type and lifecycle events. The timer is created but not started here.
        /// </summary>
        public AdViewContainer(String ns)
        {
            this.ns = ns;

            Log = InstanceManager.Environemnt[ns].GetLogger<AdViewContainer>();
            Log.Trace("Constructing ad view container");

            Page = new Page() { Name = "AdViewContainerPage" };
            Page.SetZentezaAutomationID();
            constructPage();

            Page.Content = m_rootGrid;
            Page.Unloaded += MainView_Unloaded;

            m_rootGrid.Tapped += RootGrid_Tapped;

            nsCTA = ns + "_sdk_cta";

            netManager = InstanceManager.Environemnt[ns].NetworkManager;
            netManager.RequestComplete += NetManager_RequestComplete;

            // Back requests from the system are routed to Uwp_BackPressed, which marks every one
            // as handled while this container is alive.
            SystemNavigationManager.GetForCurrentView().BackRequested += Uwp_BackPressed;

            // Key input is added only on devices the environment does not report as mobile.
            if (!InstanceManager.Environemnt[ns].IsMobileDevice)
            {
                addKeyInput(new XboxInput(ns));
            }

            InstanceManager.Environemnt[ns].Resuming += AdViewContainer_Resuming;
            InstanceManager.Environemnt[ns].Suspending += AdViewContainer_Suspending;
            // Removing the handler before adding it keeps a single subscription on the window,
            // even if one is already attached.
            Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
            Window.Current.CoreWindow.Activated += CoreWindow_Activated;

            // Completed by initializeViewControllers. LoadAdAsync awaits it, so loads issued
            // before Initialize finishes are held back.
            m_initialized = new TaskCompletionSource<bool>();

            checkAdViewPositionTimer = new DispatcherTimer();
            checkAdViewPositionTimer.Interval = TimeSpan.FromMilliseconds(500);
            checkAdViewPositionTimer.Tick += CheckAdViewPositionTimer_Tick;
            m_completedInitialization = true;
        }

        public event EventHandler<StartEndEvent> OnStartEnd;

        /// <summary>
        /// Subscribes before starting the source, so no key event raised on start is missed, then
        /// keeps the source for Dispose.
        /// </summary>
        private void addKeyInput(IKeyInput input)
        {
            input.onKeyEvent += Handle_KeyInput;
            input.start();

            keyInputs.Add(input);
        }

        /// <summary>
        /// Pauses when the app window loses activation. On reactivation it refreshes the visibility
        /// verdict, resumes, and then forces the verdict onto the controller, which pauses it again
        /// if the container is hidden. Nothing happens while no controller is active.
        /// </summary>
        private void CoreWindow_Activated(CoreWindow sender, Windows.UI.Core.WindowActivatedEventArgs args)
        {
            try
            {
                if (!m_completedInitialization)
                {
                    return;
                }
                Log?.Trace("CoreWindow_Activated called! deactive={0}", args.WindowActivationState == CoreWindowActivationState.Deactivated);
                if (activeControllerTag != string.Empty)
                {
                    if (args.WindowActivationState == CoreWindowActivationState.Deactivated)
                    {
                        PauseAd(true);
                    }
                    else
                    {
                        //重新取一次checkAdViewPositionTimer的状态
                        CheckAdViewPositionTimer_Tick(null, null);

                        PauseAd(false);
                        // force is true here because PauseAd(false) may have resumed a controller
                        // whose container the tick just found hidden; forcing re-applies the
                        // current verdict either way.
                        PauseOrStartVideoBasedOnVisibility(m_isEmbeddedAdMostlyVisible, true);
                    }
                }
            }
            catch (Exception e)
            {
                Log?.Error("CoreWindow_Activated", e);
            }
        }

        /// <summary>
        /// Reloads the video controller's media after a resume, but only when video is the active
        /// view. The reload runs off the calling thread, and the flag is cleared in finally so that
        /// a failed reload does not block back presses afterwards.
        /// </summary>
        private void AdViewContainer_Resuming(object sender, EventArgs e)
        {
            try
            {
                if (!m_completedInitialization)
                {
                    return;
                }
                Log.Trace("AdViewContainer_Resuming called!");

                if (!resuming)
                {
                    resuming = true;
                    Task.Run(async () =>
                    {
                        try
                        {
                            if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                            {
                                VideoViewController controller = viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController;
                                await controller.ReloadMediaElement();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log?.Error(ex.ToString());
                        }
                        finally
                        {
                            resuming = false;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error("AdViewContainer_Resuming", ex);
            }
        }

        /// <summary>
        /// Lets the video controller save its playback state when the app suspends; other views
        /// keep no state here.
        /// </summary>
        private void AdViewContainer_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            try
            {
                Log.Trace("AdViewContainer_Suspending called!");
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                {
                    VideoViewController controller = viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController;
                    controller.SaveSuspendingState();
                }
            }
            catch (Exception ex)
            {
                Log.Error("AdViewContainer_Suspending", ex);
            }
        }

        private void RootGrid_Tapped(object sender, TappedRoutedEventArgs e)
        {
            try
            {
                clickToShowCTA();
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Forwards taps to the widget controller, which decides whether to show the call to
        /// action. A missing or mistyped widget entry is logged, not thrown.
        /// </summary>
        private void clickToShowCTA()
        {
            try
            {
                WidgetViewController widgetController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                widgetController.RootGridTapped();
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// When the page unloads outside an MRAID expand, for a non-banner ad (blank BannerSize),
        /// the ad is marked as ended unexpectedly and closed in the background by activating the
        /// empty tag.
        /// </summary>
        private void MainView_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!InstanceManager.Environemnt[ns].MraidExpandResizeController.IsExpanding && Ad != null && string.IsNullOrWhiteSpace(Ad.BannerSize))
                {
                    EndUnexpectedly = true;

                    Task.Run(async () =>
                    {
                        try
                        {
                            await activeViewController(string.Empty);
                        }
                        catch (Exception ex)
                        {
                            Log?.Error(ex.ToString());
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Must complete before LoadAdAsync can proceed. It registers this container as the SDK
        /// interface on a new context, then creates the three controllers.
        /// </summary>
        public async Task Initialize(AdConfig config, UIElement publisherView, string placement)
        {
            adContext = new AdContext(ns);
            Placement = placement;
            adContext.APIMediator.SDKInterface = this;
            adContext.AdConfig = config;
            adContext.PublisherView = publisherView;

            m_earlyRewardManager = new EarlyRewardManager(adContext);

            await initializeViewControllers();
        }

        /// <summary>
        /// Creates the controllers one after another on the UI thread, then releases anyone waiting
        /// on m_initialized. If a creation throws, m_initialized is never completed.
        /// </summary>
        private async Task initializeViewControllers()
        {
            await createViewController(VideoViewController.VideoViewControllerTag);
            await createViewController(WebViewController.WebViewControllerTag);
            await createViewController(WidgetViewController.WidgetViewControllerTag);
            m_initialized.SetResult(true);
        }

        /// <summary>
        /// Handles every controller's active-state change. Activation of the initial controller
        /// starts play statistics and, once per ad, fires OnStartEnd(false). Deactivation of video
        /// records its length and position. Activation of web reports the postroll_view event, and
        /// its deactivation ends play at the current time. Any exception is logged and returns
        /// false.
        /// </summary>
        public async Task<bool> adViewController_StateChanged(object sender, ActiveState e)
        {
            try
            {
                var controller = sender as AdViewController;
                if (controller != null)
                {
                    if (controller.Tag() == initControllerTag && e.IsActive())
                    {
                        await adStatistics.StartPlay();
                        if (AdPlayFirstTime)
                        {
                            AdPlayFirstTime = false;
                            // Fire started event
                            var startedEvent = OnStartEnd;
                            if (startedEvent != null)
                            {
                                startedEvent(this, new StartEndEvent(false));
                            }
                        }
                    }
                    if (controller.Tag() == VideoViewController.VideoViewControllerTag)
                    {
                        VideoViewController videoController = sender as VideoViewController;
                        if (!e.IsActive())
                        {
                            adStatistics.SetAdDuration(videoController.VideoLength);
                            await adStatistics.EndPlay(videoController.PlayPosition);
                        }
                    }
                    else if (controller.Tag() == WebViewController.WebViewControllerTag)
                    {
                        if (e.IsActive())
                        {
                            await tpatAsync("postroll_view");
                        }
                        else
                        {
                            await adStatistics.EndPlay(DateTime.Now);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Waits for initialization, then loads on the UI thread. A null timeout becomes 30
        /// seconds, and a zero or negative timeout fails at once.
        /// </summary>
        public async Task<bool> LoadAdAsync(AdBundle ad, AdSession session, TimeSpan? timeout = null)
        {
            await m_initialized.Task;

            var result = true;
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                result = await doLoadAdAsync(ad, session, timeout ?? TimeSpan.FromSeconds(30));
            }, Log);

            return result;
        }

        /// <summary>
        /// Loads the widget first, then video if the ad has it, falling back to web. Example: video
        /// loads → web is prefetched without waiting and video becomes initial; video fails → web
        /// is awaited and becomes initial. Without video, web is loaded if present, otherwise the
        /// widget result is returned and initControllerTag keeps its earlier value.
        /// </summary>
        private async Task<bool> doLoadAdAsync(AdBundle ad, AdSession session, TimeSpan timeout)
        {
            if (ad == null || timeout.TotalMilliseconds <= 0)
            {
                return false;
            }

            Log.Trace("Starting loading Ad {0}", ad.Id);
            // setAd must run before the controllers load, because loadViewController passes
            // m_currentAd to each Load.
            setAd(ad);

            this.adStatistics = new AdStatistics(ad, ns);
            adStatistics.SetSession(session);
            m_earlyRewardManager.SetSession(session);
            m_earlyRewardManager.SetEventId(ad.Id);
            adStatistics.SetAdType(ad.AdType);

            // This result is overwritten whenever a video or web part exists, so it decides the
            // outcome only for ads with neither.
            var result = await loadViewController(WidgetViewController.WidgetViewControllerTag, timeout);
            if (ad.IsVideoPartExist())
            {
                // Opens the gate that PlayAd waits on. The finally blocks below close it after
                // initControllerTag is set on either branch, so PlayAd does not activate a stale
                // tag.
                SetupWaitForControllerTag();
                result = await loadViewController(VideoViewController.VideoViewControllerTag, timeout);
                if (result)
                {
                    try
                    {
                        // alway prefetch webview
                        loadViewController(WebViewController.WebViewControllerTag, timeout);
                        initControllerTag = VideoViewController.VideoViewControllerTag;
                        return true;
                    }
                    finally
                    {
                        StopWaitingForControllerTag();
                    }
                }
                else
                {
                    try
                    {                        
                        result = await loadViewController(WebViewController.WebViewControllerTag, timeout);
                        initControllerTag = WebViewController.WebViewControllerTag;
                        return result;
                    }
                    finally
                    {
                        StopWaitingForControllerTag();
                    }
                }
            }
            else
            {
                if (ad.IsWebPartExist())
                {
                    result = await loadViewController(WebViewController.WebViewControllerTag, timeout);
                    initControllerTag = WebViewController.WebViewControllerTag;
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// A controller that reports it needs reloading is disposed and rebuilt before loading. The
        /// Load result is stored per tag and returned, and activeViewController relies on that
        /// stored flag.
        /// </summary>
        private async Task<bool> loadViewController(string viewControllerTag, TimeSpan timeout)
        {
            if (viewControllers[viewControllerTag].IsNeedReload())
            {
                await removeViewController(viewControllerTag);
                await createViewController(viewControllerTag);
            }
            viewControllerState[viewControllerTag] = await viewControllers[viewControllerTag].Load(m_currentAd, timeout);
            return viewControllerState[viewControllerTag];
        }

        /// <summary>
        /// Runs on the UI thread. It detaches the view and the state handler, disposes the
        /// controller, and sets the entry to null rather than removing the key.
        /// </summary>
        private async Task removeViewController(string tag)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                var controller = viewControllers[tag];
                m_rootGrid.Children.Remove(controller.GetView());
                controller.ActiveStateChanged -= adViewController_StateChanged;
                controller.Dispose();
                viewControllers[tag] = null;
            }, Log);
        }

        /// <summary>
        /// Builds the controller for a known tag on the UI thread and marks it as not loaded.
        /// Inserting at index 0 places the new view beneath views already in the grid, because
        /// later children draw on top. After initialization in the order video, web, widget, the
        /// children run widget, web, video.
        /// </summary>
        private async Task createViewController(string tag)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                AdViewController controller = null;
                if (tag == WidgetViewController.WidgetViewControllerTag)
                    controller = new WidgetViewController(adContext);
                else if (tag == VideoViewController.VideoViewControllerTag)
                    controller = new VideoViewController(adContext);
                else if (tag == WebViewController.WebViewControllerTag)
                    controller = new WebViewController(adContext);
                viewControllers[tag] = controller;
                viewControllerState[tag] = false;
                // Detach before attach, so each controller has one subscription to the shared
                // state-change handler.
                controller.ActiveStateChanged -= adViewController_StateChanged;
                controller.ActiveStateChanged += adViewController_StateChanged;
                m_rootGrid.Children.Insert(0, viewControllers[tag].GetView());
            }, Log);
        }

        /// <summary>
        /// Switches the active view. It does nothing and returns false when the tag is already
        /// active or names a controller whose load failed. Otherwise it deactivates the current
        /// controller, records the new tag, sets the widget mode, then waits for the new
        /// controller's completion task before activating it.
        /// </summary>
        private async Task<bool> activeViewController(string tag)
        {
            Log.Trace("Active view with tag: {0}", tag);
            var result = true;
            if (activeControllerTag != tag && (tag == string.Empty || viewControllerState[tag]))
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    if (tag != activeControllerTag && activeControllerTag != string.Empty)
                    {
                        result &= await viewControllers[activeControllerTag].Deactive();
                    }

                    // True only when moving to the empty tag from some other tag, which is the
                    // path that ends the ad.
                    bool switchingFromRootView = activeControllerTag != tag && tag == string.Empty;

                    // The tag is recorded before the new controller becomes active, so handlers
                    // that read activeControllerTag during activation already see the new view.
                    activeControllerTag = tag;

                    setWidgetControllerMode(tag, m_currentAd.AdType);

                    if (activeControllerTag != string.Empty)
                    {
                        result &= await viewControllers[activeControllerTag].GetCompletionTask();
                        if (result)
                        {
                            result = await viewControllers[activeControllerTag].Active();
                        }
                    }

                    // A failed activation also ends the ad. In that case, and when ending
                    // deliberately, the widget is deactivated, OnStartEnd(true) fires and the
                    // container detaches as SDK interface. All three steps are skipped when nobody
                    // subscribes to OnStartEnd.
                    if (!result || switchingFromRootView)
                    {
                        var startEndEvent = OnStartEnd;
                        if (startEndEvent != null)
                        {
                            await viewControllers[WidgetViewController.WidgetViewControllerTag].Deactive();
                            startEndEvent(this, new StartEndEvent(true));

                            adContext.APIMediator.SDKInterface = null;
                        }
                    }
                }, Log);
            }
            else
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// MRAID ad types always put the widget in MRAID mode. Otherwise video gets video mode, and
        /// any other tag, including the empty one, gets end-card mode. Callers do not wait for the
        /// switch, because the method is async void.
        /// </summary>
        private async void setWidgetControllerMode(string tag, string adType)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                WidgetViewController widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                if (adType == "third_party_mraid" ||
                   adType == "zenteza_mraid")
                {
                    widgetViewController.setMraidMode();
                }
                else if (tag == VideoViewController.VideoViewControllerTag)
                {
                    widgetViewController.setVideoMode();
                }
                else
                {
                    widgetViewController.setEndCardMode();
                }
            }, null);
        }

        /// <summary>
        /// The widget is activated first. The timer starts if it is stopped, and the load gate is
        /// awaited for up to one second. If initControllerTag is empty or already active,
        /// activeViewController returns false.
        /// </summary>
        public async Task<bool> PlayAd()
        {
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                //this must run on ui thread
                await viewControllers[WidgetViewController.WidgetViewControllerTag].Active();
            }, Log);

            if (!checkAdViewPositionTimer.IsEnabled)
            {
                checkAdViewPositionTimer.Start();
            }

            //then we need wait until controller tag be set.
            await WaitForControllerTagToBeSet();

            return await activeViewController(initControllerTag);
        }

        /// <summary>
        /// Runs every 500 ms and once from CoreWindow_Activated. When no ad container is
        /// configured, the ad counts as visible and play state is left alone; otherwise the
        /// container's measured visibility is applied.
        /// </summary>
        private async void CheckAdViewPositionTimer_Tick(object sender, object e)
        {
            await DraleRel.utils.MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                try
                {
                    UpdateStatsInCaseUserClosesApp();
                    // Check if we have an ad container set for more accurate track
                    if (adContext.AdConfig.AdContainer == null)
                    {
                        //if no AD container is set then assume the ad is visible
                        m_isEmbeddedAdMostlyVisible = true;
                        return;
                    }
                    var isVideoMostlyVisible = UiUtils.IsAdContainerVisible(adContext.AdConfig.AdContainer);
                    PauseOrStartVideoBasedOnVisibility(isVideoMostlyVisible);
                }
                catch (Exception ex)
                {
                    Log.Error("CheckAdViewPositionTimer_Tick", ex);
                }
            }, null);
        }

        /// <summary>
        /// On each tick, records the video length while video is active and advances play
        /// statistics. Statistics are therefore already up to date if the process ends without a
        /// normal close.
        /// </summary>
        private async void UpdateStatsInCaseUserClosesApp()
        {
            try
            {
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                {
                    var controller = viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController;
                    adStatistics.SetAdDuration(controller.VideoLength);
                }
                await adStatistics.ContinuePlay();
            }
            catch (Exception ex)
            {
                Log.Error("UpdateStatsInCaseUserClosesApp", ex);
            }
        }

        //Use this to pause or continue play for lockscreen event
        public bool PauseAd(bool pause)
        {
            // Skip pausing if we are expanding
            if (pause && InstanceManager.Environemnt[ns].MraidExpandResizeController.IsExpanding)
            {
                Log.Info("Not pausing video, because we're expanding...");
                return false;
            }

            var result = false;
            AdViewController ctrl = null;
            // The empty tag is never a key, so with no active view this leaves ctrl null and the
            // method returns false.
            if (viewControllers.ContainsKey(activeControllerTag))
                ctrl = viewControllers[activeControllerTag];

            if (ctrl == null)
            {
                return false;
            }

            if (pause)
            {
                if (checkAdViewPositionTimer.IsEnabled)
                {
                    checkAdViewPositionTimer.Stop();
                    result = true;
                }

                if (m_isEmbeddedAdMostlyVisible)
                {
                    ctrl.Pause();
                    result = true;
                }
            }
            else
            {
                if (!checkAdViewPositionTimer.IsEnabled)
                {
                    checkAdViewPositionTimer.Start();
                    result = true;
                }

                if (m_isEmbeddedAdMostlyVisible)
                {
                    ctrl.ContinuePlay();
                    result = true;
                }
            }
            return result;
        }

        /// <summary>
        /// Acts only when the visibility verdict changes, unless force is set. Example: the flag is
        /// true and a check returns false → pause, and the flag becomes false. The next false check
        /// does nothing. A later true check resumes.
        /// </summary>
        public bool PauseOrStartVideoBasedOnVisibility(bool videoIsMostlyVisible, bool force = false)
        {
            if (activeControllerTag != string.Empty)
            {
                var ctrl = viewControllers[activeControllerTag];
                if (ctrl == null)
                {
                    return false;
                }

                if (!videoIsMostlyVisible)
                {
                    if (m_isEmbeddedAdMostlyVisible || force)
                    {
                        m_isEmbeddedAdMostlyVisible = false;
                        ctrl.Pause();
                        Log.Info("Stopped Video");
                        return true;
                    }
                }
                else if (!m_isEmbeddedAdMostlyVisible || force)
                {
                    m_isEmbeddedAdMostlyVisible = true;
                    ctrl.ContinuePlay();
                    Log.Info("Starting Video");
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Does nothing when the same bundle is passed again. A different bundle resets the
        /// first-play flag and reads streaming and CTA data. A null bundle also clears both CTA
        /// URIs.
        /// </summary>
        private void setAd(AdBundle ad)
        {
            if (m_currentAd != ad)
            {
                AdPlayFirstTime = true;

                m_currentAd = ad;

                if (ad == null)
                {
                    ctaURL = null;
                    ctaURLResolved = null;
                    return;
                }

                IsStreaming = ad.IsVideoPartStreaming();

                // RequestAd must be valid JSON with an object at the root, or Parse throws to the
                // caller.
                JsonObject jsonObject = JsonValue.Parse(m_currentAd.RequestAd).GetObject();
                string jsonStr = null;
                // Uri.TryCreate runs only when the key is present. It then sets the field, or sets
                // it to null if the text is not an absolute URI.
                bool ctaURL_b = JsonUtils.TryGetNamedValue(jsonObject, "callToActionUrl", out jsonStr) &&
                    Uri.TryCreate(jsonStr, UriKind.Absolute, out ctaURL);
                bool ctaURLResolved_b = JsonUtils.TryGetNamedValue(jsonObject, "callToActionDest", out jsonStr) &&
                    Uri.TryCreate(jsonStr, UriKind.Absolute, out ctaURLResolved);
                jsonStr = null;

                // set orientation based on ad properties
                // don't set this for mraid ads
                if (!m_currentAd.IsMraidAd() && adContext.AdConfig.AdContainer == null)
                {
                    OrientationProperties options = new OrientationProperties();
                    options.forceOrientation = adContext.AdConfig.Orientation;
                    adContext.APIMediator.SDKInterface.setOrientationPropertiesAsync(options);
                }
            }
        }

        #region event handlers

        /// <summary>
        /// Marking the request handled keeps the system from performing its own back navigation.
        /// The request then goes through the same close path as a close button, tagged as a Back
        /// action.
        /// </summary>
        private async void Uwp_BackPressed(object sender, BackRequestedEventArgs e)
        {
            try
            {
                e.Handled = true;
                await processBackPressed();
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Back requests are dropped while a resume reload is in progress.
        /// </summary>
        private async Task processBackPressed()
        {
            if(!resuming)
            await RequestCloseWithAction(ClickEvent.Action.Back);
        }

        #endregion

        /// <summary>
        /// Pauses and ends the ad. It returns false only if closeAsync throws, which closeAsync
        /// already guards against.
        /// </summary>
        internal async Task<bool> ForceClose()
        {
            try
            {
                await closeAsync(true);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Logs failures of the background click-URL requests sent by actionAsync. Results for
        /// other groups are ignored.
        /// </summary>
        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            try
            {
                if (e.Group == nsCTA)
                {
                    if (e.Result == NetworkResultStatus.ERROR)
                    {
                        Log.Warn("Request fails: " + e.Group + " - " + e.Data);
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Handles a widget or end-card button. Every action is reported to statistics at the end,
        /// including actions with no branch here. The method always returns true unless something
        /// throws.
        /// </summary>
        public async Task<bool> actionAsync(ClickEvent.Action action)
        {
            Log.Trace("button click handled: " + action.ToString());

            bool clickHandled = true;

            if (action == ClickEvent.Action.CTA || action == ClickEvent.Action.Download)
            {
                // Destination first, then click URL. Example: both set → the destination opens and
                // the click URL is requested separately. Only the click URL set → it opens and
                // isUriOriginal is true, so no extra request is made. Neither set → nothing opens.
                var openUri = (ctaURLResolved != null) ? ctaURLResolved : ((ctaURL != null) ? ctaURL : null);
                var isUriOriginal = openUri == ctaURL;
                string productId = null;

                // The product-id check runs after isUriOriginal is computed, so a store rewrite
                // does not change whether the click URL is requested.
                if (MiscUtils.GetWindowsProductID(ns, openUri, out productId))
                {
                    openUri = new Uri("ms-windows-store://pdp/?ProductId=" + productId);
                }
                if (openUri != null)
                {
                    // The launch is started without awaiting, so the action report below does not
                    // wait for the URI to open.
                    Task.Run(async () =>
                    {
                        await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                        {
                            try
                            {
                                await Windows.System.Launcher.LaunchUriAsync(openUri);
                            }
                            catch (Exception e)
                            {
                                Log.Error("Meet Error when open URI : {0}", e.ToString());
                            }
                        }, Log);
                    });

                    // the original click url is requested after the resolved one has been opened
                    if ((ctaURL != null) && !isUriOriginal && (ctaURL.Scheme == "http" || ctaURL.Scheme == "https"))
                    {
                        // Sent through the network manager with five retries under the CTA group,
                        // so that NetManager_RequestComplete logs its failure.
                        Task.Run(async () =>
                        {
                            var environment = InstanceManager.Environemnt[ns];
                            NetworkRequest req = environment.SetPlatformUserAgent(environment.NetworkRequest);
                            req.Url = ctaURL.ToString();
                            req.RetryCount = 5;
                            req.Group = nsCTA;

                            await netManager.AddRequestAsync(req, false);
                        });
                    }
                }
            }
            else if (action == ClickEvent.Action.Replay)
            {
                // Reactivates the video controller, which only succeeds if video is loaded and not
                // already active.
                await activeViewController(VideoViewController.VideoViewControllerTag);
            }
            else if (action == ClickEvent.Action.Mute)
            {
                // The sound setting is stored in the shared config whichever view is active. The
                // live mute flag changes only when video is the active view.
                adContext.AdConfig.SoundEnabled = false;
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                {
                    var videoController = viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController;
                    videoController.Muted = true;
                }
            }
            else if (action == ClickEvent.Action.UnMute)
            {
                adContext.AdConfig.SoundEnabled = true;
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                {
                    var videoController = viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController;
                    videoController.Muted = false;
                }
            }

            await adStatistics.ReportAction(action);

            return clickHandled;
        }

        /// <summary>
        /// Chooses where close leads. From video, go to the end card if web loaded, otherwise end.
        /// From any other view, end. If nothing is active, activating the empty tag returns false
        /// and nothing changes.
        /// </summary>
        private async Task stopVideoOrEndAd()
        {
            var tag = string.Empty;
            if (activeControllerTag == VideoViewController.VideoViewControllerTag)
            {
                tag = viewControllerState[WebViewController.WebViewControllerTag] ? WebViewController.WebViewControllerTag : string.Empty;
            }
            await activeViewController(tag);
        }

        /// <summary>
        /// A forced close pauses on the UI thread, then ends at once. A normal close follows
        /// stopVideoOrEndAd. Errors are logged and return false.
        /// </summary>
        public async Task<bool> closeAsync(bool forceClose = false)
        {
            try
            {
                if (forceClose)
                {
                    await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                    {
                        PauseAd(true);
                    }, Log);
                    await activeViewController(string.Empty);
                }
                else
                {
                    await stopVideoOrEndAd();
                }
                return true;
            }
            catch (Exception e)
            {
                Log?.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Handles an error reported from the MRAID side. It reports the message to statistics when
        /// they exist, then ends the ad.
        /// </summary>
        public async Task<bool> errorAsync(string errorMessage)
        {
            Log.Error("Receive MRAID Error Message: {0}", errorMessage);
            if (adStatistics != null)
            {
                adStatistics.ReportError(errorMessage);
            }
            await activeViewController(string.Empty);
            return true;
        }

        /// <summary>
        /// The URL arrives escaped and is unescaped before parsing. A malformed result makes the
        /// Uri constructor throw to the caller.
        /// </summary>
        public async Task<bool> openAsync(String url)
        {
            var openUri = new Uri(Uri.UnescapeDataString(url));
            string productId = null;
            if (MiscUtils.GetWindowsProductID(ns, openUri, out productId))
            {
                openUri = new Uri("ms-windows-store://pdp/?ProductId=" + productId);
            }
            var result = await doOpenUriAsync(openUri, Log);
            return result;
        }

        /// <summary>
        /// A null URL is replaced by a fixed privacy page before opening.
        /// </summary>
        public async Task<bool> openPrivacyAsync(String url)
        {
            if (url == null)
            {
                url = "https://www.adnetwork.example/privacy/";
            }

            var result = await doOpenUriAsync(new Uri(Uri.UnescapeDataString(url)), Log);
            return result;
        }

        /// <summary>
        /// Always returns true. Launch failures are only logged, so callers cannot tell whether the
        /// URI opened.
        /// </summary>
        private static async Task<bool> doOpenUriAsync(Uri openUri, IDiagnosticLog log)
        {
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                try
                {
                    await Windows.System.Launcher.LaunchUriAsync(openUri);
                }
                catch(Exception e)
                {
                    log.Error("Meet Error when open URI : {0}", e.ToString());
                }
            }, log);

            return true;
        }

        public async Task<bool> userInteraction(string actionString)
        {
            var result = await adStatistics.ReportUserInteraction(actionString, string.Empty, true);
            return result;
        }

        /// <summary>
        /// Forwards MRAID progress to the early-reward manager before reporting the interaction.
        /// </summary>
        public async Task<bool> actionWithValue(string actionString, string valueString)
        {
            m_earlyRewardManager.updateMraidVideoProgress(actionString, valueString);

            var result = await adStatistics.ReportUserInteraction(actionString, valueString, false);
            return result;
        }

        public async Task<bool> tpatAsync(string name)
        {
            var result = await adStatistics.ReportTPAT(name);
            return result;
        }

        /// <summary>
        /// The values invisible and gone hide the widget close button; any other value, including
        /// null, shows it.
        /// </summary>
        public async Task<bool> useCustomCloseAsync(string value)
        {
            WidgetViewController widgetViewController = (WidgetViewController)viewControllers[WidgetViewController.WidgetViewControllerTag];
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                switch (value)
                {
                    case "invisible":
                    case "gone":
                        widgetViewController.ChangeCloseButtonStatus(false);
                        break;
                    default:
                        widgetViewController.ChangeCloseButtonStatus(true);
                        break;
                }
            }, Log);

            return true;
        }

        /// <summary>
        /// Only the exact value true hides the privacy button; any other value shows it.
        /// </summary>
        public async Task<bool> useCustomPrivacyAsync(string value)
        {
            WidgetViewController widgetViewController = (WidgetViewController)viewControllers[WidgetViewController.WidgetViewControllerTag];
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                switch (value)
                {
                    case "true":
                        widgetViewController.ChangePrivacyButtonStatus(false);
                        break;
                    default:
                        widgetViewController.ChangePrivacyButtonStatus(true);
                        break;
                }
            }, Log);

            return true;
        }

        /// <summary>
        /// For MRAID ads, the JavaScript side is notified first, and a false reply keeps the
        /// current view. Otherwise playback moves to the end card if web loaded, or the ad ends.
        /// </summary>
        public async Task<bool> reportVideoPlayFinished()
        {
            Log.Info("Get video play finished event.");

            bool result = true;
            if(m_currentAd.IsMraidAd())
            {
                result = await adContext.APIMediator.JSInterface.fireVideoCompleteEvent();
            }

            if(result)
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    result = await activeViewController(viewControllerState[WebViewController.WebViewControllerTag] ? WebViewController.WebViewControllerTag : string.Empty);
                }, Log);
            }

            return result;
        }

        /// <summary>
        /// Updates legacy early-reward progress with the percentage, then stores the seconds and
        /// updates the widget's progress display on the UI thread.
        /// </summary>
        public async Task<bool> reportVideoPlayProgress(double progress, double percentComplete)
        {
            m_earlyRewardManager.updateLegacyVideoProgress(percentComplete);

            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {

                videoPlayedSeconds = progress;

                WidgetViewController widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                if (widgetViewController != null)
                {
                    widgetViewController.UpdateVideoProgress(progress);
                }
            }, Log);

            return true;
        }

        /// <summary>
        /// With nothing active, returns true without doing anything. Otherwise it reports any
        /// action other than None through actionAsync first, then asks the active controller to
        /// close.
        /// </summary>
        public async Task<bool> RequestCloseWithAction(ClickEvent.Action action)
        {
            try
            {
                if (activeControllerTag != string.Empty)
                {
                    if (action != ClickEvent.Action.None)
                    {
                        await actionAsync(action);
                    }
                    await viewControllers[activeControllerTag].RequestClose();
                }                
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Portrait locks to portrait, Landscape allows both landscape directions, and AutoRotate
        /// sets None, which removes any rotation preference. Other values leave the preference
        /// unchanged.
        /// </summary>
        public async Task<bool> setOrientationPropertiesAsync(OrientationProperties properties)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                switch (properties.forceOrientation)
                {
                    case ScreenOrientation.Portrait:
                        Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Portrait;
                        break;
                    case ScreenOrientation.Landscape:
                        Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Landscape | Windows.Graphics.Display.DisplayOrientations.LandscapeFlipped;
                        break;
                    case ScreenOrientation.AutoRotate:
                        Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.None;
                        break;
                    default:
                        break;
                }
            }, Log);

            return true;
        }

        /// <summary>
        /// Reads widget state on the UI thread because the widget's controls belong to it.
        /// </summary>
        public async Task<bool> isCloseBtnEnabledInWidgetView()
        {
            bool isCloseEnabled = false;
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                WidgetViewController widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                isCloseEnabled = widgetViewController.isCloseEnabled();
            }, Log);

            return isCloseEnabled;
        }

        public async Task<bool> isFullVideoClickableInWidgetView()
        {
            bool isVideoFullyClickable = false;
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                WidgetViewController widgetViewController = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                isVideoFullyClickable = widgetViewController.IsFullVideoClickable();
            }, Log);

            return isVideoFullyClickable;
        }

        /// <summary>
        /// Unsubscribes lifecycle events right away. It removes controllers and UI hookups in a
        /// background task that hops to the UI thread, while the synchronous part disposes
        /// statistics and the timer and clears fields. The two parts can overlap, which is why the
        /// background code logs through Log?.
        /// </summary>
        public void Dispose()
        {
            InstanceManager.Environemnt[ns].Resuming -= AdViewContainer_Resuming;
            InstanceManager.Environemnt[ns].Suspending -= AdViewContainer_Suspending;
            Task.Run(async () =>
            {
                try
                {
                    // The keys are copied to a list first, because removeViewController writes
                    // into the dictionary during the loop.
                    foreach (string key in viewControllers.Keys.ToList())
                    {
                        await removeViewController(key);
                    }
                    viewControllers.Clear();

                    await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                    {
                        foreach (var input in keyInputs)
                        {
                            input.onKeyEvent -= Handle_KeyInput;
                            input.Dispose();
                        }
                        keyInputs.Clear();

                        if (adContext != null)
                        {
                            adContext.Dispose();
                            adContext = null;
                        }

                        if (m_earlyRewardManager != null)
                        {
                            m_earlyRewardManager.Dispose();
                            m_earlyRewardManager = null;
                        }

                        OnStartEnd = null;

                        Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
                        SystemNavigationManager.GetForCurrentView().BackRequested -= Uwp_BackPressed;
                        Page.Unloaded -= MainView_Unloaded;
                        m_rootGrid.Tapped -= RootGrid_Tapped;

                        //后台destroy释放资源，不能放到Unload事件
                        this.Page.Content = null;
                        Page = null;
                        m_rootGrid.Children.Clear();
                        m_rootGrid = null;
                    }, null);
                }
                catch (Exception e)
                {
                    Log?.Error(e.ToString());
                }
            });

            netManager.RequestComplete -= NetManager_RequestComplete;
            netManager = null;

            m_currentAd = null;

            if (adStatistics != null)
            {
                adStatistics.Dispose();
                adStatistics = null;
            }

            if(checkAdViewPositionTimer.IsEnabled)
            {
                checkAdViewPositionTimer.Stop();
            }

            checkAdViewPositionTimer.Tick -= CheckAdViewPositionTimer_Tick;
            checkAdViewPositionTimer = null;


            m_initialized = null;
            m_readyToActivateInitialView = null;

            Log = null;
        }

        /// <summary>
        /// Key presses go to video handling while video is active, and to end-card handling
        /// otherwise, including when nothing is active.
        /// </summary>
        private void Handle_KeyInput(object sender, KeyInputEvent e)
        {
            try
            {
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                {
                    handleVideoKeyinput(e.Key);
                }
                else
                {
                    handleEndcardKeyinput(e.Key);
                }
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Key value 2 acts as a back press; other keys go to the web controller.
        /// </summary>
        private void handleEndcardKeyinput(int key)
        {
            if (key == 2)
            {
                processBackPressed(); //deal with it as hardware back button has been pressed.
            }
            else
            {
                WebViewController webController = viewControllers[WebViewController.WebViewControllerTag] as WebViewController;
                webController.HandleKeyEvent(key);
            }
        }

        /// <summary>
        /// An open dialog takes every key first. Otherwise key value 2 acts as back, and any other
        /// key acts like a tap on the ad.
        /// </summary>
        private void handleVideoKeyinput(int key)
        {
            var result = handleKeyForDialog(key);
            if (result)
                return;
            if (key == 2)
            {
                processBackPressed(); //deal with it as hardware back button has been pressed.
            }
            else
            {
                clickToShowCTA();
            }
        }

        /// <summary>
        /// Returns true whenever a dialog source is set, so unlisted keys are swallowed without
        /// setting a result. Keys 1 and 2 store a result and then cancel the dialog.
        /// </summary>
        private bool handleKeyForDialog(int key)
        {
            if (CancelDialogSource != null)
            {
                if (key == 1)
                {
                    DialogResult = 2;
                    CancelDialogSource.Cancel();
                }
                else if (key == 2)
                {
                    DialogResult = 1;
                    CancelDialogSource.Cancel();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called when the MRAID side reports a completed view. It tells the early-reward manager
        /// and marks the view complete in statistics.
        /// </summary>
        public bool mraidSuccessfulView()
        {
            m_earlyRewardManager.MraidAdCompleted();

            adStatistics.MarkAdViewCompleted();
            return true;
        }

        /// <summary>
        /// These MRAID commands are not handled by this container and throw NotSupportedException.
        /// </summary>
        public Task<bool> playHTML5VideoAsync(String selector)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// A null or empty URL returns true without playing. Otherwise the URL is stored as the
        /// video part. The video controller is then loaded with a 5-second timeout and activated
        /// only if the load succeeded, because &amp;&amp; stops at the first false.
        /// </summary>
        public async Task<bool> playVideoAsync(String url, string captionUrl)
        {
            if (url == null || url == string.Empty)
            {
                return true;
            }

            if (m_currentAd.PartsReady.ContainsKey("video"))
            {
                m_currentAd.PartsReady["video"] = url;
            }
            else
            {
                m_currentAd.PartsReady.Add("video", url);
            }

            var result = await loadViewController(VideoViewController.VideoViewControllerTag, TimeSpan.FromSeconds(5)) &&
                        await activeViewController(VideoViewController.VideoViewControllerTag);
            return result;
        }

        public Task<bool> resizeAsync(ResizeProperties properties)
        {
            throw new NotSupportedException();
        }

        public Task<bool> storePictureAsync(String url)
        {

            throw new NotSupportedException();
        }

        public Task<bool> createCalendarEventAsync()
        {
            throw new NotSupportedException();
        }

        public Task<bool> expandAsync(ExpandProperties properties)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// opted_in records consent as accepted. opted_out and any unrecognized value record it as
        /// denied, and unrecognized values are also logged.
        /// </summary>
        public async Task<bool> setGdprConsent(string mraidMessage)
        {
            switch (mraidMessage)
            {
                case "opted_in":
                    InstanceManager.Environemnt[ns].GDPRManager.UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal.ZentezaConsentAccepted);
                    break;
                case "opted_out":
                    InstanceManager.Environemnt[ns].GDPRManager.UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal.ZentezaConsentDenied);
                    break;
                default:
                    Log.Debug(string.Format("Bad GDPR Consent value: {0}", mraidMessage));
                    InstanceManager.Environemnt[ns].GDPRManager.UpdateConsentStatusByModalDialog(ZentezaConsentStatusInternal.ZentezaConsentDenied);
                    break;
            }

            await Task.Run(() =>
            {
                return true;
            });

            return true;
        }

        #region IAdViewPlay implementation

        /// <summary>
        /// Centers the grid and clamps each dimension to the current window bounds. Example: a
        /// width of 1200 in a 1024-wide window logs a warning and uses 1024.
        /// </summary>
        public void SetAdDimensions(int width, int height)
        {
            m_rootGrid.HorizontalAlignment = HorizontalAlignment.Center;
            m_rootGrid.VerticalAlignment = VerticalAlignment.Center;

            var adWindowBounds = WindowBoundsProvider.GetCurrentWindowBounds();

            if (width > adWindowBounds.Width)
            {
                Log.Warn(String.Format("Can't expand to width {0} because page is only {1} wide.", width, adWindowBounds.Width));
                width = (int)adWindowBounds.Width;
            }

            if (height > adWindowBounds.Height)
            {
                Log.Warn(String.Format("Can't expand to height {0} because page is only {1} high.", height, adWindowBounds.Height));
                height = (int)adWindowBounds.Height;
            }

            m_rootGrid.Width = width;
            m_rootGrid.Height = height;
        }

        #endregion

        #region the new load strategy

        private void SetupWaitForControllerTag()
        {
            m_readyToActivateInitialView = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Waits at most 1000 ms for the load to set the initial tag, then clears the gate whatever
        /// the outcome. If no gate exists, as for ads without video, it returns at once.
        /// </summary>
        private async Task WaitForControllerTagToBeSet()
        {
            try
            {
                if (m_readyToActivateInitialView != null)
                {
                    var completedTask = await Task.WhenAny(m_readyToActivateInitialView.Task, Task.Delay(1000));
                    if (completedTask == m_readyToActivateInitialView.Task)
                    {
                        await m_readyToActivateInitialView.Task;
                    }
                    else
                    {
                        Log.Error("m_readyToActivateInitialView timed out!");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
            finally
            {
                m_readyToActivateInitialView = null;
            }
        }

        /// <summary>
        /// Any exception here is logged rather than thrown into doLoadAdAsync's finally blocks.
        /// </summary>
        private void StopWaitingForControllerTag()
        {
            try
            {
                m_readyToActivateInitialView.SetResult(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
        #endregion
    }
}
