/*
 * Provides ZentezaAd calls reachable from the HTML5 layer: fetching header-bidding super tokens,
 * checking, loading and closing ads, dumping stored ad content, and setting the flex-view close
 * time. Most calls log and then delegate, to SessionDataController for ordinary placements and to
 * CrossPlatformCore for mediated markup and tokens. Only the static path returns a real super
 * token; the instance overloads return a fixed message instead.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Windows.Foundation;
using DraleRel.adplay;
using DraleRel.shared.Controllers;
using DraleRel.shared.Controllers._6._11.x;
using DraleRel.shared.Controllers._6._9.x;
using DraleRel.shared.Models;
using DraleRel.shared.Models.Compliance;

namespace DraleRel
{
    // uwp cant disable interfaces visibility
    // javascript uses the api
    public sealed partial class ZentezaAd
    {
        #region Zenteza V.05 Static HTML5 Calls

        private const int c_KIB_IN_BYTES              = 1024;
        /// <summary>
        /// The default super-token cap is 10 * 1024 = 10240 bytes.
        /// </summary>
        private const long c_DEFAULT_SUPER_TOKEN_SIZE = 10 * c_KIB_IN_BYTES;

        public static IAsyncOperation<string> GetMediationSuperTokenBeforeInitialization(
            Int64 maxSuperTokenSize)
        {
            // Narrows the Int64 size to int and passes a null target placement, so the public
            // static call cannot pick a placement.
            return ZentezaAd.GetMediationSuperTokenBeforeInitialization(
                null,  /* targetPlacement */
                (int)maxSuperTokenSize);
        }

        private static IAsyncOperation<string> GetMediationSuperTokenBeforeInitialization(
            string targetPlacement,
            int maxSuperTokenSize)
        {
            // Token building is left entirely to CrossPlatformCore; this call returns its async
            // operation unchanged.
            return CrossPlatformCore.GetMediationSuperToken(targetPlacement, maxSuperTokenSize);
        }

        // Called by HTML5
        public void CloseFlexViewAd(string placementId)
        {
            // The placementId argument plays no part here: the single DisplayAdController is
            // closed with the PROGRAMMTIC and TIMEOUT flags combined.
            BaseController.TryInitialiseController<DisplayAdController>().Close(eDELEGATE_CLOSE_OPTIONS.PROGRAMMTIC | eDELEGATE_CLOSE_OPTIONS.TIMEOUT);
        }

        // Called by HTML5
        public string DumpContent()
        {
            AdManager am = null;
            // The callback accepts every manager it is given and keeps the last one in am, so the
            // description comes from that manager.
            AdContainerStorage[] dumpResult = AdManager.DumpContent(a =>
            {
                am = a;
                return true;
            });
            // Returns an empty string when nothing was dumped or no manager was seen; otherwise it
            // describes only the first dumped container's ad.
            return ((!dumpResult.Any()) || am == null)
                ? string.Empty
                : am.DumpContentInformation(dumpResult.First().Ad);
        }

        // Called by HTML5
        public string GetConsentMessageVersion()
        {
            const string cannedResult = "";
            // Logs the fixed result to both the debug console and analytics before returning it.
            DebugConsole.Log($"ZentezaAd.GetConsentMessageVersion() {cannedResult}");
            Analytics.LogInfo($"ZentezaAd.GetConsentMessageVersion() {cannedResult}");
            return cannedResult;
        }

        // Called by HTML5
        public string GetMediationSuperToken()
        {
            // Uses a null placement and the 10240-byte default cap, which leads to the overload
            // that only returns a message.
            return GetMediationSuperToken(null /* targetPlacement */,
                                          c_DEFAULT_SUPER_TOKEN_SIZE);
        }

        // Called by HTML5
        public string GetMediationSuperToken(string targetPlacement, long maxSuperTokenSize)
        {
            // Should never get to this code path.
            // This call is only allowed as part of sdk initialisation and this method is not part of that initialisation.
            Debug.Assert(false);
            // Debug.Assert(false) stops only debug builds; release builds return this message text
            // in place of a token.
            return $"{nameof(GetMediationSuperToken)}() is only allowed before successful SDK initialisation";
        }

        // Called by HTML5
        public bool IsAdPlayable(string placement)
        {
            // The logged value is IsFullScreenAdCurrentlyPlaying, not the playable result.
            DebugConsole.Log(String.Format("IsAdPlayable for placement {0} : {1}", placement, IsFullScreenAdCurrentlyPlaying));
            string ad =SessionDataController.ShowAd(placement);
            // An ad counts as playable when ShowAd returns a non-null, non-empty string; null or
            // an empty string gives false.
            return string.IsNullOrEmpty(ad) ? false : true;
        }

        // Called by HTML5
        public bool IsMediatedAdPlayable(string placement, string adMarkup)
        {
            DebugConsole.Log("IsMediatedAdPlayable for placement " + placement + " : " + IsFullScreenAdCurrentlyPlaying);

            // Mediated playability depends on both the placement and the ad markup, as checked by
            // CrossPlatformCore.
            return CrossPlatformCore.IsAdPlayable(placement, adMarkup);
        }

        // Called by HTML5
        public void LoadAd(string placement)
        {
            DebugConsole.Log($"ZentezaAd.LoadAd for placement {placement} : {IsFullScreenAdCurrentlyPlaying}");
            // Returns nothing, so the caller cannot learn here whether the load started.
            SessionDataController.LoadAd(placement);
        }

        // Called by HTML5
        public bool LoadMediatedAd(string placement, string headerBiddingMarkup)
        {
            DebugConsole.Log("ZentezaAd.LoadMediatedAd for placement " + placement + " : " + IsFullScreenAdCurrentlyPlaying);
            // Returns true only when storing the markup yields ResultCode.SUCCESS; any other code
            // gives false.
            return CrossPlatformCore.SetMediationAdMarkup(placement, headerBiddingMarkup) == ResultCode.SUCCESS;
        }

        // Called by HTML5
        public void SetFlexViewCloseTimeInSec(string placementId, int seconds)
        {
            // Converts seconds to milliseconds, for example 5 becomes 5000.
            DraleRel.shared.Controllers._6._9.x.SessionDataController.SetFlexviewCloseTimeInSec(placementId, seconds * 1000);
        }
        #endregion
    }
}
