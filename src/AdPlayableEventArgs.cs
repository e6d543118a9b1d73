/*
 * Event arguments telling whether an ad for a placement can be played, built through a factory
 * interface with both values set once in the constructor.
 */
using System;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace DraleRel
{
    [MarshalingBehavior(MarshalingType.Agile), Threading(ThreadingModel.Both), Version(101384192u), Activatable(typeof(IAdPlayableEventArgsFactory), 101384192u)]
    public sealed partial class AdPlayableEventArgs : IAdPlayableEventArgsClass
    {
        public AdPlayableEventArgs([In]  bool adPlayable, [In]  string placement)
        {
            AdPlayable = adPlayable;
            Placement = placement;
        }

        /// <summary>
        /// One-line text with the placement and the playable flag, handy for logging.
        /// </summary>
        public override string ToString()
        {
            return $"AdPlayableEventArgs Placement: {Placement}; Playable: {AdPlayable}";
        }
    }
}
