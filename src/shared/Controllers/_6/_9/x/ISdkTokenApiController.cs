/*
 * Builds mediator bid tokens in two formats. Each can be limited to one placement, capped by a
 * maximum size, and counted by an ordinal that callers can leave unchanged or reset. It also
 * parses ad markup, downloads the markup's assets, reads its event id, fires tracking and win
 * notifications, and supplies key-value pairs for requests. Config responses feed its settings,
 * and tokens can be pre-cached after initialization or saved before it.
 */
using DraleRel.shared.Models.SdkTokenApi;
using Windows.Data.Json;

namespace DraleRel.shared.Controllers._6._9.x
{
    using System.Collections.Generic;
    using Models;
    using System.Threading.Tasks;

    internal interface ISdkTokenApiController
    {
        string GetMediatorTokenV2(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false);

        string GetMediatorTokenV3(string placement = null, long maxSuperTokenSize = 0, bool dontIncrementOrdinal = false);

        void ResetOrdinalRequestCount();

        Dictionary<string, List<string>> GetAllBidTokensByPlacement(string targetPlacement = null);

        void UpdateAfterConfigResponse(SharedConfig nc, ZentezaAdController zentezaAd, JsonObject reply, JsonObject endpoints);

        bool AreAssetsBlockedByEventId(string eventId);

        bool ParseAdMarkupAndDownloadAdAssets(string placement, AdManager adManager, string headerBiddingMarkup);

        AdMarkupModel ParseAdMarkup(string markupText);

        Task<bool> FireTrackingUrls(List<string> trackingUrls);

        Task PreCacheHBBidTokensAfterInitialization(ZentezaAdController zentezaAd, Placement[] placements);

        Task<bool> SaveMediationTokenForBeforeInitialize();

        string GetEventIdFromAdMarkup(string adMarkup);
        Dictionary<string, string> AsRealtimeAdUrlPost(string targetPlacement = null);
        void FireWinNotification(AdBundle ad);
        Dictionary<string, string> AsUrlPost();
    }
}
