/*
 * Loads a standard ad whose template is a zip file reached through an application URI, and then
 * hands off to the base bridge's loading. LoadWebView reads the ad script and reads the template
 * location from ad.PartsReady["templateURL"]. It loads the zip into memory in postBundle and
 * navigates the web view on the UI thread to index.html through a resolver backed by that bundle.
 * Each content-loading event injects the script with LoadJS. The ready signal merges dialog texts
 * from the ad config into the template settings and passes them to notifyReadyEvent as JSON, and
 * Dispose releases the bundle before the base.
 */
using System;
using System.Collections.Generic;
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
    /// This purpose of having a separate class for zenteza MRAID is because
    /// we need to process the loaded html further
    /// - Inject the JS string.
    /// - Replace the relative path for mraid index file to absolute file path
    /// </summary>
    internal sealed class ZentezaMraidWebViewBridge : MraidWebViewBridge
    {
        /// <summary>
        /// In-memory template zip, created in LoadWebView and read by the stream resolver while the
        /// page loads; Dispose releases it and sets it back to null.
        /// </summary>
        private InMemoryZipHelper postBundle;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZentezaMraidWebViewBridge"/> class.
        /// Passes <paramref name="adContext"/> to its extended class which is
        /// <see cref="MraidWebViewBridge"/>.
        /// </summary>
        /// <param name="adContext">The context of the advertisement.</param>
        public ZentezaMraidWebViewBridge(AdContext adContext, AdBundle theAd)
            : base(adContext, theAd)
        {
            
        }

        /// <summary>
        /// Load Web view
        /// </summary>
        /// <returns></returns>
        public override async Task<Boolean> LoadWebView()
        {
            // Failures while reading the template location, loading the zip or navigating are only
            // logged, so base.LoadWebView still runs and its value is returned.
            try
            {
                // First load js into string for injection.
                loadJSIntoString();
                // Get the template url from AdBundle.
                Uri remoteUri = new Uri(ad.PartsReady["templateURL"]);
                String indexFileLocation = GetCacheableReplacementForIndexFile();
                //Get an ZentezaFileHandle for the local zip file
                var zentezaFileHandle = await ZentezaFileHandle.GetFileFromApplicationUri(remoteUri);
                //Load the zip file.
             
                postBundle = new InMemoryZipHelper(zentezaFileHandle);
                // Must finish before the resolver is built, so the bundle's files are in memory
                // when the web view asks for them.
                await postBundle.Load();

                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    Log.Trace("Create Local Stream Resolver for MRAID");
                    // The bundle supplies the files, so the markup argument is empty, the reverse
                    // of the third-party bridge.
                    var streamResolver = new LocalStreamUriResolver(postBundle, String.Empty, mraidJSString, indexFileLocation);
                    Log.Trace("BuildLocalStreamURI for MRAID");
                    // index.html is the page served from the bundle under the "tag" content
                    // identifier.
                    var target = webView.BuildLocalStreamUri("tag", "index.html");
                    Log.Trace($"Uri is {target.ToString()}");
                    Log.Trace("Navigate to Local Stream URI for MRAID");
                    webView.NavigateToLocalStreamUri(target, streamResolver);

                }, null);
            }
            catch (Exception ex)
            {
                // Log is null-checked here because this handler may run when logging is
                // unavailable.
                Log?.Exception(ex);
            }
            
            // Call parent class's LoadWebView and return value.
            return await base.LoadWebView();
        }

        /// <summary>
        /// Runs on every content-loading event, so the script is injected again for each page load.
        /// </summary>
        protected override async void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e)
        {
            try
            {
                // This handler is async void, so an exception from LoadJS would not reach any
                // caller; the catch keeps it inside this method.
                await LoadJS();
            }
            catch ( Exception ex )
            {
                Log?.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Choose Simple because MRAID has its own file based events.
        /// </summary>
        /// <returns></returns>
        protected override async Task<String> sendNotifyReadyEvent()
        {
            try {
                // added serialized template dict for legacy mraid format
                if(ad.TemplateSettingMap != null) {
                    // Dialog texts from the ad config that override the template's own values.
                    Dictionary<string, string> settingOverrides = new Dictionary<string, string>();
                    settingOverrides.Add("INCENTIVIZED_TITLE_TEXT", adContext.AdConfig.IncentivizedDialogTitle);
                    settingOverrides.Add("INCENTIVIZED_BODY_TEXT", adContext.AdConfig.IncentivizedDialogBody);
                    settingOverrides.Add("INCENTIVIZED_CLOSE_TEXT", adContext.AdConfig.IncentivizedDialogCloseButton);
                    settingOverrides.Add("INCENTIVIZED_CONTINUE_TEXT", adContext.AdConfig.IncentivizedDialogContinueButton);
                    foreach(var entry in settingOverrides) {
                        // Only non-empty texts replace entries. For example, if
                        // IncentivizedDialogBody is empty, the template's existing
                        // INCENTIVIZED_BODY_TEXT is kept.
                        if(!String.IsNullOrEmpty(entry.Value)) {
                            // Writes straight into the ad's own settings map, so the merged values
                            // stay on the ad.
                            ad.TemplateSettingMap[entry.Key] = entry.Value;   
                        }
                    }
                }
                // The settings are serialized to JSON text, which is spliced below as the literal
                // argument of notifyReadyEvent.
                var templateSettings = JsonUtils.DictionaryToJson(ad.TemplateSettingMap, true).Stringify();
                # pragma warning disable CS0618
                return await UwpWebViewHandle.InvokeScriptAsync(Log, webView,
                String.Format("if(window.zenteza)window.zenteza.mraidBridge.notifyReadyEvent({0});",
                templateSettings));
                # pragma warning restore CS0618
            }
            catch (Exception ex)
            {
                Log.Error("sendNotifyReadyEvent", ex);
            }

            // Reached only after an exception, so callers get null instead of a script result.
            return null;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            // The bundle is released before the base bridge, and the field is cleared so that a
            // second Dispose call skips it.
            postBundle?.Dispose();
            postBundle = null;
            base.Dispose();
        }
    }
}
