/*
 * Reads banner and MREC placements out of a SharedConfig response, then serves them as lists of
 * names or as a single Placement looked up by reference id.
 */
namespace DraleRel.shared.Controllers
{
    using System.Collections.Generic;

    interface ISkinnyBannerController
    {
        void CheckConfigResponseForBannerPlacements(SharedConfig nc);
        void CheckConfigResponseForMrecPlacements(SharedConfig nc);
        List<string> GetBannerPlacements();
        Placement GetBannerPlacementByName(string placementReferenceId);
        List<string> GetMrecPlacements();
        Placement GetMrecPlacementByName(string placementReferenceId);
    }
}
