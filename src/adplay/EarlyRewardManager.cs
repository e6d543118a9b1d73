/*
 * Decides when a rewarded ad has been watched enough and reports that to the server once. Legacy
 * players feed a percentage through updateLegacyVideoProgress; MRAID players feed a video length
 * and a viewed amount through updateMraidVideoProgress, and MraidAdCompleted sends at once. Each
 * entry point locks one static object and sends only while early reward is on in config, the
 * placement is incentivized and nothing has been sent yet. SetSession must be called before a
 * send, because the request reads the session's placement.
 */
using System;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.adplay
{
    class EarlyRewardManager : IDisposable
    {
        private AdSession m_session;
        private AdContext m_adContext;
        private string m_eventId;
        private bool m_earlyRewardEnabledInConfig;
        private bool m_placementIsIncentivized;
        private bool m_alreadySentEarlyRewardMessage;
        private double m_videoProgress;
        private double m_mraidVideoLength;
        /// <summary>
        /// Thresholds in percent: 75 for legacy progress, 80 for MRAID progress.
        /// </summary>
        private double m_legacyAdViewCompletePercentage;
        private double m_mraidAdViewCompletePercentage;

        /// <summary>
        /// Static, so this lock is shared by every instance, not just one manager.
        /// </summary>
        private static Object s_syncObject = new Object();
        private IDiagnosticLog m_log;
        private string m_nameSpace;

        public EarlyRewardManager(AdContext adContext)
        {
            m_eventId = string.Empty;
            // Divisor for videoviewed values; a videolength action replaces it.
            m_mraidVideoLength = 30 * 1000; //Default to 30 seconds, but will be overridden from MRAID if necessary
            m_legacyAdViewCompletePercentage = 75;
            m_mraidAdViewCompletePercentage = 80;

            lock (s_syncObject)
            {
                m_adContext = adContext;
                m_nameSpace = adContext.Namespace;
                // Both gates are copied once here, so later config changes do not affect this
                // manager.
                m_earlyRewardEnabledInConfig = InstanceManager.Environemnt[m_nameSpace].Config.EnableEarlyReward;
                m_placementIsIncentivized = m_adContext.AdConfig.Incentivized;
                m_log = InstanceManager.Environemnt[adContext.Namespace].GetLogger<EarlyRewardManager>();
            }
        }

        internal void updateLegacyVideoProgress(double progress)
        {
            try
            {
                lock(s_syncObject)
                {
                    if(!IsMonitoringVideoProgress)
                    {
                        return;
                    }

                    m_videoProgress = progress;

                    // The legacy value is compared directly with 75, so it is taken as a
                    // percentage already.
                    if(m_videoProgress >= m_legacyAdViewCompletePercentage)
                    {
                        SendEarlyRewardNotificationToServer();
                    }
                }
            }
            catch(Exception e)
            {
                m_log.Error(string.Format("updateLegacyVideoProgress {0}", e.ToString()));
            }
        }

        internal void updateMraidVideoProgress(string actionString, string valueString)
        {
            double valueLocal = 0.0;

            try
            {
                lock (s_syncObject)
                {
                    if (!IsMonitoringVideoProgress)
                    {
                        return;
                    }

                    switch (actionString)
                    {
                        case "videolength":
                            double.TryParse(valueString, out m_mraidVideoLength);
                            break;

                        case "videoviewed":
                            if (double.TryParse(valueString, out valueLocal))
                            {
                                // With the default length 30000 and a viewed value of 24000,
                                // progress is 100 * 0.8 = 80, which meets the 80 percent
                                // threshold.
                                m_videoProgress = 100.0 * (valueLocal / m_mraidVideoLength);

                                if (m_videoProgress >= m_mraidAdViewCompletePercentage)
                                {
                                    SendEarlyRewardNotificationToServer();
                                }
                            }
                            break;

                        default:
                            //We shouldn't ever get here, but just in case...
                            break;
                    }
                }
            }
            catch(Exception e)
            {
                m_log.Error(string.Format("updateMraidVideoProgress {0}", e.ToString()));
            }
        }

        internal void MraidAdCompleted()
        {
            try
            {
                lock (s_syncObject)
                {
                    if (!IsMonitoringVideoProgress)
                    {
                        return;
                    }

                    // Completion sends without any progress check, provided monitoring is still
                    // on.
                    SendEarlyRewardNotificationToServer();
                }
            }
            catch(Exception e)
            {
                m_log.Error(string.Format("MraidAdCompleted {0}", e.ToString()));
            }
        }

        internal void SetSession(AdSession session)
        {
            lock (s_syncObject)
            {
                m_session = session;
            }
        }

        internal void SetEventId(string id)
        {
            lock (s_syncObject)
            {
                // A blank id is ignored, so the earlier id, initially empty, is kept.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    m_eventId = id;
                }
                else
                {
                    m_log.Warn("Event Id passed to EarlyRewardManager is blank;  Reward session won't be logged.");
                }
            }
        }

        bool IsMonitoringVideoProgress
        { 
            get 
            { 
                // Turns false for good once a message is sent, which makes every update after that
                // return early.
                return m_earlyRewardEnabledInConfig && m_placementIsIncentivized && !m_alreadySentEarlyRewardMessage; 
            } 
        }

        private async void SendEarlyRewardNotificationToServer()
        {
            NetworkRequest earlyRewardMessage = InstanceManager.Environemnt[m_nameSpace].NetworkRequest;
            earlyRewardMessage.Url = InstanceManager.Environemnt[m_nameSpace].Config.EndpointEarlyReward;
            earlyRewardMessage.Method = NetworkRequestMethod.POSTJSON;
            earlyRewardMessage.RetryCount = 0;
            earlyRewardMessage.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
            earlyRewardMessage.Group = string.Format("{0}_{1}_sdk_report_ad", m_nameSpace, m_session.Placement);
            earlyRewardMessage.Data = JsonUtils.CreateAdEarlyRewardData(m_log, m_session, m_nameSpace);

            // Set before the first await, while the caller still holds the lock, so a second
            // update cannot send again.
            m_alreadySentEarlyRewardMessage = true;
            await InstanceManager.Environemnt[m_nameSpace].NetworkManager.AddRequestAsync(earlyRewardMessage, false);

            // Runs after the request is queued and records the event id, which is empty if
            // SetEventId never got a non-blank id.
            InstanceManager.Environemnt[m_nameSpace].SessionDataController.RememberUserWasRewarded(m_eventId);
        }

        public void Dispose()
        {
            // Only references are dropped; the config flags and the sent flag keep their values.
            m_session = null;
            m_adContext = null;
        }
    }
}
