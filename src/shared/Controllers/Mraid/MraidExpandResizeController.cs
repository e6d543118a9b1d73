/*
 * Expands an MRAID ad from its hosting control to full screen, or resizes its banner, for
 * whichever player is set in CurrentPlayer. Expand detaches the ad page from its control, makes it
 * the app content, tells PreviousUIController that the placement is now full screen, and clears
 * the container so later calls treat the ad as full screen. IsExpanding stays true for one second
 * afterwards.
 */
using System;
using System.Collections.Concurrent;
using DraleRel.shared;
using DraleRel.shared.Views;

namespace DraleRel.shared.Controllers.Mraid
{
    class MraidExpandResizeController : DraleRel.shared.CrossCuttingConcerns.LoggableBase<MraidExpandResizeController>,
        IMraidExpandResizeController
    {
        private DateTime m_expandTime = DateTime.MinValue;

        public MraidExpandResizeController(string nameSpace) : base(nameSpace)
        {
        }

        public DraleRel.adplay.IAdViewPlay CurrentPlayer { get; set; }

        /// <summary>
        /// m_expandTime starts at DateTime.MinValue, so this is false until Expand succeeds; an
        /// expand at time T keeps it true until T plus 1000 ms.
        /// </summary>
        public bool IsExpanding
        {
            get
            {
                return DateTime.UtcNow <= m_expandTime;
            }
        }

        public bool Expand(int? width, int? height)
        {
            var curPlayer = CurrentPlayer;

            // Non-MRAID ads are rejected first, and with no player both methods fall through to
            // return false.
            if (curPlayer != null && curPlayer.Ad.AdType != "zenteza_mraid")
            {
                m_log.Error("You can't expand a non-mraid Ad!");
                return false;
            }

            if (curPlayer != null)
            {
                var parent = curPlayer.Page.Parent as Windows.UI.Xaml.UIElement;
                // A null container means the ad is already full screen, which is also the state
                // Expand leaves behind, so a second expand is refused.
                if (curPlayer.AdContext.AdConfig.AdContainer == null)
                {
                    //we're already the full screen ad.  don't do anything.
                    m_log.Warn("Can't expand if we're already running full screen.");
                    return false;
                }
                else
                {
                    ((Windows.UI.Xaml.Controls.UserControl)parent).Content = null; //remove the display control

                    //HACK: This timer is to prevent us from immediately trying to set the dimensions on the full-screen ad.
                    //When we switch to full screen, the dimensions of the parent control will change, and we'll get an event telling us to resize ourself.
                    //this timer blocks that for a period of time.
                    m_expandTime = DateTime.UtcNow.AddMilliseconds(1000);
                    // Dimensions are applied only when both are given; otherwise the page keeps
                    // its current size.
                    if (width.HasValue && height.HasValue)
                    {
                        curPlayer.SetAdDimensions(width.Value, height.Value);
                    }
                    ContentUtils.CurrentContent = curPlayer.Page;

                    // Flags the remembered UI as full screen so that RestoreContent later puts
                    // back both the control's content and the app content.
                    InstanceManager.Environemnt[m_nameSpace].PreviousUIController.SwitchToFullScreen(curPlayer.Placement);

                    curPlayer.AdContext.AdConfig.AdContainer = null; //say we're no longer in a displayed control.
                    return true;
                }
            }
            return false;
        }


        public bool Resize()
        {
            var curPlayer = CurrentPlayer;

            if (curPlayer != null && curPlayer.Ad.AdType != "zenteza_mraid")
            {
                m_log.Error("You can't resize a non-mraid Ad!");
                return false;
            }

            if (curPlayer != null)
            {
                var parentElement = curPlayer.Page.Parent;
                if (parentElement is DraleRel.UI.ZentezaAdControl)
                {
                    var element = parentElement as DraleRel.UI.ZentezaAdControl;
                    // The size is set only when the banner's parent is a Panel, but true is
                    // returned for any banner parent.
                    if (element.Parent is Windows.UI.Xaml.Controls.Panel)
                    {
                        element.Width = 400;
                        element.Height = 400;
                    }
                    return true;
                }
            }
            return false;
        }
    }
}
