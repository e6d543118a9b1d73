/*
 * Holds two static offsets for a popup ad display, shared across the process; both are 0 until
 * set.
 */
using Windows.Foundation.Metadata;

namespace DraleRel.shared.Views.AdDisplays
{
    public sealed class PopupAdDisplaySettings
    {
        public static double XOffset
        {
        get;
        set;
    }
        public static double YOffset
        {
        get;
        set;
    }
}
}
