/*
 * Static accessors report the current window's bounds, in effective pixels, from Window.Current.
 * Window.Current is null on threads without a window, so calls belong on the UI thread.
 */
using System;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.UI.Xaml;
namespace DraleRel.shared.Views
{
    [global::Windows.Foundation.Metadata.MarshalingBehavior(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.Threading(global::Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.Version(101384192u)]
    [global::Windows.Foundation.Metadata.Activatable(101384192u)]
    internal sealed class WindowBoundsProvider : IWindowUtilsClass
    {
        internal static Rect GetCurrentWindowBounds()
        {
            return global::Windows.UI.Xaml.Window.Current.Bounds;
        }

        /// <summary>
        /// Each accessor re-reads Bounds, so it tracks resizes, but separate width and height calls
        /// may see different sizes.
        /// </summary>
        internal static double GetWindowWidth()
        {
            return global::Windows.UI.Xaml.Window.Current.Bounds.Width;
        }

        internal static double GetWindowHeight()
        {
            return global::Windows.UI.Xaml.Window.Current.Bounds.Height;
        }
    }
}
