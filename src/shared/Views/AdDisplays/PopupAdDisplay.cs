/*
 * Shows an ad page in a popup placed at the shared offsets and sized to fill the rest of the
 * window. It resizes the popup and page whenever the window size changes. ShowAd subscribes to
 * window resizes, and RemoveAd unsubscribes, detaches the page and closes the popup.
 */
using System;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Views.AdDisplays
{
    /// <summary>
    /// SDK-side popup ad display
    /// </summary>
    internal class PopupAdDisplay : LoggableBase<PopupAdDisplay>
    {
        private Windows.UI.Xaml.Controls.Primitives.Popup m_popup;
        private Page m_page = null;

        public PopupAdDisplay(String nameSpace) : base(nameSpace)
        {
        }
      
        public void ShowAd(Page page)
        {
            m_page = page;

            // Removing the handler before adding it keeps a repeated ShowAd from attaching it
            // twice.
            Window.Current.SizeChanged -= Window_SizeChanged;
            Window.Current.SizeChanged += Window_SizeChanged;

			// The size is the window size minus the offset: a 1280 by 720 window with offsets 100
			// and 50 gives 1180 by 670.
			double width = GetDesiredWidth();
			double height = GetDesiredHeight();
			m_popup = new Windows.UI.Xaml.Controls.Primitives.Popup() { HorizontalOffset = PopupAdDisplaySettings.XOffset, VerticalOffset = PopupAdDisplaySettings.YOffset, Width = width, Height = height, Child = m_page };
            m_page.Width = width;
            m_page.Height = height;
            m_popup.Child = m_page;
            m_popup.IsOpen = true;
        }

        public void RemoveAd()
        {
            // With this guard, calling RemoveAd again after the ad is gone has no effect.
            if (m_popup != null)
            {
                Window.Current.SizeChanged -= Window_SizeChanged;
                // Swapping in an empty Grid detaches the ad page from the popup before it closes.
                m_popup.Child = new Grid();
                m_popup.IsOpen = false;
                m_popup = null;
                m_page = null;
            }
        }

		private double GetDesiredWidth()
		{
			return WindowBoundsProvider.GetWindowWidth() - PopupAdDisplaySettings.XOffset;
		}

		private double GetDesiredHeight()
		{
			return WindowBoundsProvider.GetWindowHeight() - PopupAdDisplaySettings.YOffset;
		}

		private void Window_SizeChanged(object sender, WindowSizeChangedEventArgs e)
        {
            double width = WindowBoundsProvider.GetWindowWidth() - PopupAdDisplaySettings.XOffset;
            double height = WindowBoundsProvider.GetWindowHeight() - PopupAdDisplaySettings.YOffset;
            
            m_popup.Width = width;
            m_popup.Height = height;

            m_page.Width = width;
            m_page.Height = height;
        }
    }
}
