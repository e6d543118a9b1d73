/*
 * Event arguments describing an ad view: completion flag, watched time, full video length, id and
 * placement. The watchedMillis and videoDurationMillis parameters are TimeSpan values and are
 * stored without any unit conversion.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(typeof(IAdViewEventArgsFactory), 101384192u)]
    public sealed partial class AdViewEventArgs : IAdViewEventArgsClass
    {
        public AdViewEventArgs([In]  bool isCompletedView, [In]  TimeSpan watchedMillis, [In]  TimeSpan videoDurationMillis, [In]  string id, [In] string placement)
        {
            IsCompletedView = isCompletedView;
            WatchedDuration = watchedMillis;
            VideoDuration = videoDurationMillis;
            Id = id;
            Placement = placement;
        }
    }
}
