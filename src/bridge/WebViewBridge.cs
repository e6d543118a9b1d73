/*
 * Provides the shared base for bridges between an ad bundle and a XAML WebView. The static factory
 * picks a subclass by the ad's type string. setWebView subscribes six web view events that
 * subclasses mostly handle, and Dispose removes the same six. The first completed navigation
 * settles the Ready task, which LoadWebView awaits to report whether content loaded; a failed
 * navigation also drops the cached post-bundle part. Static state (last ad context, debug flag,
 * debug event) lets script injection and debug listeners work without an instance, and volume
 * scripts and other actions are retried on background tasks 300 ms apart.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Core;
using Windows.UI;
using Windows.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Storage;
using DraleRel.adplay;
using DraleRel.utils;
using DraleRel.shared.Views;

namespace DraleRel.bridge
{
    abstract class WebViewBridge : IDisposable
    {
        protected IDiagnosticLog Log;
        /// <summary>
        /// Set to true by a successful first navigation, or to false by a failed one or when the
        /// bundle has no web part; LoadWebView returns whichever result arrives.
        /// </summary>
        public TaskCompletionSource<bool> Ready { get; } = new TaskCompletionSource<bool>();
        protected AdBundle ad;
        protected Windows.UI.Xaml.Controls.WebView webView;
        protected AdContext adContext;
        /// <summary>
        /// Overwritten by every constructor, so the static InjectJavaScript and GetHtml always
        /// target the context of the most recently created bridge.
        /// </summary>
        internal static AdContext s_lastAdContext;

        public static bool s_injectAutomationIdsIntoHtml = false;

        /// <summary>
        /// Subclass handlers for the web view events; setWebView attaches them and Dispose detaches
        /// them.
        /// </summary>
        protected abstract void WebView_NavigationStarting(object sender, WebViewNavigationStartingEventArgs e);
        protected abstract void WebView_ContentLoading(object sender, WebViewContentLoadingEventArgs e);
        protected abstract void WebView_DOMContentLoaded(object sender, WebViewDOMContentLoadedEventArgs e);
        protected abstract void WebView_ScriptNotify(object sender, Windows.UI.Xaml.Controls.NotifyEventArgs e);
        protected abstract void WebView_SizeChanged(object sender, SizeChangedEventArgs e);
        public abstract Task<bool> BackButtonPressed();
        public abstract void HandleKeyEvent(int key);

        public WebViewBridge(AdContext adContext, AdBundle theAd)
        {
            this.adContext = adContext;
            s_lastAdContext = adContext;

            // The logger comes from the environment registered under this context's namespace, so
            // the namespace must already be present in InstanceManager.
            this.Log = InstanceManager.Environemnt[adContext.Namespace].GetLogger<WebViewBridge>();
            ad = theAd;
        }

        /// <summary>
        /// Chooses the bridge by AdType: "zenteza_mraid" and "third_party_mraid" get their own
        /// bridges, while "zenteza_local", "zenteza_streaming" and any unrecognised string fall to
        /// the legacy bridge.
        /// </summary>
        public static WebViewBridge create(AdContext adContext, AdBundle theAd)
        {
            WebViewBridge result;
            switch (theAd.AdType)
            {
                case "zenteza_mraid":
                    result = new ZentezaMraidWebViewBridge(adContext, theAd);
                    break;
                case "third_party_mraid":
                    result = new ThirdPartyMraidWebViewBridge(adContext, theAd);
                    break;
                case "zenteza_local":
                case "zenteza_streaming":
                default:
                    result = new LegacyWebViewBridge(adContext, theAd);
                    break;
            }
            return result;
        }

        /// <summary>
        /// The base bridge has nothing to pause and reports success; subclasses override to stop
        /// playback.
        /// </summary>
        public virtual bool Pause()
        {
            return true;
        }

        public virtual bool ContinuePlay()
        {
            // The refocus runs in the background, so ContinuePlay returns true before focus is
            // actually restored.
            RefocusWebview();
            return true;
        }

        /// <summary>
        /// async void lets callers fire and forget; the catch keeps a UI-thread failure from
        /// escaping as an unhandled exception.
        /// </summary>
        protected async void RefocusWebview()
        {
            try
            {
                // refocus the controls post-pause or ad won't control properly
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    // Checked on the UI thread itself because Dispose can clear the field between
                    // scheduling and running.
                    if (this.webView != null)
                    {
                        this.webView.Focus(FocusState.Programmatic);
                    }
                });
            }
            catch (Exception exi)
            {
                Log.Error(exi.ToString());
            }
        }

        /// <summary>
        /// Mirrors setWebView handler for handler; removing them stops the WebView's event lists
        /// from holding this bridge and calling into it after disposal.
        /// </summary>
        public virtual void Dispose()
        {
            if (this.webView == null)
            {
                return;
            }
            this.webView.ScriptNotify -= this.WebView_ScriptNotify;
            this.webView.SizeChanged -= this.WebView_SizeChanged;
            this.webView.ContentLoading -= this.WebView_ContentLoading;
            this.webView.DOMContentLoaded -= this.WebView_DOMContentLoaded;
            this.webView.NavigationCompleted -= this.WebView_NavigationCompleted;
            this.webView.NavigationStarting -= this.WebView_NavigationStarting;
            this.webView = null;
        }

        public void setWebView(Windows.UI.Xaml.Controls.WebView theView)
        {
            this.webView = theView;
            this.webView.ScriptNotify += WebView_ScriptNotify;
            this.webView.SizeChanged += WebView_SizeChanged;
            this.webView.ContentLoading += WebView_ContentLoading;
            this.webView.DOMContentLoaded += WebView_DOMContentLoaded;
            this.webView.NavigationCompleted += WebView_NavigationCompleted;
            this.webView.NavigationStarting += WebView_NavigationStarting;
        }

        protected ISDKCommandInterface getSdkInterface()
        {
            return this.adContext.APIMediator.SDKInterface;
        }

        /// <summary>
        /// Only the first completed navigation decides Ready; later navigations skip straight to
        /// script injection. A failure returns before any script is injected.
        /// </summary>
        protected virtual async void WebView_NavigationCompleted(object sender, WebViewNavigationCompletedEventArgs e)
        {
            try
            {
                // Don't check the result here unless the page is mraid...
                // Just set to true because we check in the Load function
                if (!Ready.Task.IsCompleted)
                {
                    if (e.IsSuccess)
                    {
                        Ready.SetResult(true);
                    }
                    else
                    {
                        this.RemoveBadFile();
                        Ready.SetResult(false);
                        Log.Error("Zip file was bad.  Ad can't be played.");
                        return;
                    }
                }
                // Routes the page's MRAID bridge messages through window.external.notify, which
                // surfaces them as ScriptNotify events for WebView_ScriptNotify; pages without
                // window.zenteza are left untouched.
                await UwpWebViewHandle.InvokeScriptAsync(this.Log, this.webView, "if (window.zenteza){window.zenteza.mraidBridge.notifyContainer = function(message){window.external.notify(message);};}");

                // When debugging is on, page errors are reported through notify as "ERR:" messages
                // carrying the URL and line.
                if (WebViewBridge.s_debuggingOn) 
                {
                    var testCode = "window.onerror = function(error, url, line) {window.external.notify( 'ERR:'+error+' url'+url+' Line: '+line);};";
                    await UwpWebViewHandle.InvokeScriptAsync(this.Log, this.webView, testCode);
                }
            }
            catch (Exception exi)
            {
                this.Log?.Error(exi.ToString());
            }
        }

        /// <summary>
        /// Only the "postBundle" entry of PartsReady is handed to the cache controller; errors are
        /// logged and swallowed so the caller can still set Ready to false.
        /// </summary>
        internal void RemoveBadFile()
        {
            try
            {
                if (ad.PartsReady.ContainsKey("postBundle"))
                {
                    InstanceManager.Environemnt[this.adContext.Namespace].CleverCacheController.TryToRemoveBadFileFromCleverCache(ad.PartsReady["postBundle"]);
                }
            }
            catch (Exception exi)
            {
                this.Log.Error(exi.ToString());
            }
        }

        /// <summary>
        /// Returns false at once when the bundle has no web part; otherwise it waits until a
        /// navigation completes.
        /// </summary>
        public virtual async Task<bool> LoadWebView()
        {
            if (!ad.IsWebPartExist())
            {
                Ready.SetResult(false);
                return false;
            }

            return await Ready.Task;
        }

        /// <summary>
        /// Full volume (1.0) is skipped unless overRide is set. Any other value starts five
        /// attempts 300 ms apart, for example 0.5 gives tries at about 0, 0.3, 0.6, 0.9 and 1.2
        /// seconds, since the page's media may appear after load. The script takes its level from
        /// AdConfig.Volume; the argument only decides whether to run.
        /// </summary>
        public void FixHtml5AdVolume(double volume, bool overRide = false)
        {
            try
            {                
                if (volume == 1.0 && !overRide)
                {
                    return;
                }

                Task.Run(async () =>
                {
                    for (int i = 0; i < 5; i++)
                    {
                        await TryToFixHtml5Volume();
                        await Task.Delay(300);
                    }
                });
            }
            catch (Exception exi)
            {
                Log.Error(exi.ToString());
            }
        }

        /// <summary>
        /// Runs the action count times, 300 ms apart, on the thread pool; the first exception ends
        /// the remaining attempts and is logged, and a count of zero runs nothing.
        /// </summary>
        protected void TryAgainNTimes(Action action, int count = 5)
        {
            Task.Run(async () =>
            {
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                        action();
                        await Task.Delay(300);
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            });
        }

        /// <summary>
        /// Does nothing when the context or its configuration is missing; otherwise it builds the
        /// volume script from the configured volume and runs it in the current web view.
        /// </summary>
        async Task TryToFixHtml5Volume()
        {
            try
            {
                var volumeSetting = "";
                if (this.adContext != null  && this.adContext.AdConfig != null)
                {
                    volumeSetting = MiscUtils.GetHtml5VolumeControlJavascript(this.adContext.AdConfig.Volume, Log);
                    await UwpWebViewHandle.InvokeScriptAsync(this.Log, this.webView, volumeSetting);
                }
            }
            catch (Exception exi)
            {
                Log.Error(exi.ToString());
            }
        }

        /// <summary>
        /// Returns only the definition of fixID; callers must append their own fixID calls. For
        /// each element matching the CSS selector, fixID fills in id and name with the given value
        /// only where they are empty or null, so existing ids are kept.
        /// </summary>
        protected string GetInjectAutomationIdMethod()
        {
            return @"
                function fixID(expr, name)
                {
                    var dcloseLinks = document.querySelectorAll(expr);
                    if (dcloseLinks == null)
                    {
                        return;
                    }
                    for (var i = 0; i < dcloseLinks.length; i++)
                    {
                        var dcloseLink = dcloseLinks[i];
                        if (dcloseLink != null && (dcloseLink.id == """" || dcloseLink.id == null)) 
                        { 
                            dcloseLink.id = name;
                        };
                        if (dcloseLink != null && (dcloseLink.name == """" || dcloseLink.name == null)) 
                        { 
                            dcloseLink.name = name;
                        };
                    }
                }
            ";
        }

        /// <summary>
        /// Static, so one switch governs every bridge; it is read each time a navigation completes.
        /// </summary>
        public static bool s_debuggingOn = false;

        internal class DebuggerEventArgs : EventArgs
        {
            public string message;
        }

        /// <summary>
        /// Static event, so subscribers receive debug messages from every bridge instance.
        /// </summary>
        public static event EventHandler<DebuggerEventArgs> DebugMessageEventHandler;

        protected void CheckForDebugMessage(string value)
        {
            Log.Info(String.Format("Got Debug Message {0}", value));
            DebugMessageEventHandler?.Invoke(this, new DebuggerEventArgs() { message = value });
        }

        /// <summary>
        /// Evaluates the page's outerHTML in the most recent bridge's web view and passes the
        /// result to the callback through UwpWebViewHandle.
        /// </summary>
        internal static void GetHtml(Func<string, Task> callback)
        {
            InjectJavaScript("document.documentElement.outerHTML;", callback);
        }

        /// <summary>
        /// Runs on a background task and returns immediately; nothing happens until some bridge has
        /// set s_lastAdContext.
        /// </summary>
        protected static void InjectJavaScript(string javaScript, Func<string, Task> callback = null)
        {
            Task.Run(async () =>
            {
                IDiagnosticLog log = null;
                try
                {
                    if (s_lastAdContext != null)
                    {
                        log = InstanceManager.Environemnt[s_lastAdContext.Namespace].GetLogger<WebViewBridge>();
                        await UwpWebViewHandle.InjectJavaScript(s_lastAdContext, javaScript, log, callback);
                    }
                }
                catch (Exception e)
                {
                    if (log != null)
                    {
                        log.Error(e.ToString());
                    }
                }
            });
        }
    }
}
