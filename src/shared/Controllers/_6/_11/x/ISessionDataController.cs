/*
 * Records a session's timeline for reporting: initialization start and end, and the publisher's
 * load, play, mute and orientation calls. It also records ad availability, show, dismiss and
 * close, rewards, caching results, expiry and tracking failures. IsEnabled switches it, and
 * UpdateAfterConfigResponse passes in the config, the ad controller and the raw reply.
 */
namespace DraleRel.shared.Controllers._6._11.x
{
    using System.Collections.Generic;
    using Windows.Data.Json;

    internal interface ISessionDataController
    {
        bool IsEnabled { get; set; }

        void UpdateAfterConfigResponse(SharedConfig nc, ZentezaAdController zentezaAd, JsonObject reply);

        void RememberInitializationStart();

        /// <summary>
        /// Pairs with RememberInitializationStart and RememberInitializationEnd; the bool passed to
        /// the latter records whether initialization succeeded.
        /// </summary>
        void WatchForEndOfInitialization(ZentezaAdController s_instance);

        void RememberInitializationEnd(bool success);
        
        void RememberAdAvailableEvent(string eventId, string placement);

        void RememberPlayAdByPublisher(string eventId, long timeStamp, bool success);

        void RememberLoadAdByPublisher(string placementId);

        void RememberLoadAdEndByPublisher(string placementId, bool success);

        void RememberOrientationByPublisher(ScreenOrientation orientation);

        void RememberMuteByPublisher(string eventId, bool muted);

        void RememberWillShowAd(string adId);

        void RememberPublisherDismissedAd(string adId);

        void RememberCloseEvent(string adId);

        void RememberAshwidEnabled(bool ashwidEnabled);

        void RememberUserWasRewarded(string m_eventId);

        void RememberAdsCachedEvent(string eventId, bool foundFileInCache, string url);

        void RememberAdsCachedEventIfNoMp4(string id, Dictionary<string,string> partsUrls);
        
        void RememberAdExpired(string eventId);

        void RememberTpatFailureEvent(string url, int statusCode, string reason);
    }
}
