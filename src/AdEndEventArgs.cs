/*
 * Event arguments for the end of an ad: id, placement, whether the call to action was clicked,
 * whether the view counted as complete, watched time and a notification flag. The constructor
 * stores each argument in its matching property as given.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(typeof(IAdEndEventArgsFactory), 101384192u)]
    public sealed partial class AdEndEventArgs : IAdEndEventArgsClass
    {
        public AdEndEventArgs([In]  string id, [In]  bool callToActionClicked, [In]  string placement, [In]  bool isCompletedView, [In] TimeSpan watchedDuration, [In] bool msftNotify)
        {
            Id = id;
            Placement = placement;
            CallToActionClicked = callToActionClicked;
            IsCompletedView = isCompletedView;
            WatchedDuration = watchedDuration;
            MSFTNotify = msftNotify;
        }
    }
}
