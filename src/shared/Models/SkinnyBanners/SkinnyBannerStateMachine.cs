/*
 * Drives a banner's ad rotation from a dispatcher timer that ticks every 300 ms. Each tick checks
 * whether the banner is visible and no full-screen ad is playing, pauses or resumes both the ad
 * and a pausable elapsed timer, and records how long the current ad has been shown. When refresh
 * is enabled, the tick loads the next ad once the visible time reaches the refresh interval.
 * NotifyAdLoaded is called for each load and moves the state enum forward. A constructed instance
 * with startTimer false does nothing until StopWaitingForPlay clears the hold on loads and
 * StartStateMachineTimer begins ticking.
 */
using System;
using System.Threading.Tasks;
using DraleRel.shared.Views;
using DraleRel.UI;
using DraleRel.adplay;
using DraleRel.utils;
using DraleRel.shared.Controllers;

namespace DraleRel.shared.Models.SkinnyBanners
{
    class SkinnyBannerStateMachine : IDisposable
    {
        /// <summary>
        /// Tick interval in milliseconds, so a refresh can fire up to about this much later than
        /// the configured interval.
        /// </summary>
        const int k_timerResolution = 300;

        /// <summary>
        /// When true, ticks return at once and NotifyAdLoaded ignores loads, but the timer itself
        /// keeps running.
        /// </summary>
        internal bool PublisherStopped { get; set; }
        /// <summary>
        /// Static, so it applies to every instance: when true, BannerSupportsRefresh returns false
        /// and all banners use the single-shot path.
        /// </summary>
        public static bool PublisherDisabledRefresh { get; internal set; }

        protected IDiagnosticLog m_log;
        private AdViewContainer m_adViewContainer;
        /// <summary>
        /// Found in the container's viewControllers on a tick after the container itself is cached,
        /// and used only as the fallback pause target; cleared on refresh so the next ad's
        /// controller is looked up again.
        /// </summary>
        private AdViewController m_webViewController;

        /// <summary>
        /// Set only after the timer has really started, so coming back to the foreground does not
        /// start a banner that was never started.
        /// </summary>
        private bool m_startedTimer;
        private SkinnyBannerState m_currentState = SkinnyBannerState.LoadingFirstAd;
        private bool m_isDisposed;

        private int m_refreshInMilliseconds;
        private Windows.UI.Xaml.DispatcherTimer m_timer;

        private ZentezaBannerControl m_adControl;
        private BannerSize m_bannerSize;
        private bool m_waitForPlayCommand;
        private ElapsedTimeWithPauseResume m_smartElapsedTimer;
        private ZentezaAdController m_draleRel;
        private string m_placement;
        /// <summary>
        /// Remembers that a pause was sent, so pause and resume reach the ad only on a change and
        /// not on every tick.
        /// </summary>
        private bool m_wasPaused;
        /// <summary>
        /// Tick count whose parity picks which duration saves are also flushed to disk.
        /// </summary>
        private int m_counter;
        private string m_nameSpace;

        public SkinnyBannerStateMachine(string nameSpace, BannerSize bannerSize, int refresh, ZentezaBannerControl adControl, bool startTimer, ZentezaAdController draleRel, 
            string placement)
        {
            m_nameSpace = nameSpace;
            m_adControl = adControl;
            m_bannerSize = bannerSize;
            m_draleRel = draleRel;
            m_placement = placement;
            // With startTimer false, the timer is not started and loads are ignored until
            // StopWaitingForPlay is called.
            m_waitForPlayCommand = startTimer == false;

            m_log = InstanceManager.Environemnt[nameSpace].GetLogger<SkinnyBannerStateMachine>();

            // refresh is in seconds, for example 30 becomes 30000; zero or a negative value turns
            // refresh off.
            m_refreshInMilliseconds = refresh * 1000;
            m_smartElapsedTimer = new ElapsedTimeWithPauseResume();
            m_timer = new Windows.UI.Xaml.DispatcherTimer();
            m_timer.Interval = TimeSpan.FromMilliseconds(k_timerResolution);
            // Removing before adding keeps exactly one subscription even if the handler was
            // already attached.
            m_timer.Tick -= StateMachineTimer_Tick;
            m_timer.Tick += StateMachineTimer_Tick;
            if (m_waitForPlayCommand == false)
            {
                StartStateMachineTimer();
            }
        }

        internal void StopWaitingForPlay()
        {
            m_waitForPlayCommand = false;
        }

