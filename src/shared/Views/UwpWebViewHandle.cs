/*
 * Hosts a transparent WebView for ad HTML and provides static helpers that act on web views.
 * FindWebView reaches the ad's handle through the ad context's container and its view-controller
 * table. InvokeScriptAsync and InjectJavaScript both run script through eval on the UI thread: the
 * first returns the result string, and the second passes it to a callback. IsPointerInsideWebView
 * hit-tests the pointer against a web view's rendered rectangle.
 */
using System;
using System.Threading.Tasks;

using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using DraleRel.adplay;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI;
using WindowsRuntimeSystemExtensions = System.WindowsRuntimeSystemExtensions;
namespace DraleRel.shared.Views
{
    class UwpWebViewHandle : LoggableBase<UwpWebViewHandle>
    {
        internal WebView WebViewControl { get; private set; }

        /// <summary>
        /// The nameSpace argument only goes to the logging base. The WebView is created here, and
        /// XAML controls must be created on the UI thread, so construction must happen there.
        /// </summary>
        public UwpWebViewHandle(string nameSpace) : base(nameSpace)
        {

            WebViewControl = new WebView
            {
                Name = "webView",
                Visibility = Visibility.Visible,
                DefaultBackgroundColor = Colors.Transparent
            };

        }

        internal void Focus(FocusState focusState)
        {
            WebViewControl.Focus(focusState);
        }

        public static UwpWebViewHandle FindWebView(AdContext adContext, IDiagnosticLog log = null)
        {
            try
            {
                // Any exception from the cast or the lookup is logged when a log is given and
                // becomes a null result.
                var viewController = ((AdViewContainer) adContext.APIMediator.SDKInterface)
                    .viewControllers[WebViewController.WebViewControllerTag];

                // A controller under the tag that is not a WebViewController also yields null.
                return viewController is WebViewController wvc ? wvc.webView : null;
            }
            catch (Exception e)
            {
                log?.Error(e.ToString());
            }

            return null;
        }

        internal static bool IsPointerInsideWebView(out Point p, WebView webView)
        {
            var pointer = Window.Current.CoreWindow.PointerPosition;
            var bounds = Window.Current.Bounds;
            p = new Point(pointer.X - bounds.X, pointer.Y - bounds.Y);
            var transform = webView.TransformToVisual(Window.Current.Content);
            // Mapping the view's origin into root-content coordinates gives its top-left corner.
            // The edges count as inside, so with origin (100, 50) and size 300 x 250, a pointer at
            // (400, 300) is inside.
            var point = transform.TransformPoint(new Point(0, 0));

            return p.X >= point.X && p.X <= point.X + webView.ActualWidth && p.Y >= point.Y &&
                   p.Y <= point.Y + webView.ActualHeight;
        }

        public static async Task<string> InvokeScriptAsync(IDiagnosticLog Log, WebView webView, string jsCommand)
        {
            // Stays empty when webView is null or the script throws, so callers get an empty
            // string on those paths.
            var result = string.Empty;

            if (webView != null)
            {
                    await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                    {
                        try
                        {
                            result = await WindowsRuntimeSystemExtensions.AsTask( webView.InvokeScriptAsync("eval", new[]{jsCommand}));
                        }
                        catch (Exception e)
                        {
                            Log.Error("InvokeScriptAsync : JSCommand {0} With exception.", jsCommand, e);
                        }

                    });
                }

            return result;
        }

        internal static async Task InjectJavaScript(AdContext lastAdContext, string javaScript, IDiagnosticLog log, Func<string, Task> callback = null)
        {
            string html = null;
            WebView webView = null;

            var dispatcher = CoreApplication.MainView.CoreWindow.Dispatcher;

            // The dispatcher handler is a void-returning delegate, so this await finishes when the
            // lambda first yields, not when the script has run. The result reaches the caller only
            // through callback.
            await dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
                {
                    try
                    {
                        webView = UwpWebViewHandle.FindWebView(lastAdContext)?.WebViewControl;
                        if (webView == null)
                        {
                            log.Error("Couldn't get WebView to inject JavaScript!");
                            html = "Couldn't find WebView.  Are you playing the html portion of an Ad?";

                            if (callback != null) await callback(html);
                        }
                        else
                        {
                            html = await webView.InvokeScriptAsync("eval", new[] { javaScript });

                            if (callback != null) await callback(html);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error(e.ToString());
                    }
                }
            );
        }
    }
}
