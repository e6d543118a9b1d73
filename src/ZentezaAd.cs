/*
 * ZentezaAd is the public face of the internal ZentezaAdController that AdFactory hands out: it
 * holds that controller and passes its events and play calls straight through. It also provides
 * the calls reachable from the HTML5 layer: fetching header-bidding super tokens, checking,
 * loading and closing ads, dumping stored ad content, and setting the flex-view close time. Most
 * of these log and then delegate to the controller, for ordinary and mediated placements alike.
 * Only the static path returns a real super token; the instance overloads return a fixed message
 * instead.
 */
using System;
using System.Diagnostics;
using Windows.Foundation;

namespace DraleRel
{
    // uwp cant disable interfaces visibility
    // javascript uses the api
    public sealed partial class ZentezaAd
    {
        /// <summary>
        /// Only AdFactory creates these, one per controller.
        /// </summary>
        internal ZentezaAd(ZentezaAdController controller)
        {
            Controller = controller;
        }

        /// <summary>
        /// The controller that does all the ad work behind this object.
        /// </summary>
        internal ZentezaAdController Controller { get; }

        /// <summary>
        /// Taken from the SDK environment on each use, so it follows the environment that
        /// AdFactory registered last.
        /// </summary>
        private IDiagnosticLog Log => InstanceManager.Environemnt[AdFactory2.k_sdkNamespace].GetLogger<ZentezaAd>();

        /// <summary>
        /// True while any placement of the controller plays in full screen.
        /// </summary>
        private bool IsFullScreenAdCurrentlyPlaying => Controller.IsFullScreenAdPlaying();

        #region Controller calls

        public event EventHandler<DiagnosticLogEvent> Diagnostic
        {
            add
            {
                Controller.Diagnostic += value;
            }
            remove
            {
                Controller.Diagnostic -= value;
            }
        }

        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged
        {
            add
            {
                Controller.OnAdPlayableChanged += value;
            }
            remove
            {
                Controller.OnAdPlayableChanged -= value;
            }
        }

        public event EventHandler<AdEventArgs> OnAdStart
        {
            add
            {
                Controller.OnAdStart += value;
            }
            remove
            {
                Controller.OnAdStart -= value;
            }
        }

        public event EventHandler<AdEndEventArgs> OnAdEnd
        {
            add
            {
                Controller.OnAdEnd += value;
            }
            remove
            {
                Controller.OnAdEnd -= value;
            }
        }

        public event EventHandler<ConfigEventArgs> OnInitCompleted
        {
            add
            {
                Controller.OnInitCompleted += value;
            }
            remove
            {
                Controller.OnInitCompleted -= value;
            }
        }

        public IAsyncOperation<string> PlayAdAsync(AdConfig config, string placement)
        {
            return Controller.PlayAdAsync(config, placement);
        }

        public IAsyncOperation<string> PlayMediatedAd(string placementId, AdConfig config, string adMarkup)
        {
            return Controller.PlayMediatedAd(placementId, config, adMarkup);
        }

        #endregion

        #region Zenteza V.05 Static HTML5 Calls

        private const int c_KIB_IN_BYTES              = 1024;
        /// <summary>
        /// The default super-token cap is 10 * 1024 = 10240 bytes.
        /// </summary>
        private const long c_DEFAULT_SUPER_TOKEN_SIZE = 10 * c_KIB_IN_BYTES;

        public static IAsyncOperation<string> GetMediationSuperTokenBeforeInitialization(
            Int64 maxSuperTokenSize)
        {
            // Works before any controller exists, and takes no target placement. Token building
            // is left entirely to ZentezaAdController; this call returns its async operation
            // unchanged.
            return ZentezaAdController.GetMediationSuperTokenBeforeInitialization(maxSuperTokenSize);
        }

        // Called by HTML5
        public void CloseFlexViewAd(string placementId)
        {
            // Closes only the player of this placement, and only a FlexView or MREC ad unless
            // ZentezaAdController.s_allowCloseOfAllAdTypes is set.
            Controller.CloseFlexViewAd(placementId);
        }

        // Called by HTML5
        public string DumpContent()
        {
            // A JSON snapshot of the network manager and every placement's AdManager.
            return Controller.DumpContent();
        }

        // Called by HTML5
        public string GetConsentMessageVersion()
        {
            const string cannedResult = "";
            // Logs the fixed result before returning it.
            Log.Info($"ZentezaAd.GetConsentMessageVersion() {cannedResult}");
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
            Log.Debug(String.Format("IsAdPlayable for placement {0} : {1}", placement, IsFullScreenAdCurrentlyPlaying));
            // The controller's cached playable flag; header-bidding placements always give false.
            return Controller.IsAdPlayable(placement);
        }

        // Called by HTML5
        public bool IsMediatedAdPlayable(string placement, string adMarkup)
        {
            Log.Debug("IsMediatedAdPlayable for placement " + placement + " : " + IsFullScreenAdCurrentlyPlaying);

            // Mediated playability depends on both the placement and the ad markup, as checked by
            // the controller.
            return Controller.IsMediatedAdPlayable(placement, adMarkup);
        }

        // Called by HTML5
        public void LoadAd(string placement)
        {
            Log.Debug($"ZentezaAd.LoadAd for placement {placement} : {IsFullScreenAdCurrentlyPlaying}");
            // Returns nothing, so the caller cannot learn here whether the load started.
            Controller.LoadAd(placement);
        }

        // Called by HTML5
        public bool LoadMediatedAd(string placement, string headerBiddingMarkup)
        {
            Log.Debug("ZentezaAd.LoadMediatedAd for placement " + placement + " : " + IsFullScreenAdCurrentlyPlaying);
            // Returns true only when the markup is valid and the load started; otherwise false.
            return Controller.LoadMediatedAd(placement, headerBiddingMarkup);
        }

        // Called by HTML5
        public void SetFlexViewCloseTimeInSec(string placementId, int seconds)
        {
            // The controller closes the placement's ad once that many seconds have passed.
            Controller.SetFlexViewCloseTimeInSec(placementId, seconds);
        }
        #endregion
    }
}
