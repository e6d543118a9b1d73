/*
 * Windows Runtime placement settings created through a factory interface. The constructor copies
 * the reference id, the auto-cache, incentivized and header-bidding flags and the header-bidding
 * cache limit into properties as given, with no checks on any of them.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(typeof(IAdPlacementConfigFactory), 101384192u)]
    public sealed partial class AdPlacementConfig : IAdPlacementConfigClass
    {
        public AdPlacementConfig([In]  string referenceId, [In]  bool isAutoCached, [In]  bool isIncentivized, [In] bool isHeaderBidding, [In] int maxHeaderBiddingCache)
        {
            ReferenceId = referenceId;
            IsAutoCached = isAutoCached;
            IsIncentivized = isIncentivized;
            IsHeaderBidding = isHeaderBidding;
            MaxHeaderBiddingCache = maxHeaderBiddingCache;
        }
    }
}
