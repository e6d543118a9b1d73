/*
 * Swaps the app's visible content for an ad page and back again. When the ad config has a
 * container, HidePublisherContentAndDisplayAd sets that container's Content to the ad page.
 * Full-screen ads go into a new popup when s_showAdsInPopups is set, and otherwise replace the
 * current window content. On the non-popup paths the previous UI is remembered first.
 * RemoveAdAndShowPublisherContent undoes the display on the UI thread and disposes the player on
 * every path. m_isAdFullScreen and m_zentezaAdPopup carry state from the display call to the
 * removal call.
 */
using System;
using System.Threading.Tasks;
using DraleRel.shared.Views.AdDisplays;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Views;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel.shared.Controllers
{
    internal class DisplayAdController : LoggableBase<DisplayAdController>
    {
        PopupAdDisplay m_zentezaAdPopup;

        internal static bool s_showAdsInPopups = false;

        bool m_isAdFullScreen;

        public DisplayAdController(string nameSpace) : base(nameSpace)
        {
        }

        internal void HidePublisherContentAndDisplayAd(AdConfig config, string placement, IAdViewPlay player)
        {
            // Full screen means the player's own config has no container. NeedToUsePopup reads
            // this flag again when the ad is removed.
            m_isAdFullScreen = player.AdContext.AdConfig.AdContainer == null;

            // Every non-popup path, including the container case, records the previous UI so that
            // RestoreContent can bring it back later.
            if (!NeedToUsePopup())
            {
                m_log.Info("Hiding publisher content the old way; remember old UI");
                InstanceManager.Environemnt[m_nameSpace].PreviousUIController.RememberOldUI(placement, config);
            }

            if (config.AdContainer != null)
            {
                m_log.Info("We aren't using a Zenteza control; set AdContainer.Content to our new page.");
                config.AdContainer.Content = player.Page;
                return;
            }

            if (NeedToUsePopup())
            {
                m_log.Info("We're using Popups to show Ads.");

                // A leftover popup is removed before a new one is created, so this controller
                // keeps at most one popup ad on screen.
                if (m_zentezaAdPopup != null)
                {
                    m_log.Info("We didn't correctly close the last popup.");
                    m_log.Warn("Starting a new full screen popup Ad, but old popup still exists!");
                    m_zentezaAdPopup.RemoveAd();
                    m_zentezaAdPopup = null;
                }

                m_log.Info("Create a new popup.");
                m_zentezaAdPopup = new PopupAdDisplay(m_nameSpace);
                m_log.Info("Show Ad in popup.");
                m_zentezaAdPopup.ShowAd(player.Page);
                return;
            }

            m_log.Info("Showing Ad by setting Content the old way.");
            ContentUtils.CurrentContent = player.Page;
        }

        /// <summary>
        /// Popups are used only for full-screen ads, and only while the static flag is set; ads in
        /// a container never use them.
        /// </summary>
        bool NeedToUsePopup()
        {
            if (!m_isAdFullScreen)
            {
                return false;
            }

            return s_showAdsInPopups;
        }

        internal async Task RemoveAdAndShowPublisherContent(string placement, IAdViewPlay player, Func<Task> disposePlayer, bool playerEndedUnexpectantly)
        {
            m_log.Info("Remove Ad and return to Publisher Content.");

            await MiscUtils.ExecuteActionInUIThreadAsync(async () =>
            {
                try
                {
                    // After an unexpected end, any popup is removed but content restore does not
                    // run; the finally block still does.
                    if (playerEndedUnexpectantly)
                    {
                        m_log.Warn("Window content changed unexpectedly");

                        if (m_zentezaAdPopup != null)
                        {
                            m_zentezaAdPopup.RemoveAd();
                        }
                    }
                    else
                    {
                        m_log.Info("Player didn't end unexpectantly.");

                        // The decision is made again at removal time. If s_showAdsInPopups changed
                        // after the ad was shown, removal takes a different path from display.
                        if (NeedToUsePopup())
                        {
                            m_log.Info("Remove Ad from Popup.");

                            if (m_zentezaAdPopup != null)
                            {
                                m_log.Info("Shutdown Popup Ad.");
                                m_zentezaAdPopup.RemoveAd();
                                m_zentezaAdPopup = null;
                            }
                            else
                            {
                                m_log.Error("Trying to remove ZentezaPopupAd, but it doesn't exist!");
                            }
                        }
                        else
                        {
                            m_log.Info("Restore Publisher content the old way.");
                            // Passes the player's container, which is null for full-screen ads.
                            InstanceManager.Environemnt[m_nameSpace].PreviousUIController.RestoreContent(player.AdContext.AdConfig.AdContainer, placement);
                        }
                    }
                }
                finally
                {
                    m_log.Info("Dispose Player.");

                    // Sits in finally, so the player is disposed even when the popup removal or
                    // content restore throws.
                    await disposePlayer();

                    m_log.Info("Done with restoring of Publisher Content!");

                    // Clears the popup reference on every path, including the unexpected-end path.
                    m_zentezaAdPopup = null;
                }
            }, m_log);
        }
    }
}
