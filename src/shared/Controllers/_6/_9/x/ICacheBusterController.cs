/*
 * Deletes cached ads or their assets by campaign id or creative id. Each delete takes an optional
 * bust_end timestamp that defaults to 0. It can also send a cache-bust request, and it exposes the
 * time of the last bust.
 */
namespace DraleRel.shared.Controllers._6._9.x
{
    using System.Threading.Tasks;

    internal interface ICacheBusterController
    {
        bool IsEnabled { get; set; }

        long LastCacheBustTimestamp { get; }

        Task<bool> DeleteByCampaignId(string campaignId, long bust_end = 0);

        Task<bool> DeleteByCreativeId(string creativeId, long bust_end = 0);

        void UpdateAfterConfigResponse(SharedConfig nc, ZentezaAdController zentezaAd);

        Task<bool> DeleteAssetsByCreativeId(string creativeId, long bust_end = 0);

        Task<bool> DeleteAssetsByCampaignId(string campaignId, long bust_end = 0);

        Task<bool> SendCacheBustRequest();
    }
}
