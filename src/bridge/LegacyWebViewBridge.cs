/*
 * Loads an ad end card from a zipped bundle into the web view through a local stream resolver,
 * then routes the page's clicks back into SDK calls. When navigation completes it mutes the page
 * audio, calls the page's zentezaInit if the page defines one, and installs window.actionClicked so
 * that page clicks arrive in WebView_ScriptNotify as strings such as "download" or "close".
 * TurnSoundsOn later restores volume and mute state from the ad config. The zip helper is kept in
 * a field while the page reads from it and is released in Dispose.
 */
using System;
using System.IO;
using DraleRel.adplay;
using DraleRel.shared.Views;
using DraleRel.utils;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using DraleRel.shared.Models.Storage;
using System.Threading.Tasks;

namespace DraleRel.bridge
{
    class LegacyWebViewBridge : WebViewBridge
    {
        /// <summary>
        /// Unzipped bundle that the resolver reads from; it is held as a field so the page can keep
        /// loading files after LoadWebView returns.
        /// </summary>
        private InMemoryZipHelper postBundle;
        public LegacyWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd) { }

        public override void Dispose()
        {
            if (postBundle != null)
                postBundle.Dispose();
            // Clearing the field means a second Dispose call skips the helper instead of disposing
            // it again.
            postBundle = null;
            base.Dispose();
        }

        public override async Task<bool> LoadWebView()
        {
            // Without a "postBundle" part nothing is navigated here and only the base load runs.
            if (ad.PartsReady.ContainsKey("postBundle"))
            {
                var zipFile = await ZentezaFileHandle.GetFileFromApplicationUri(new Uri(ad.PartsReady["postBundle"]));
                postBundle = new InMemoryZipHelper(zipFile);
                // The zip must be fully loaded before the resolver is built on it below.
                await postBundle.Load();

                // The web view must be touched on the UI thread, so the resolver setup and
                // navigation are marshalled there.
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {

                    Log.Trace("Create Local Stream Resolver for Legacy");
                    var lcr = new LocalStreamUriResolver(postBundle, String.Empty, String.Empty, null);
                    Log.Trace("BuildLocalStreamUri for Legacy");
                    // The resolver serves index.html from the bundle as the entry page; the "tag"
                    // argument is the content identifier in the local stream URI.
                    var uri = webView.BuildLocalStreamUri("tag", "index.html");
                    Log.Trace($"Uri is {uri.ToString()}");
                    Log.Trace("NavigateToLocalStreamUri for Legacy");
                    webView.NavigateToLocalStreamUri(uri, lcr);

                });
            }