        internal void StartStateMachineTimer()
        {
            try
            {
                // Restarting at zero makes the refresh countdown begin when ticking begins.
                m_smartElapsedTimer.RestartAtZero();
                m_timer.Start();
                m_startedTimer = true;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        async void StateMachineTimer_Tick(object sender, object e)
        {
            if (PublisherStopped)
            {
                return;
            }

            try
            {
                // Caching runs before the pause check so that a pause on this tick can already
                // reach the container.
                CacheAdViewInfo();
                var needToPause = await NeedToPause();

                if (needToPause)
                {
                    // While paused, elapsed time stops, so hidden or covered time never counts
                    // toward the refresh interval; the duration is saved and flushed on every
                    // paused tick.
                    m_smartElapsedTimer.Pause();
                    RememberAdDuration(true);
                    if (!m_wasPaused)
                    {
                        TellMraidBridgeToPause(true);
                        m_wasPaused = true;
                    }

                    return;
                }
                else if (m_wasPaused)
                {
                    // Reached only on the first visible tick after a pause, so the ad and the
                    // timer resume once.
                    m_wasPaused = false;
                    TellMraidBridgeToPause(false);
                    m_smartElapsedTimer.Resume();
                }

                // Runs on each unpaused tick and saves the current running duration.
                KeepTrackOfBannerAdDuration();

                if (BannerSupportsRefresh())
                {
                    // Only visible time counts: with a 30-second refresh, the swap happens after
                    // 30000 unpaused milliseconds, however long the banner was hidden in between.
                    if (m_smartElapsedTimer.GetTotalMilliseconds() >= m_refreshInMilliseconds)
                    {
                        m_log.Info("Time to play the next Banner Creative.");
                        if (m_currentState == SkinnyBannerState.PlayingAdAndNextAdReady || m_currentState == SkinnyBannerState.PlayingAdAndLoadingNext)
                        {
                            // The timer is stopped while the new ad is set up; in this class only
                            // StartStateMachineTimer or SetBackgroundMode(false) starts it again.
                            // Elapsed time is saved and then reset, so the next ad counts from
                            // zero.
                            m_timer.Stop();
                            m_smartElapsedTimer.Pause();
                            RememberAdDuration(true);
                            m_smartElapsedTimer.Reset();
                            m_webViewController = null;
                            OnAdPlayableChangedController.ForgetLastStatus(m_placement);
                            m_adControl.SetupAndLoadBannerAd(m_placement, m_bannerSize, startBannerAd: true, logSessionDataLoad: false);
                        }
                        else
                        {
                            // if we're in the process of loading an Ad, don't reload, wait until LoadAd finishes or errors out
                            
                            m_log.Info("We're ready to show next Banner Ad, but we don't have an Ad loaded; let's try again.");
                            // Restarting at zero spaces out the retries, so this branch runs again
                            // only after another refresh interval of visible time.
                            m_smartElapsedTimer.RestartAtZero();
                            OnAdPlayableChangedController.ForgetLastStatus(m_placement);
                            m_adControl.LoadAd();
                        }
                    }
                    // Refreshable banners never reach the single-shot checks below.
                    return;
                }


                if (m_currentState == SkinnyBannerState.LoadingFirstAd)
                {
                    // A single-shot banner whose first ad has not loaded retries after every 30
                    // seconds of visible time; restarting at zero spaces out the retries.
                    if (m_smartElapsedTimer.GetTotalSeconds() >= 30)
                    {
                        m_log.Info("We're trying to play a single-shot banner, but don't have an Ad;  try to load again");
                        m_smartElapsedTimer.RestartAtZero();
                        m_adControl.LoadAd();
                    }
                }
                else if (m_currentState == SkinnyBannerState.PlayingSingleAdForever)
                {
                    //  Okay
                }
                else
                {
                    m_log.Error(string.Format("Single Shot Banner is in a bad state {0}.", m_currentState));
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// The container is cached first, and the web view controller only on a later tick because
        /// of the else. Both stay cached until refresh, a failed fallback pause, or Dispose clears
        /// them.
        /// </summary>
        void CacheAdViewInfo()
        {
            try
            {
                if (m_adViewContainer == null)
                {
                    if (m_draleRel.m_adPlayers.ContainsKey(m_placement))
                    {
						m_adViewContainer = m_draleRel.m_adPlayers[m_placement];
                    }
                }
                else if (m_webViewController==null && m_adViewContainer.viewControllers.ContainsKey(WebViewController.WebViewControllerTag))
                {
                    m_webViewController = m_adViewContainer.viewControllers[WebViewController.WebViewControllerTag];
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        void KeepTrackOfBannerAdDuration()
        {
            // The post-increment flushes on even values, so every other tick, about every 600 ms.
            // After 1000 the counter wraps to 0, so two flushing ticks run back to back at the
            // wrap.
            RememberAdDuration(m_counter++ % 2 == 0);
            if (m_counter > 1000)
            {
                m_counter = 0;
            }
        }

        /// <summary>
        /// Callers do not wait for this. It stores the current ad's total unpaused milliseconds and
        /// flushes the session only when asked, and it logs any failure instead of throwing.
        /// </summary>
        async void RememberAdDuration(bool saveToDisk)
        {
            try
            {
                if (m_adViewContainer != null)
                {
                    var adStatistics = m_adViewContainer.adStatistics;
                    if (adStatistics != null)
                    {
                        await adStatistics.SaveBannerAdDuration(m_smartElapsedTimer.GetTotalMilliseconds());
                        if (saveToDisk)
                        {
                            adStatistics.FlushSessionToDisk();
                        }
                        adStatistics = null;
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Tries the container's PauseAd on the UI thread first and falls back to the web view
        /// controller's Pause or ContinuePlay if that throws. Clearing m_wasPaused when there is no
        /// target means the next paused tick tries again.
        /// </summary>
        async void TellMraidBridgeToPause(bool pause)
        {
            if (m_adViewContainer==null)
            {
                m_wasPaused = false;
                return;
            }

            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                try
                {
                    m_adViewContainer.PauseAd(pause);
                }
                catch
                {
                    // do the OLD pause if the waterfall fails to find our WebView
                    try
                    {
                        if (m_webViewController == null)
                        {
                            m_wasPaused = false;
                            return;
                        }

                        if(pause)
                        {
                            m_webViewController.Pause();
                        }
                        else
                        {
                            m_webViewController.ContinuePlay();
                        }
                    }
                    catch(Exception ex)
                    {
                        m_log.Error(ex.ToString());
                        // Dropping both cached references makes CacheAdViewInfo look them up again
                        // on later ticks.
                        m_webViewController = null;
                        m_adViewContainer = null;
                        m_wasPaused = false;
                    }
                }
            }, 
            m_log);
        }

        /// <summary>
        /// Returns true when the control or its inner ad is missing, when a full-screen ad is
        /// playing, or when the container is not visible. Visibility is read on the UI thread; if
        /// that read throws, isContainerVisible stays false and the result is pause.
        /// </summary>
        async Task<bool> NeedToPause()
        {
            bool isContainerVisible = false;

            if ((m_adControl == null) || (m_adControl.m_zenteza_ad == null))
            {
                // not ready
                return true;
            }

            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                try
                {
                    // Synchronously request the information
                    // async from the UI thread.
                    isContainerVisible = UiUtils.IsAdContainerVisible(m_adControl);
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                }
            }, 
            null);

            return ((m_adControl.m_zenteza_ad.IsFullScreenAdPlaying()==true) || (!isContainerVisible));
        }

        /// <summary>
        /// Refresh needs the shared switch to be off and an interval above zero.
        /// </summary>
        bool BannerSupportsRefresh()
        {
            if (PublisherDisabledRefresh)
            {
                return false;
            }

            return m_refreshInMilliseconds > 0;
        }

        /// <summary>
        /// Restarts the elapsed time from zero when an ad starts, then calls InternalLoadAd on the
        /// control.
        /// </summary>
        internal void NotifyAdStarted()
        {
            try
            {
                m_smartElapsedTimer.RestartAtZero();
                m_adControl.InternalLoadAd();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns true only when the first ad loads from LoadingFirstAd, which tells the caller to
        /// start playing it. With refresh on, a later load moves PlayingAdAndLoadingNext to
        /// PlayingAdAndNextAdReady and returns false. Without refresh, the first load moves to
        /// PlayingSingleAdForever and later loads are ignored.
        /// </summary>
        public bool NotifyAdLoaded()
        {
            // if we've been asked to hold out for a play command, don't do
            // anything when banner loads
            if (m_waitForPlayCommand)
            {
                return false;
            }

            // if we've been stopped by the publisher, don't continue loading Ads
            if (PublisherStopped)
            {
                return false;
            }

            if (BannerSupportsRefresh())
            {
                switch (m_currentState)
                {
                    case SkinnyBannerState.LoadingFirstAd:
                        m_log.Info("Refreshable Banner Loaded, start playing first Creative.");
                        m_currentState = SkinnyBannerState.PlayingAdAndLoadingNext;
                        return true;
                    case SkinnyBannerState.PlayingAdAndLoadingNext:
                        m_log.Info("Refreshable Banner Loaded another Ad, ready to play next Creative.");
                        m_currentState = SkinnyBannerState.PlayingAdAndNextAdReady;
                        return false;
                    case SkinnyBannerState.PlayingAdAndNextAdReady:
                        // nop, ALREADY playing an Ad and the ad loaded, do nothing, just wait for play timer...
                        return false;
                    default:
                        m_log.Error(string.Format("Received Bad Ad State for refreshable Banner Ad {0}", m_currentState));
                        return false;
                }
            }

            switch (m_currentState)
            {
                case SkinnyBannerState.LoadingFirstAd:
                    m_log.Info("Loaded First Creative, play this Banner Ad forever.");
                    m_currentState = SkinnyBannerState.PlayingSingleAdForever;
                    return true;
                case SkinnyBannerState.PlayingSingleAdForever:
                    m_log.Info("Notified of Banner Load, but we're already playing the same Ad forever, ignoring...");
                    return false;
                default:
                    m_log.Error(string.Format("Received Bad Ad State for non-refreshing Banner Ad {0}", m_currentState));
                    return false;
            }

        }

        /// <summary>
        /// Going to the background stops ticking, pauses elapsed time and flushes the duration.
        /// Coming back resumes only a timer that was started, so a banner still waiting to play
        /// stays idle.
        /// </summary>
        internal void SetBackgroundMode(bool isInBackground)
        {
            if (isInBackground)
            {
                m_timer.Stop();
                m_smartElapsedTimer.Pause();
                RememberAdDuration(true);
                m_log.Info(string.Format("Banner Ad {0} is in Background (paused).", m_placement));
            }
            else
            {
                if (m_startedTimer)
                {
                    m_timer.Start();
                    m_smartElapsedTimer.Resume();
                    m_log.Info(string.Format("Banner Ad {0} is in Foreground (resumed).", m_placement));
                }
                else
                {
                    m_log.Info(string.Format("Not resuming Banner Ad {0} because it has not been started.", m_placement));
                }
            }
        }

        /// <summary>
        /// Halts ticking and saves the duration without disposing. The null check covers m_timer,
        /// which is null after Dispose.
        /// </summary>
        internal void Stop()
        {
            if(m_timer != null)
            {
                m_timer.Stop();
            }
            if(m_smartElapsedTimer != null)
            {
                m_smartElapsedTimer.Pause();
                RememberAdDuration(true);
            }
        }

        /// <summary>
        /// Reports a close requested through the ad's API, using the container's statistics. It
        /// logs and returns if no container has been cached yet, for example before the first tick.
        /// </summary>
        internal async Task ReportMraidApiClose()
        {
            try
            {
                if (m_adViewContainer == null)
                {
                    m_log.Error("Can't report mraidClose, because we don't have AdContainer");
                    return;
                }
                var adStatistics = m_adViewContainer.adStatistics;
                if (adStatistics == null)
                {
                    m_log.Error("Can't report mraidClose, because we don't have statistics");
                    return;
                }
                await adStatistics.ReportUserInteraction("mraidCloseByApi", string.Empty, true);
            }
            catch(Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        // Public implementation of Dispose pattern callable by consumers.
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing. The finalizer path, with disposing false,
            // only sets the flag and releases nothing.
            if (!m_isDisposed)
            {
                m_isDisposed = true;
                if (disposing)
                {
                    try
                    {
                        m_draleRel = null;
                        m_adControl=null;
                        if (m_timer != null)
                        {
                            m_timer.Stop();
                            // Unhooking Tick stops the timer from calling back into a disposed
                            // instance.
                            m_timer.Tick -= StateMachineTimer_Tick;
                            m_timer = null;
                        }
                        if (m_smartElapsedTimer != null)
                        {
                            m_smartElapsedTimer.Dispose(disposing);
                        }
                        m_adViewContainer = null;
                        m_webViewController = null;
                    }
                    catch (Exception ex)
                    {
                        m_log.Error(ex.ToString());
                    }
                }
            }
        }

        ~SkinnyBannerStateMachine()
        {
            Dispose(false);
        }

        /// <summary>
        /// Refreshable banners go from LoadingFirstAd to PlayingAdAndLoadingNext and then to
        /// PlayingAdAndNextAdReady; non-refreshing banners go from LoadingFirstAd to
        /// PlayingSingleAdForever.
        /// </summary>
        enum SkinnyBannerState
        {
            LoadingFirstAd,
            PlayingSingleAdForever,
            PlayingAdAndLoadingNext,
            PlayingAdAndNextAdReady
        }
    }
}
