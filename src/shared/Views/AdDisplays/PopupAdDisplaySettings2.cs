/*
 * Holds the shared offsets that PopupAdDisplay uses to place the popup and to reduce its size.
 */
namespace DraleRel.shared.Views.AdDisplays
{
    /// <summary>
    /// Offsets of the popup ad from the window's top left corner
    /// </summary>
    internal static class PopupAdDisplaySettings2
    {
        public static double XOffset { get; set; }
        public static double YOffset { get; set; }
    }
}
