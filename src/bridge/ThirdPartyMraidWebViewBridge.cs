/*
 * Loads third-party ad markup into the web view through a local stream resolver and then hands off
 * to the base bridge's loading. LoadWebView first reads the ad script into mraidJSString and gets
 * the index file location. It then navigates the web view on the UI thread, turns on custom
 * privacy through the SDK interface, and returns the base result. The ready signal carries no
 * template settings, the content-loading hook does nothing, and a close request goes to the SDK
 * interface.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using Windows.Web;
using DraleRel.adplay;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.Storage;
using DraleRel.shared.Views;
using DraleRel.utils;

namespace DraleRel.bridge
{
    /// <summary>
    /// Purpose of having a separate class for third party MRAID is because
    /// we need to process the markup of the currently provided MRAID ad html
    /// - Inject the mraid script into the provided markup
    /// - Replace the relative path for mraid index file to absolute file 
    /// path
    /// </summary>
    internal sealed class ThirdPartyMraidWebViewBridge : MraidWebViewBridge
    {
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="adContext"></param>
        public ThirdPartyMraidWebViewBridge(AdContext adContext, AdBundle theAd)
            : base(adContext, theAd)
        {
            
        }

        /// <summary>
        /// Load Web view
        /// </summary>
        /// <returns></returns>
        public override async Task<Boolean> LoadWebView()
        {
            // First load js into string for injection.
            loadJSIntoString();
            // Obtain cacheable replacement index file content.
            String indexFileLocation = GetCacheableReplacementForIndexFile();
            
            // Now with the custom index file content
            // we are ready to load content to Webview.
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                Log.Trace("Create Local Stream Resolver for MRAID2");
                // No zip bundle is passed; the supplied markup in ad.MraidContent is the page
                // content, together with the script text and the index file location.
                var streamResolver = new LocalStreamUriResolver(null, ad.MraidContent, mraidJSString, indexFileLocation);
                Log.Trace("BuildLocalStreamUri for MRAID2");
                // Builds an ms-local-stream URI with content identifier "tag" and this page name;
                // the resolver given to the navigation call answers requests under it.
                var target = webView.BuildLocalStreamUri("tag", "zentezaThirdPartyMraid.html");
                Log.Trace($"Uri is {target.ToString()}");
                Log.Trace("NavigateToLocalStreamUri for MRAID2");
                // Runs inside the UI-thread action because the web view is a XAML control and must
                // be driven from that thread.
                webView.NavigateToLocalStreamUri(target, streamResolver);
                
            }, null);

            // Trigger custom privacy.
            await adContext.APIMediator.SDKInterface.useCustomPrivacyAsync("true");
            // Call parent class's LoadWebView and return value.
            return await base.LoadWebView();
        }

        /// <summary>
        /// Choose simple load.
        /// </summary>
        /// <returns></returns>
        protected override async Task<String> sendNotifyReadyEvent()
        {
            # pragma warning disable CS0618
            // The window.zenteza guard keeps the call from throwing before the bridge script
            // exists; CS0618 is suppressed only around this obsolete-marked call.
            return await UwpWebViewHandle.InvokeScriptAsync(Log, webView,
                "if(window.zenteza){window.zenteza.mraidBridge.notifyReadyEvent();}");
            # pragma warning restore CS0618
        }

        // Have this here for override. as it is by design/behavior.        
        protected override void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {
            // Nothing to do here.
        }
        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            // No resources of its own, so disposal is left entirely to the base bridge.
            base.Dispose();
        }
        
        /// <inheritdoc/>
        public override async Task<bool> requestMRAIDClose()
        {
            // With no SDK interface this returns true without closing anything; otherwise the
            // result of closeAsync(false) is returned.
            return getSdkInterface() == null || await getSdkInterface().closeAsync(false);
        }
    }
}
