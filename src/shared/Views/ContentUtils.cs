/*
 * Reads or replaces the window's visible content. When the window root is a ContentControl, it
 * looks one level inside, so callers swap the hosted page rather than the host itself.
 */
using System;
using Windows.UI.Xaml;

namespace DraleRel.shared.Views
{
    internal static class ContentUtils
    {
        public static UIElement CurrentContent
        {
            get
            {
                if (Window.Current.Content is Windows.UI.Xaml.Controls.ContentControl)
                {
                    // If the inner content is not a UIElement, the cast yields null.
                    return ((Windows.UI.Xaml.Controls.ContentControl)Window.Current.Content).Content as UIElement;
                }
                else
                {
                    return Window.Current.Content;
                }
            }
            set
            {
                // Any exception from the assignment is passed on to the caller, so a failed swap
                // does not go unnoticed.
                if (!(Window.Current.Content is Windows.UI.Xaml.Controls.ContentControl))
                {
                    Window.Current.Content = value;
                }
                else
                {
                    ((Windows.UI.Xaml.Controls.ContentControl)Window.Current.Content).Content = value;
                }
            }
        }
    }
}
