/*
 * Hosts an ad web view inside a Page whose root grid holds a focus-forwarding grid beneath the web
 * view; the constructor builds this tree and starts it hidden. Load disposes any previous bridge
 * and creates a new one on the UI thread, attaches it to the web view control, then awaits the
 * bridge's page load. activeView and deactiveView add or remove the publisher's element in the
 * lower grid, while show and hide switch the page's visibility. Pause, resume, key and close
 * requests go to the bridge once one exists. Dispose tears everything down on the UI thread from a
 * background task, then calls the base dispose.
 */
using System;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.System.Display;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using DraleRel.bridge;
using DraleRel.shared.Views;
using DraleRel.utils;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;

namespace DraleRel.adplay
{
    /// <summary>
    /// The page tree is built once in the constructor; webViewBridge stays null until the first
    /// Load and is replaced on each later Load.
    /// </summary>
    internal class WebViewController : AdViewController
    {
        public static string WebViewControllerTag = "WebViewController";
        protected Page page;
        internal UwpWebViewHandle webView;
        protected WebViewBridge webViewBridge;
        private Grid webViewRootGrid;
        private Grid childNoFocusGrid;
        private bool isLoaded = false;
        private IDiagnosticLog Log;

        public WebViewController(AdContext adContext) : base(adContext)
        {
            // The logger is set before createWebView runs, because the constructor's call to hide
            // can reach Log in its catch block.
            Log = InstanceManager.Environemnt[adContext.Namespace].GetLogger<WebViewController>();
            createWebView();
        }

        private void constructPage()
        {
            //create group grid
            webViewRootGrid = new Grid() { Name = "webViewRootGrid" };
            childNoFocusGrid = new Grid() { Name = "childNoFocusGrid" };
            MiscUtils.SetZentezaAutomationID(webViewRootGrid);
            MiscUtils.SetZentezaAutomationID(childNoFocusGrid);
            //create webview
            webView = new UwpWebViewHandle(getAdContext().Namespace);
            // GotFocus bubbles up from children, so focus that lands on this grid or on the
            // publisher view inside it is sent on to the web view.
            childNoFocusGrid.GotFocus += delegate
            {
                try
                {
                    webView.Focus(FocusState.Programmatic);
                }
                catch (Exception exc)
                {
                    Log?.Error(exc.ToString());
                }
            };
            MiscUtils.SetZentezaAutomationID(webView.WebViewControl);
            webViewRootGrid.Children.Add(webView.WebViewControl);
            // A Grid draws later children on top, so inserting this grid at index 0 keeps it, and
            // the publisher view it will hold, beneath the web view control added just before.
            webViewRootGrid.Children.Insert(0, childNoFocusGrid);
        }

        private void createWebView()
        {
            page = new Page() { Name = "WebViewControllerPage"};
            MiscUtils.SetZentezaAutomationID(page);
            constructPage();
            page.Content = webViewRootGrid;
            // hide is async void, so the page is collapsed on the UI thread at some point after
            // this call, not necessarily before the constructor returns.
            this.hide();
        }

        public override void Dispose()
        {
            // Dispose returns at once while the teardown runs on a pool thread and is marshalled
            // to the UI thread; the finally block runs base.Dispose and clears Log even if the UI
            // action throws.
            Task.Run(async () =>
            {
                try
                {
                    await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                    {
                        if (webViewBridge != null)
                        {
                            webViewBridge.Dispose();
                            webViewBridge = null;
                        }
                        // The web view control itself leaves the visual tree through the root
                        // grid's Children.Clear below.
                        webView = null;
                        if (null != webViewRootGrid)
                        {
                            webViewRootGrid.Children.Clear();
                            webViewRootGrid = null;
                        }
                        if (null != childNoFocusGrid)
                        {
                            childNoFocusGrid.Children.Clear();
                            childNoFocusGrid = null;
                        }
                        if (null != page)
                        {
                            page.Content = null;
                            page = null;
                        }
                    });
                }
                catch (Exception ex)
                {
                    Log.Error(ex.ToString());
                }
                finally
                {
                    base.Dispose();
                    Log = null;
                }
            });
        }