            // The base load runs whether or not the bundle was found.
            return await base.LoadWebView();

        }

        /// <summary>
        /// The XAML size change is replayed as a DOM resize event so the page's own layout code
        /// reruns; errors are logged because this async void handler has no caller to receive them.
        /// </summary>
        async protected override void WebView_SizeChanged(object sender, Windows.UI.Xaml.SizeChangedEventArgs e)
        {
            try
            {
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "window.dispatchEvent(new Event('resize'));");
            }
            catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
            }
        }
        /// <summary>
        /// These empty overrides replace the base handling for the three events.
        /// </summary>
        protected override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e) { }
        protected override void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e) { }
        protected override void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e) { }
        async protected override void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                // The order matters: sound is muted before the page is initialised, and the click
                // bridge is installed before the base handler runs.
                await TurnSoundsOff();
                // The typeof guard keeps pages without zentezaInit from throwing.
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "if(typeof zentezaInit == 'function'){zentezaInit({\"privacyPolicyEnabled\":true})}");
                // window.external.notify raises ScriptNotify with the clicked action string as
                // e.Value.
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "(function(){window.actionClicked = function(e){window.external.notify(e)}})()");
                if (s_injectAutomationIdsIntoHtml)
                    InjectAutomationIds();
                base.WebView_NavigationCompleted(sender, e);
            }
            catch (Exception ex)
            {
                this.Log?.Error(ex.ToString());
            }
        }

        async Task TurnSoundsOff()
        {
            try
            {
                // Sets the HTML5 volume to 0, then mutes Howler with the default volume of 1 and
                // no override, so only the mute script runs.
                FixHtml5AdVolume(0, false);
                await TryToFixMuteAndVolumeOnEndCardsThatUseHowlerJavaScript(true);
            }
            catch (Exception ex)
            {
                Log?.Error(ex.Message);
            }
        }
        async public Task TurnSoundsOn()
        {
            try
            {
                // The configured volume is passed through MakeSureVolumeInRange before it is used.
                var volumeFromPlayer = MiscUtils.MakeSureVolumeInRange(adContext.AdConfig.Volume, this.Log);
                FixHtml5AdVolume(volumeFromPlayer, true);
                // Howler stays muted if sound is disabled in the config; overRide true makes the
                // volume script run even when the volume is exactly 1.
                await TryToFixMuteAndVolumeOnEndCardsThatUseHowlerJavaScript(!adContext.AdConfig.SoundEnabled, volumeFromPlayer, true);
            }
            catch (Exception ex)
            {
                Log?.Error(ex.Message);
            }
        }

        private async Task TryToFixMuteAndVolumeOnEndCardsThatUseHowlerJavaScript(bool muted, double volume = 1, bool overRide = false)
        {
            try
            {
                // The window.Howler guard turns this into a no-op on pages that don't use Howler.
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, $"window.Howler && window.Howler.mute({(muted ? "1" : "0")});");
                // Traces: muted true returns; muted false with volume 1 and no override returns;
                // muted false with volume 0.5 sends the volume script.
                if (muted || (volume == 1 && !overRide))
                {
                    // we are muting, no need to ajust level. 
                    return;
                }
                // we are turning sound back on with some volume, set it. 
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, MiscUtils.GetHowlerVolumeJavaScript(volume, Log));
            }
            catch (Exception ex)
            {
                Log?.Error(ex.ToString());
            }
        }

        protected override void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            try
            {
                // Each value comes from the page's actionClicked call.
                switch (e.Value)
                {
                    case "download":

                        // Download records the action and the "postroll_click" tracking event,
                        // then closes the ad.
                        getSdkInterface().actionAsync(ClickEvent.Action.Download);

                        getSdkInterface().tpatAsync("postroll_click");

                        getSdkInterface().closeAsync(false);
                        break;
                    case "close":

                        // Of these cases, only close checks the SDK interface for null.
                        if (getSdkInterface() != null)
                            getSdkInterface().closeAsync(false);

                        break;
                    case "replay":

                        getSdkInterface().actionAsync(ClickEvent.Action.Replay);

                        break;
                    case "privacy":

                        getSdkInterface().openPrivacyAsync("https://www.adprovider.example/privacy/");

                        break;
                    default:

                        // Any other string goes to CheckForDebugMessage.
                        CheckForDebugMessage(e.Value);

                        break;

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }

        public override Task<bool> BackButtonPressed()
        {
            // Back closes the ad when an SDK interface exists; otherwise it completes with true.
            if (getSdkInterface() != null)
            {
                return getSdkInterface().closeAsync(false);
            }
            else
            {
                return Task.FromResult(true);
            }
        }

        protected void InjectAutomationIds()
        {
            // Builds a script that gives automation ids to a and div elements whose onclick text
            // mentions close, privacy or download.
            string script = $@"
                (function() {{
                    {GetInjectAutomationIdMethod()}

                    fixID(""a[onclick *= 'close'"", ""close_auto_id"");
                    fixID(""div[onclick *= 'close'"", ""close_auto_id"");

                    fixID(""a[onclick*='privacy'"", ""privacy_auto_id"");
                    fixID(""div[onclick*='privacy'"", ""privacy_auto_id"");

                    fixID(""a[onclick*='download'"", ""download_auto_id"");
                    fixID(""div[onclick*='download'"", ""download_auto_id"");
                }})();
            ";

            // The injection goes through TryAgainNTimes with a count of 5.
            TryAgainNTimes(() =>
            {
                InjectJavaScript(script);
            }, 5);

        }

        async public override void HandleKeyEvent(int key)
        {
            try
            {
                // Only key code 1 is handled here; every other key does nothing.
                if (key == 1)
                {
                    bool goDownload = false;
                    await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                    {

                        if (UwpWebViewHandle.IsPointerInsideWebView(out var position, webView) == true || (position.X <= 0 && position.Y <= 0))
                        {
                            Log.Debug("Process Enter button, go to download");
                            goDownload = true;
                            return;
                        }
                    });

                    // Calls the page's doSomething function with 'download'.
                    if (goDownload)
                        UwpWebViewHandle.InvokeScriptAsync(Log, webView, "doSomething('download')");
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.ToString());
            }
        }
    }
}
