/*
 * Raises the playable-changed event for a placement only when its status differs from the last one
 * sent, keeping that last status per placement in a shared static map. ForgetLastStatus clears the
 * memory so the next notification for the placement fires whatever its value.
 */
using System;
using DraleRel.shared;
using System.Collections.Concurrent;

namespace DraleRel.shared.Controllers
{
    class OnAdPlayableChangedController
    {
        private static object s_lockObject = new object();
        private static ConcurrentDictionary<string, LastNotificationInfo> s_previousNotifications = new ConcurrentDictionary<string, LastNotificationInfo>();

        class LastNotificationInfo
        {
            public bool m_status;
        }

        internal static bool NotifyAdLoadStateChanged(ZentezaAdController zentezaAd, EventHandler<AdPlayableEventArgs> onAdPlayableChanged, string placement, bool status)
        {
            // One lock covers both the comparison and the update, so two callers cannot both see
            // the old status and both raise the event.
            lock (s_lockObject)
            {
                if (onAdPlayableChanged == null)
                    return false;

                LastNotificationInfo info;
                if (s_previousNotifications.TryGetValue(placement, out info) && (info.m_status == status))
                    return false;

                // The status is stored only after the handler returns; if the handler throws,
                // nothing is recorded and a repeat call with the same status raises again.
                onAdPlayableChanged(zentezaAd, new AdPlayableEventArgs(status, placement));

                var newInfo = new LastNotificationInfo()
                {
                    m_status = status
                };

                s_previousNotifications.AddOrUpdate(placement, newInfo, (key, oldValue) => newInfo);

                return true;
            }
        }

        internal static void ForgetLastStatus(string placement)
        {
            lock(s_lockObject)
            {
                LastNotificationInfo ignore;
                s_previousNotifications.TryRemove(placement, out ignore);
            }
        }
    }
}
