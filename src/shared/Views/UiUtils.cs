/*
 * Decides whether an ad container is mostly unobscured. It hit-tests a 3 by 3 grid of points over
 * the container against its topmost visual ancestor and treats it as visible when at least 5 of
 * the 9 points find it. A null container or any exception also counts as visible.
 */
using System;
using System.Linq;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel.shared.Views
{
    internal class UiUtils
    {
        internal static bool IsAdContainerVisible(UserControl adContainer)
        {
            if (adContainer == null) return true;

            // Any failure, such as a container not yet in the visual tree, falls to the catch and
            // reports visible.
            try
            {
                Point viewCoords = adContainer.TransformToVisual(Window.Current.Content).TransformPoint(new Point(0, 0));
                int validPoints = 0;

                var widthDelta = adContainer.ActualWidth / 3;
                var heightDelta = adContainer.ActualHeight / 3;

                var root = GetUIElementParentRoot(adContainer);

                // i / 3 is integer division and picks the column, while i % 3 picks the row. The
                // points sit at 1/6, 1/2 and 5/6 of each side: a container 300 wide at x = 0 is
                // sampled at x = 50, 150 and 250.
                var points = Enumerable.Range(0, 9).Select(i => new Point(viewCoords.X + widthDelta * (0.5 + i / 3), viewCoords.Y + heightDelta * (0.5 + i % 3)));
                foreach (var p in points)
                {
                    var elements = VisualTreeHelper.FindElementsInHostCoordinates(p, root);
                    validPoints += elements.Contains(adContainer) ? 1 : 0;
                    // Five hits is a majority of the nine points, so the loop stops as soon as the
                    // outcome is settled.
                    if (validPoints >= 5) break;
                }

                return validPoints >= 5;
            }
            catch (Exception) { return true; }
        }

        private static UIElement GetUIElementParentRoot(UIElement current)
        {
            var parent = VisualTreeHelper.GetParent(current);
            // Recurses up until GetParent returns null, returning the highest element reached as
            // the hit-test root.
            return parent == null ? current : GetUIElementParentRoot(parent as UIElement);
        }
    }
}