        protected async override void show()
        {
            try
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(async () =>
                {
                    if (null != page)
                    {
                        page.Visibility = Visibility.Visible;
                        // Only the legacy bridge type has its sounds turned back on when the page
                        // is shown.
                        if (webViewBridge is LegacyWebViewBridge legacyWebViewBridge)
                        {
                            await legacyWebViewBridge.TurnSoundsOn();
                        }
                    }
                });
            }
            catch (Exception exc)
            {
                Log.Error(string.Format("WebViewController show() {0}", exc.ToString()));
            }
        }

        protected override bool deactiveView()
        {
            // The method returns true straight away; the removal is queued on the UI thread and
            // happens after it returns.
            Task.Run(async () =>
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    try
                    {
                        var publisherUIElement = getAdContext().PublisherView;
                        if (publisherUIElement != null)
                        {
                            childNoFocusGrid.Children.Remove(publisherUIElement);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }
                });
            });
            return true;
        }

        protected override bool activeView()
        {
            Task.Run(async () =>
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    try
                    {
                        var publisherUIElement = getAdContext().PublisherView;
                        if (publisherUIElement != null)
                        {
                            // Index 0 places the publisher view below any other children of the
                            // lower grid, and that grid already sits under the web view, so the ad
                            // is drawn over the publisher's content.
                            childNoFocusGrid.Children.Insert(0, publisherUIElement);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.ToString());
                    }
                });
            });
            return true;
        }

        protected override async void hide()
        {
            try
            {
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    if (null != page)
                    {
                        page.Visibility = Visibility.Collapsed;
                    }
                });
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
            }
        }

        public override Task<bool> GetCompletionTask()
        {
            // This needs a prior Load, because webViewBridge is null until then.
            return webViewBridge.Ready.Task;
        }

        public override string Tag()
        {
            return WebViewControllerTag;
        }

        public override UIElement GetView()
        {
            return page;
        }

        public override bool IsNeedReload()
        {
            return isLoaded;
        }

        public override bool Pause()
        {
            if (webViewBridge != null)
            {
                // When no bridge exists the call does nothing, yet it still reports true, as
                // ContinuePlay does.
                webViewBridge.Pause();
            }
            return true;
        }

        public override bool ContinuePlay()
        {
            if (webViewBridge != null)
            {
                webViewBridge.ContinuePlay();
            }
            return true;
        }

        public async override Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            try
            {
                // The old bridge is disposed and the new one is wired to the control on the UI
                // thread, since both touch the XAML web view; the load itself is awaited after
                // that call.
                await MiscUtils.ExecuteActionInUIThreadAsync(() =>
                {
                    if (webViewBridge != null)
                    {
                        webViewBridge.Dispose();
                    }
                    webViewBridge = WebViewBridge.create(getAdContext(), ad);
                    webViewBridge.setWebView(webView.WebViewControl);
                });
                return await webViewBridge.LoadWebView();
            }
            catch (Exception exc)
            {
                // An exception from the setup or from the load ends here, so the caller gets false
                // instead of an exception.
                webViewBridge.RemoveBadFile();
                Log?.Error(exc.ToString());
                return false;
            }
        }

        public async override Task<bool> RequestClose()
        {
            if (webViewBridge != null)
            {
                // The bridge's answer decides whether the close goes ahead; with no bridge the
                // close is always allowed.
                return await webViewBridge.BackButtonPressed();
            }
            return true;
        }

        internal void HandleKeyEvent(int key)
        {
            // Key codes are dropped until a Load has created a bridge.
            if (webViewBridge != null)
            {
                webViewBridge.HandleKeyEvent(key);
            }
        }
    }
}
