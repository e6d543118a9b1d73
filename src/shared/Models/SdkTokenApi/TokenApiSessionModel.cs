/*
 * Decides on resume whether the ad session has timed out and the ordinal count should restart,
 * using a suspend time stored in persistent settings. ResetTicksOnSuspend must run when the app
 * suspends, so that CheckTicksOnResume can measure the time spent away.
 */
using System;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models.SdkTokenApi
{
    class TokenApiSessionModel : ModelBase
    {
        /// <summary>
        /// Remember if nothing ever changes, this value is 0 so we reset the ordinal ASAP.
        /// </summary>
        public Int64 SessionTimeoutInSeconds { get; internal set; }

        public TokenApiSessionModel(string nameSpace)
            : base(nameSpace)
        {
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<TokenApiSessionModel>();
        }

        /// <summary>
        /// Returns true when the ordinal should be reset. A negative timeout never resets, zero
        /// always resets, and a positive timeout resets once the time since suspend reaches it.
        /// </summary>
        internal bool CheckTicksOnResume()
        {
            // If HB is off, our timeout duration should be zero which will always succeed
            //  therefore we don't need to record our background time.
            try
            {
                if (SessionTimeoutInSeconds < 0)
                {
                    m_log.Warn("Session timeout is < zero;  Session never ends.  Don't Reset Ordinal to One.");
                    return false;
                }

                if (SessionTimeoutInSeconds == 0)
                {
                    m_log.Warn("Session timeout is zero;  Session ends immediately.  Reset Ordinal to One.");
                    return true;
                }

                long prevSuspendTime = InstanceManager.Environemnt[m_nameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp;

                // Both values are UTC ticks. With a timeout of 300 seconds, a suspend 301 seconds
                // ago gives true and one 299 seconds ago gives false.
                if (TimeSpan.FromTicks(DateTime.UtcNow.Ticks - prevSuspendTime).TotalSeconds >= SessionTimeoutInSeconds)
                {
                    m_log.Info("Session Timed out during suspension, re-setting Ordinal to One.");
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any error keeps the session, since false means no reset.
                m_log.Error(ex.ToString());
                return false;
            }
        }

        internal void ResetTicksOnSuspend()
        {
            InstanceManager.Environemnt[m_nameSpace].PersistentSettings.SdkTokenApiSuspendTimestamp = DateTime.UtcNow.Ticks;
        }
    }
}
