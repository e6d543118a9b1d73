/*
 * Watches the event strings an ad sends and closes the ad when its video shows no sign of
 * progress. The constructor turns monitoring on only when the ad JSON lists both checkpoint.0 and
 * checkpoint.25 tracking entries; otherwise monitoring is turned off at once.
 * UpdateWithLatestEvent starts a one-second timer on the first non-blank event and records the
 * time of each event, and a checkpoint, video-length or video-viewed event marks the video as
 * fine. Each tick then either stops monitoring after such an event or closes the ad once more than
 * three seconds pass without any event.
 */
using System;
using System.Linq;
using Windows.Data.Json;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel.shared.Models
{
    /// <summary>
    /// Monitor mraid for certain
    /// events.  If we don't see
    /// those events in time, we
    /// close the ad.
    /// </summary>
    internal class CheckForBadVideosModel : ModelBase
    {
        bool m_detectedVideoIsOk = false;
        bool m_gotAtLeastOneMraidCommand = false;
        DateTime m_lastCommandTime = DateTime.UtcNow;
        ISDKCommandInterface m_adViewContainer;
        /// <summary>
        /// Guards the flags, the timestamp and the timer, which event updates, ticks and
        /// StopMonitoring all share.
        /// </summary>
        private object s_syncObject = new object();
        private bool m_enabled = true;
        private bool m_paused = false;
        private string m_ns = null;

        private DispatcherTimer m_timer = null; 
      

        public CheckForBadVideosModel(string nameSpace, ISDKCommandInterface sdkInterface, string requestAd) : base(nameSpace)
        {
            try
            {
                m_ns = nameSpace;

                // Without both checkpoints the timer is never created; StopMonitoring clears
                // m_enabled, so later events return before they reach the timer.
                if(!MakeSureWeHaveCheckpointTpats(requestAd))
                {
                    StopMonitoring();

                    if (null != m_log)
                    {
                        m_log.Warn("This ad doesn't have tpats, so we're not going to check for valid videos.");
                    }

                    return;
                }

                m_adViewContainer = sdkInterface;

                m_timer = new DispatcherTimer();
                m_timer.Interval = TimeSpan.FromSeconds(1.0);
                m_timer.Tick -= M_timer_Tick;
                m_timer.Tick += M_timer_Tick;               
            }
            catch (Exception e)
            {
                if (null != m_log)
                {
                    m_log.Error((e).ToString());
                }
            }
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<CheckForBadVideosModel>();
        }

        private bool MakeSureWeHaveCheckpointTpats(string requestAd)
        {
            try
            {
                // GetNamedObject with a null default yields null when the "tpat" key is missing;
                // malformed JSON throws into the catch, which returns false and so also turns
                // monitoring off.
                JsonObject tpats = JsonObject.Parse(requestAd).GetObject    ().GetNamedObject("tpat", null);

                if (null == tpats)
                {
                    m_log.Info("Ad doesn't have tpats.  We won't monitor for video problems.");

                    return false;
                }

                if (tpats.ContainsKey("checkpoint.0") && tpats.ContainsKey("checkpoint.25"))
                {
                    m_log.Info("Ad has checkpoints.  Start monitoring for video problems.");

                    return true;
                }
                
                m_log.Info("Ad doesn't have all checkpoints.  Don't monitor for video problems."); 

                return false;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());

                return false;
            }
        }

        public void UpdateWithLatestEvent(string latestEvent)
        {
            try
            {
                lock (s_syncObject)
                {
                    if(!m_enabled)
                    {
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(latestEvent))
                    {
                        return;
                    }

                    // The timer starts only after the first event, so this check never closes an
                    // ad that sends no events.
                    if (! m_gotAtLeastOneMraidCommand)
                    {                       
                        m_gotAtLeastOneMraidCommand = true;
                        m_timer.Start();
                    }

                    // Every event, of any kind, restarts the quiet period that M_timer_Tick
                    // measures.
                    m_lastCommandTime = DateTime.UtcNow;

                    if (IsATpatWeCareAbout(latestEvent))
                    {
                        m_detectedVideoIsOk = true; 
                    }
                }
            }
            catch (Exception e)
            {
                if (null != m_log)
                {
                    m_log.Error(e.ToString());
                }
            }
        }

        private bool IsATpatWeCareAbout(string latestEvent)
        {
            if(string.IsNullOrWhiteSpace(latestEvent))
            {
                return false;
            }

            //  --- mraid://tpat?event=checkpoint.0
            //  --- mraid://actionwithvalue?event=VideoLength&value=58          

            latestEvent = latestEvent.ToLower();

            if (latestEvent.StartsWith("mraid://tpat?") && latestEvent.Contains("checkpoint"))
            {
                return true;
            }

            if (latestEvent.StartsWith("mraid://actionwithvalue?event=videolength") || latestEvent.StartsWith("mraid://actionwithvalue?event=videoviewed"))
            {
                return true;
            }

            return false;
        }

        private void M_timer_Tick(object sender, object e)
        {
            try
            {
                lock(s_syncObject)
                {
                    if(!m_enabled)
                    {
                        return;
                    }

                    if(m_paused)
                    {
                        return;
                    }

                    // One recognised video event is enough: monitoring stops for good and the ad
                    // stays open.
                    if (m_detectedVideoIsOk)
                    {                      
                        StopMonitoring();
                        return;
                    }

                    if (m_gotAtLeastOneMraidCommand)
                    {

                        // While consent is still required the tick does nothing, but the last
                        // event time is not refreshed, so once consent is settled, a quiet period
                        // already over three seconds closes the ad on the next tick.
                        if (InstanceManager.Environemnt[m_ns].GDPRManager.ConsentRequired)
                        {
                            return;
                        }

                        var timeSinceLastMraidCommand = DateTime.UtcNow - m_lastCommandTime;

                        // If ticks land on whole seconds and the last event came at 10.0 s, the
                        // tick at 13.0 sees exactly 3 seconds and passes, and the tick at 14.0
                        // closes the ad.
                        if (timeSinceLastMraidCommand.TotalSeconds > 3)
                        {                                                           
                            m_log.Error("AD IS BAD -- NO VIDEO OR TPAT EVENTS! Closing.");

                            // Stopping first keeps later ticks and events from acting while the
                            // close is under way.
                            StopMonitoring();

                            m_adViewContainer.closeAsync(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (null != m_log)
                {
                    m_log.Error(ex.ToString());
                }
            }            
        }

        private void StopMonitoring()
        {
            // Monitor locks are re-entrant, so calling this from inside the tick's lock does not
            // block.
            lock(s_syncObject)
            {
                m_enabled = false;

                if (null != m_timer)
                {
                    m_timer.Stop();
                    m_timer = null;
                }
            }
        }

        /// <summary>
        /// Pausing only skips the tick checks; events still update the last event time and can
        /// still mark the video as fine.
        /// </summary>
        public void Resume()
        {
            m_lastCommandTime = DateTime.UtcNow;
            m_paused = false;
        }

        internal void Pause()
        {
            m_paused = true;
        }
    }
}
