/*
 * Event arguments carrying an ad's id, placement, campaign id and creative id, created through a
 * Windows Runtime factory and filled once from the constructor's four strings.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(typeof(IAdEventArgsFactory), 101384192u)]
    public sealed partial class AdEventArgs : IAdEventArgsClass
    {
        public AdEventArgs([In]  string id, [In]  string placement, [In]  string campaignID, [In]  string creativeID)
        {
            Id = id;
            Placement = placement;
            CampaignID = campaignID;
            CreativeID = creativeID;
        }
    }
}
