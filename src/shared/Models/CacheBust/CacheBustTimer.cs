/*
 * Runs periodic cache-bust checks with a DispatcherTimer, and each tick asks the namespace's
 * CacheBusterController to send a cache-bust request. StartTimer moves all timer work onto the UI
 * thread, where DispatcherTimer runs its ticks, and it can be called again and again. The first
 * call with a positive interval creates and starts the timer. Later calls change the interval if
 * needed and restart a stopped timer. A zero or negative interval stops any running timer and
 * leaves the instance in place for reuse.
 */
using System;
using Windows.UI.Xaml;

using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;

namespace DraleRel.shared.Models.CacheBust
{
    class CacheBustTimer : LoggableBase<CacheBustTimer>
    {
        private DispatcherTimer m_timer;

        public CacheBustTimer(string nameSpace) : base (nameSpace)
        { }

        public void StartTimer(long intervalInSeconds)
        {
            // this code MUST RUN ON UI THREAD AGAIN.
            MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                try
                {
                    // Stopping but keeping m_timer means a later call with a positive interval
                    // takes the reuse path below instead of creating a second timer.
                    if (intervalInSeconds <= 0)
                    {
                        m_log.Warn("Cache Bust Control interval is bad -- Cache Bust will only happen at initialization.");
                        if (!(null == m_timer))
                        {
                            if (m_timer.IsEnabled)
                            {
                                m_timer.Stop();
                            }
                        }
                        return;
                    }

                    if (!(null == m_timer))
                    {
                        m_log.Warn("Cache Bust timer has already been started.");

                        // For example, a timer running every 300 seconds that gets a call with 600
                        // has its interval changed in place; the same timer keeps running.
                        if (m_timer.Interval.TotalSeconds != intervalInSeconds)
                        {
                            m_log.Warn($"Cache Bust timer interval needs to change from {m_timer.Interval.TotalSeconds} to {intervalInSeconds} seconds.");
                            m_timer.Interval = TimeSpan.FromSeconds(intervalInSeconds);
                        }

                        if (!m_timer.IsEnabled)
                        {
                            m_timer.Start();
                        }

                        return;
                    }

                    m_timer = new DispatcherTimer();
                    // Removing the handler before adding it means Timer_Tick is attached only
                    // once; on a new timer the removal does nothing.
                    m_timer.Tick -= Timer_Tick;
                    m_timer.Tick += Timer_Tick;
                    m_timer.Interval = TimeSpan.FromSeconds(intervalInSeconds);
                    m_timer.Start();
                }
                catch (Exception ex)
                {
                    m_log.Error(ex.ToString());
                }
            });
        }

        private void Timer_Tick(object sender, object e)
        {
            try
            {
                m_log.Info("Checking endpoint for cache bust info after interval expired.");

                // Any exception from looking up the environment or sending the request is logged
                // here, so it does not leave the tick handler.
                InstanceManager.Environemnt[m_nameSpace].CacheBusterController.SendCacheBustRequest();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }
    }
}
