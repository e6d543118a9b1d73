/*
 * Runs the native side of an MRAID-style ad inside a UWP WebView: it injects the ad's script,
 * pushes property objects into the page through window.zenteza.mraidBridge, and turns messages the
 * page sends back into commands for the API mediator. When navigation completes, it points the
 * page's notifyContainer at window.external.notify, which raises ScriptNotify, and then sends the
 * initial properties and the ready event, in that order. App suspend and resume, Pause and
 * ContinuePlay each pause or resume the bad-video checker and send an isViewable update.
 * Remote-control keys either click the focused page element or move focus by tabIndex, wrapping
 * within 1 to 3.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using DraleRel.adplay;
using DraleRel.shared;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using DraleRel.shared.server;
using DraleRel.shared.Models;
using DraleRel.shared.Models.Compliance;
using DraleRel.shared.Views;
using DraleRel.shared.Views.Compliance;
using System.IO; // Stream


namespace DraleRel.bridge
{
    /// <summary>
    /// Abstract bridge: subclasses supply sendNotifyReadyEvent, and it is awaited only after the
    /// initial properties reach the page.
    /// </summary>
    abstract class MraidWebViewBridge : WebViewBridge, IJSCommandInterface
    {
        /**
         * IJSCommandInterface functions 
         */
         
         // ready/renderProcessGone
        protected abstract Task<String> sendNotifyReadyEvent();

        private Dictionary<String, String> staticPropertiesDic = new Dictionary<string, string>();
        /// <summary>
        /// Empty until loadJSIntoString runs, so LoadJS called before that would inject an empty
        /// script.
        /// </summary>
        protected string mraidJSString = string.Empty;

        public MraidWebViewBridge(AdContext adContext, AdBundle theAd) : base(adContext, theAd)
        {

            // Registers this bridge as the mediator's JSInterface, so property updates sent
            // through the mediator come back to this instance's notifyPropertiesChange.
            adContext.APIMediator.JSInterface = this;
            m_checkForBadVideos = new CheckForBadVideosModel(adContext.Namespace, adContext.APIMediator.SDKInterface, theAd.RequestAd);

            // Removing before adding keeps this instance from being subscribed twice to the same
            // environment event; Dispose removes both handlers again.
            InstanceManager.Environemnt[adContext.Namespace].Resuming -= AdPlayer_Resuming;
            InstanceManager.Environemnt[adContext.Namespace].Resuming += AdPlayer_Resuming;

            InstanceManager.Environemnt[adContext.Namespace].Suspending -= AdPlayer_Suspending;
            InstanceManager.Environemnt[adContext.Namespace].Suspending += AdPlayer_Suspending;
        }

        /// <summary>
        /// Runs on app resume: resumes the bad-video checker and tells the page it is viewable
        /// again.
        /// </summary>
        private void AdPlayer_Resuming(object sender, EventArgs e)
        {
            try
            {
                m_checkForBadVideos.Resume();

                Dictionary<string, string> propertiesObject = new Dictionary<string, string>();
                // bool.ToString gives "True", so the page receives the string "True" rather than a
                // JSON boolean.
                propertiesObject["isViewable"] = true.ToString();

                JsonObject jsonObject = JsonUtils.DictionaryToJson(propertiesObject, false);

                

                // Script calls on the WebView are marshalled to the UI thread; the handler returns
                // without waiting for the notification to be sent.
                Task.Run(async () =>
                {
                    await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                    {
                        await adContext.APIMediator.JSInterface.notifyPropertiesChange(jsonObject);
                    }, Log);
                });
            }
            catch(Exception ex) {
                Log.Error(new Object[] { "AdPlayer Resuming", ex });
            }
        }


        /// <summary>
        /// Unlike the suspend handler, this calls notifyPropertiesChange directly on the calling
        /// thread and returns true without awaiting it.
        /// </summary>
        public override bool Pause()
        {
            m_checkForBadVideos.Pause();
            Dictionary<string, string> propertiesObject = new Dictionary<string, string>();

            propertiesObject["isViewable"] = false.ToString();

            JsonObject jsonObject = JsonUtils.DictionaryToJson(propertiesObject, false);

            adContext.APIMediator.JSInterface.notifyPropertiesChange(jsonObject);

            return true;
        }

        public override bool ContinuePlay()
        {
            m_checkForBadVideos.Resume();

            Dictionary<string, string> propertiesObject = new Dictionary<string, string>();
            propertiesObject["isViewable"] = true.ToString();

            JsonObject jsonObject = JsonUtils.DictionaryToJson(propertiesObject, false);

            // Focus goes back to the web view before the page is told it is viewable.
            this.RefocusWebview();
            adContext.APIMediator.JSInterface.notifyPropertiesChange(jsonObject);


            return true;
        }

        /// <summary>
        /// Mirrors AdPlayer_Resuming for app suspend: pauses the checker and sends isViewable
        /// "False" through the UI thread.
        /// </summary>
        private void AdPlayer_Suspending(object sender, SuspendingEventArgs e)
        {
            try
            {
                m_checkForBadVideos.Pause();

                Dictionary<string, string> propertiesObject = new Dictionary<string, string>();
                propertiesObject["isViewable"] = false.ToString();

                JsonObject jsonObject = JsonUtils.DictionaryToJson(propertiesObject, false);

                Task.Run(async () =>
                {
                    await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                    {
                        await adContext.APIMediator.JSInterface.notifyPropertiesChange(jsonObject);
                    }, Log);
                });
            }
            catch (Exception ex)
            {
                Log.Error(new Object[] { "AdPlayer Suspending", ex });
            }
        }

        /// <summary>
        /// Returns the DESIGN_FRAMEWORK_INDEX template setting, or an empty string when the ad has
        /// no such key.
        /// </summary>
        protected string GetCacheableReplacementForIndexFile() {
            string replacement = string.Empty;
            if (ad.TemplateSettingMap.ContainsKey("DESIGN_FRAMEWORK_INDEX"))
                replacement = ad.TemplateSettingMap["DESIGN_FRAMEWORK_INDEX"];
            return replacement;
        }

        /// <summary>
        /// Detaching from the environment events stops suspend and resume from reaching a disposed
        /// bridge.
        /// </summary>
        public override void Dispose() {
            InstanceManager.Environemnt[adContext.Namespace].Resuming -= AdPlayer_Resuming;
            InstanceManager.Environemnt[adContext.Namespace].Suspending -= AdPlayer_Suspending;
            base.Dispose();

        }

        /// <summary>
        /// Builds the first property object the page receives, made of fixed OS and version
        /// strings, ad config flags, consent texts, sizes and a supports map with every feature
        /// "false".
        /// </summary>
        private JsonObject getInitialPropertiesDic() {

            var environment = InstanceManager.Environemnt[adContext.Namespace];
            IDeviceInfo deviceInfo = environment.DeviceInfo;

            Dictionary<string, string> propertiesDic = new Dictionary<string, string>();
            propertiesDic["os"] = "windows";
            propertiesDic["osVersion"] = "Win10";
            propertiesDic["version"] = "1.0";
            propertiesDic["isViewable"] = true.ToString();
            propertiesDic["enableBackImmediately"] = adContext.AdConfig.BackButtonImmediatelyEnabled.ToString();
            propertiesDic["placementType"] = GetPlacementTypeForMraidBridge();
            propertiesDic["incentivized"] = adContext.AdConfig.Incentivized.ToString();
            // Consent keys are written into the same dictionary; if consent setup throws, some or
            // all of them are missing.
            SetupGDPRProperties(propertiesDic);


            var sizeDic = new Dictionary<string, string> {
                { "height", deviceInfo.ScreenHeight.ToString() },
                { "width", deviceInfo.ScreenWidth.ToString() }
            };

            JsonObject sizeObject = JsonUtils.DictionaryToJson(sizeDic, false);
            // x and y are added after sizeObject is built, and the position object is built from
            // height, width, x and y. For example, a 1920 by 1080 screen gives a position of
            // height "1080", width "1920", x "0", y "0".
            sizeDic["x"] = "0";
            sizeDic["y"] = "0";
            JsonObject positionObject = JsonUtils.DictionaryToJson(sizeDic, false);

            var supportsDic = new Dictionary<string, string> {
                { "inlineVideo", "false" },
                { "sms", "false" },
                { "storePicture", "false" },
                { "calendar", "false" },
                { "tel", "false" }
            };

            JsonObject supportsObject = JsonUtils.DictionaryToJson(supportsDic, false);

            JsonObject returnObject = JsonUtils.DictionaryToJson(propertiesDic, false);
            // The same size object is sent as both maxSize and screenSize, and one position object
            // as both defaultPosition and currentPosition.
            returnObject.Add("maxSize", sizeObject);
            returnObject.Add("screenSize", sizeObject);
            returnObject.Add("defaultPosition", positionObject);
            returnObject.Add("currentPosition", positionObject);
            returnObject.Add("supports", supportsObject);

            return returnObject;
        }

        /// <summary>
        /// Reads the template type from the ad's request response; any failure is logged and yields
        /// an empty placementType.
        /// </summary>
        private String GetPlacementTypeForMraidBridge()
        {
            try
            {
                RequestAdResponse requestAdResponse = new RequestAdResponse(ad.RequestAd, Log);
                return requestAdResponse.GetTemplateType();
            }
            catch (Exception e) {
                if (Log != null)
                {
                    Log.Error(new object[] { e.ToString() });
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// The parameter shadows the field of the same name, so the consent texts go into the
        /// caller's dictionary.
        /// </summary>
        private void SetupGDPRProperties(Dictionary<String, String> staticPropertiesDic) {

            try
            {
                // The view is used only as a holder for the dialog texts that SetupDialogText
                // fills in; its title, body and button labels are then copied out.
                GdprView view = new GdprView(adContext.Namespace, null);
                IGDPRManager gDPRManager = InstanceManager.Environemnt[adContext.Namespace].GDPRManager;
                gDPRManager.SetupDialogText(view);
                gDPRManager.WatchForTimeout();

                staticPropertiesDic["consentRequired"] = gDPRManager.ConsentRequired.ToString();
                staticPropertiesDic["consentTitleText"] = view.Title;
                staticPropertiesDic["consentBodyText"] = view.DescriptiveText;
                staticPropertiesDic["consentAcceptButtonText"] = view.PrimaryButtonText;
                staticPropertiesDic["consentDenyButtonText"] = view.SecondaryButtonText;
            }
            catch (Exception e) {
                Log.Error(new Object[] { "SetupGDPRProperties", e });
            }
        }

        /// <summary>
        /// An empty override, so base handling does not run for this event.
        /// </summary>
        protected override void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e)
        {
        }

        protected override void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e)
        {
        }

        /// <summary>
        /// Decodes the base64 resource into UTF-8 text, which LoadJS later runs in the web view.
        /// </summary>
        protected void loadJSIntoString()
        {
            byte[] byteArray = Convert.FromBase64String(Resources.vg_mraid_min_js);
            mraidJSString = UTF8Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
        }

        protected async Task LoadJS()
        {
            await UwpWebViewHandle.InvokeScriptAsync(Log, webView, mraidJSString);
            return;
        }


        /// <summary>
        /// Sends only the size and position entries, since propertiesDic stays empty. A new size of
        /// 320 by 480 gives width "320" and height "480", plus x and y "0".
        /// </summary>
        protected override async void WebView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                Dictionary<string, string> propertiesDic = new Dictionary<string, string>();
                var returnObjectDic = new Dictionary<string, string>();
                returnObjectDic["height"] = e.NewSize.Height.ToString();
                returnObjectDic["width"] = e.NewSize.Width.ToString();

                var sizeObject = JsonUtils.DictionaryToJson(returnObjectDic, false);
                returnObjectDic["x"] = "0";
                returnObjectDic["y"] = "0";

                JsonObject positionObject = JsonUtils.DictionaryToJson(returnObjectDic, false);

                JsonObject propertiesObject = JsonUtils.DictionaryToJson(propertiesDic, false);
                propertiesObject.Add("maxSize", sizeObject);
                propertiesObject.Add("screenSize", sizeObject);
                propertiesObject.Add("defaultPosition", positionObject);
                propertiesObject.Add("currentPosition", positionObject);
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    Log.Info("Send Notify notifyPropertiesChange Event");
                    await adContext.APIMediator.JSInterface.notifyPropertiesChange(propertiesObject);

                }, Log);
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
            }
        }


        /// <summary>
        /// The page's messages arrive here through window.external.notify.
        /// </summary>
        protected override async void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            try
            {
                Log.Info(String.Format("Receive script notify： {0}", e.Value.ToLower()));
                Uri result;
                // The value is lowercased before parsing, so the command name and its parameters
                // reach the mediator in lower case.
                if (Uri.IsWellFormedUriString(e.Value.ToLower(), UriKind.RelativeOrAbsolute)) {
                    result = new Uri(e.Value.ToLower());

                    if (string.Equals(result.Scheme, "mraid")) {
                        Dictionary<string, string> jsParamsDic = MiscUtils.SplitJSCommandToDictionary(result.Query);
                        await adContext.APIMediator.processMRAIDCommand(result.Host, jsParamsDic);
                        // The checker receives the raw, un-lowercased message, and only after the
                        // command has been processed.
                        m_checkForBadVideos.UpdateWithLatestEvent(e.Value);
                    }

                } else {
                    // Text that is not a well-formed URI is treated as a possible debug message.
                    CheckForDebugMessage(e.Value);
                }
            }
            catch (Exception ex)
            {
                Log.Error(new Object[] { "WebView.bridge.MraidWebViewBridge", ex });
            }
        }

        private void InjectAutomationIds()
        {
            // The {0} slot receives text from GetInjectAutomationIdMethod; the fixID calls that
            // follow rely on a fixID function being in scope when the script runs. Doubled braces
            // are String.Format escapes.
            string javaScript = string.Format(
                @"
                    (function() {{
                        {0}

                        fixID(""div[class='close'"", ""close_auto_id_mraid"");
                        fixID(""svg[class*='close-btn'"", ""close_btn_id_mraid"");

                        fixID(""div[class*='privacy-button'"", ""privacy_btn_id_mraid"");
                        fixID(""svg[class*='lock-icon'"", ""privacy_icon_id_mraid"");

                        fixID(""svg[class*='download-icon'"", ""download_icon_id_mraid"");

                        /* Mute-UnMute Controls */
                        fixID(""div[class*='mute-icon-container'"", ""mute_icon_container_id_mraid"");
                        fixID(""div[class*='unmute-video-wrap'"", ""unmute_video_wrap_id_mraid"");
                        fixID(""svg[class*='unmute-video'"", ""unmute_video_id_mraid"");

                        fixID(""div[class*='mute-video-wrap'"", ""mute_video_wrap_id_mraid"");
                        fixID(""svg[class*='mute-video'"", ""mute_video_id_mraid"");

                        fixID(""div[class*='no-consent-button'"", ""gdpr_no_consent_button"");
                        fixID(""div[class*='consent-button'"", ""gdpr_consent_button"");

                        fixID(""div[class*='primary-button'"", ""rewarded_primary_button"");
                        fixID(""div[class*='secondary-button'"", ""rewarded_secondary_button"");
                    }})();
                ", GetInjectAutomationIdMethod()
            );

            // Injection goes through TryAgainNTimes with a count of 5.
            TryAgainNTimes(() =>
            {
                WebViewBridge.InjectJavaScript(javaScript, null);
            }, 5);
        }

        protected override async void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                // The configured volume is passed through MakeSureVolumeInRange before it is
                // applied to the HTML5 ad.
                double volume = MiscUtils.MakeSureVolumeInRange(adContext.AdConfig.Volume, Log);
                FixHtml5AdVolume(volume, false);

                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    try
                    {
                        Log.Info("Send Notify containerFunc Event");
                        // notifyContainer must be redirected before the ready event so that
                        // commands the page sends afterwards reach WebView_ScriptNotify.
                        await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "if (window.zenteza){window.zenteza.mraidBridge.notifyContainer = function(message){window.external.notify(message);};}");
                        Log.Info("Send Notify notifyPropertiesChange Event");
                        await adContext.APIMediator.JSInterface.notifyPropertiesChange(getInitialPropertiesDic());
                        Log.Info("Send Notify Ready Event");
                        await sendNotifyReadyEvent();
                        // Automation IDs are injected only when the static flag is set, and only
                        // after the ready event.
                        if (s_injectAutomationIdsIntoHtml)
                            InjectAutomationIds();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(new Object[] { ex.ToString() });

                    }
                }, Log);



                // Base handling runs only after the UI-thread work above has completed.
                base.WebView_NavigationCompleted(sender, e);
            }
            catch (Exception ex)
            {
                Log.Error(new Object[] { "WebView_NavigationCompleted", ex });
            }
        }


        /// <summary>
        /// The command argument is not used; the page is notified only when a web view exists.
        /// </summary>
        public async Task<Boolean> notifyCommandComplete(String command) {
            if (webView != null )
            {
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridge.notifyCommandComplete();}");
            }
            return true;
        }

        public async Task<Boolean> fireVideoCompleteEvent() {
            // Only ads of type "zenteza_mraid" receive the video-complete call.
            if (ad.AdType == "zenteza_mraid") {
                await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridgeExt.fireVideoCompleteEvent();}");
            }

            return true;
        }

        /** 
         * IJSCommandInterface [CALLS INTO WEBVIEW]
         */
        public async Task<Boolean> notifyPropertiesChange(JsonObject changedProperties) {
            // The stringified JSON is placed directly into the script as an object literal;
            // nothing is sent to the page if window.zenteza is absent.
            String propertiesString = changedProperties.Stringify();
            await UwpWebViewHandle.InvokeScriptAsync(Log, webView, String.Format(@"if(window.zenteza)window.zenteza.mraidBridge.notifyPropertiesChange({0});", propertiesString));
            return true;
        }

        public virtual async Task<Boolean> requestMRAIDClose()
        {
            await UwpWebViewHandle.InvokeScriptAsync(Log, webView, "if(window.zenteza){window.zenteza.mraidBridgeExt.requestMRAIDClose();}");
            return true;
        }

        /// <summary>
        /// Asks the page to close through the mediator without awaiting it, and always reports
        /// true.
        /// </summary>
        public override Task<Boolean> BackButtonPressed() {
            adContext.APIMediator.JSInterface.requestMRAIDClose();
            return Task.FromResult(true);
        }

        /// <summary>
        /// Maps key 1 to a click, key 3 to next focus and key 4 to previous focus; all other keys
        /// are ignored.
        /// </summary>
        public override void HandleKeyEvent(int key)
        {
            if (key == 1)
            {
                clickFocusedElement();
                return;
            }
            if (key == 3)
            {
                focusNextElement();
                return;
            }
            if (key == 4)
            {
                focusPreviousElement();
            }
        }


        private void focusPreviousElement()
        {
            UwpWebViewHandle.InvokeScriptAsync(Log, webView, jsFocusByIndex(prevIndex()));
        }

        private void focusNextElement()
        {
            UwpWebViewHandle.InvokeScriptAsync(Log, webView, jsFocusByIndex(nextIndex()));
        }

        private void focusCurrentElement()
        {
            UwpWebViewHandle.InvokeScriptAsync(Log, webView, jsFocusByIndex(currentIndex));
        }

        /// <summary>
        /// Focuses and scrolls to the first element whose tabIndex equals index; if no element
        /// matches, nothing changes.
        /// </summary>
        private static string jsFocusByIndex(int index)
        {
            return String.Format(""
                + "(function() {{"
                + "console.log('change focus to index:' + {0});"
                + " var elements = document.getElementsByTagName(\"*\");"
                + "for (var i = 0; i < elements.length; i++)" +
                "{{"
                + "    if (elements[i].tabIndex == {0})"
                + "    {{"
                + "        elements[i].focus();"
                + "        elements[i].scrollIntoView();"
                + "        break;"
                + "    }}"
                + "}}" +
                "}})()", index);
        }

        private int prevIndex()
        {
            return newIndex(currentIndex - 1);
        }

        private int nextIndex()
        {
            return newIndex(currentIndex + 1);
        }
        /// <summary>
        /// Stores the result in currentIndex and wraps it within 1 to 3. From 3, next gives 4 and
        /// wraps to 1; from 1, previous gives 0 and wraps to 3.
        /// </summary>
        private int newIndex(int v)
        {
            int count = 3;
            const int initialIndex = 1;
            currentIndex = v;
            if (currentIndex > count)
            {
                currentIndex = initialIndex;
            }
            if (currentIndex < initialIndex)
            {
                currentIndex = count;
            }
            return currentIndex;
        }

        /// <summary>
        /// Clicks whatever element the page currently has focused.
        /// </summary>
        private void clickFocusedElement()
        {
            String script = @"document.activeElement.click()";
            UwpWebViewHandle.InvokeScriptAsync(Log, webView, script);
        }
        /// <summary>
        /// Starts at 0, so the first next move gives 1 and the first previous move gives -1, which
        /// wraps to 3.
        /// </summary>
        int currentIndex;

        /// <summary>
        /// Created in the constructor and paused or resumed together with each isViewable change;
        /// it also receives every mraid message.
        /// </summary>
        private CheckForBadVideosModel m_checkForBadVideos;
    }
}
