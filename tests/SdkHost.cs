// Test helper: the host's part (XAML application, window, app-data folder) and one ad-server
// stand-in shared by the tests, which run one at a time because the SDK is a process singleton.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdServer;
using DraleRel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleRel.Tests
{
    internal static class SdkHost
    {
        internal const string AppId = "test_app";
        internal static readonly LocalAdServer Server = new LocalAdServer();
        internal static readonly Uri Endpoint;

        static SdkHost()
        {
            Environment.SetEnvironmentVariable("DRALEREL_APPDATA", Path.Combine(Path.GetTempPath(), "drale-tests-" + Guid.NewGuid().ToString("N")));
            Application.Current = new Application();
            Window.Current.Content = new Grid();
            Window.Current.Activate();
            Server.AddApp(AppId, new PlacementInfo("DEFAULT-0001"), new PlacementInfo("REWARDED-0002") { Incentivized = true, AdType = "zenteza_local" },
                new PlacementInfo("FLEX-0003") { Format = "flexview" },
                new PlacementInfo("BANNER-0004") { Format = "banner", RefreshSeconds = 1 },
                new PlacementInfo("MREC-0005") { Format = "mrec", RefreshSeconds = 1 },
                new PlacementInfo("HB-0006") { HeaderBidding = true });
            Endpoint = Server.Start();
        }

        /// <summary>
        /// Starts the SDK for appId against the stand-in and waits for OnInitCompleted. The SDK can
        /// raise it before a handler added after GetInstance is in place; then it starts again.
        /// </summary>
        internal static async Task<(ZentezaAd ad, ConfigEventArgs init)> StartAsync(string appId = AppId, DraleRelConfig config = null)
        {
            for (int attempt = 0; ; attempt++)
            {
                // Lets the last start's background work (database open, request queue recovery, ad
                // removal) finish before its environment is dropped, as an app's process would.
                await Task.Delay(500);
                AdFactory2.DisposeInstance();
                var completed = new TaskCompletionSource<ConfigEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
                config ??= new DraleRelConfig();
                config.ApiEndpoint = Endpoint;
                ZentezaAd ad = AdFactory.GetInstance(appId, config);
                ad.OnInitCompleted += (s, e) => completed.TrySetResult(e);
                var first = await Task.WhenAny(completed.Task, Task.Delay(TimeSpan.FromSeconds(15)));
                if (first == completed.Task) return (ad, completed.Task.Result);
                Assert.True(attempt < 2, "OnInitCompleted was not raised");
            }
        }

        /// <summary>Polls condition until it holds or the time runs out.</summary>
        internal static async Task WaitForAsync(Func<bool> condition, double seconds = 10)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && !condition();)
                await Task.Delay(100);
        }

        /// <summary>Loads a placement and waits until the SDK reports it playable.</summary>
        internal static async Task LoadAsync(ZentezaAd ad, string placement)
        {
            ad.LoadAd(placement);
            await WaitForAsync(() => ad.IsAdPlayable(placement), 30);
            Assert.True(ad.IsAdPlayable(placement), placement + " did not become playable");
        }

        /// <summary>The web view showing the ad page, once it has navigated (the user's view of the ad).</summary>
        internal static async Task<WebView> FindAdPageAsync()
        {
            WebView Find(DependencyObject e)
            {
                if (e is WebView w && w.Source != null) return w;
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(e); i++)
                    if (Find(VisualTreeHelper.GetChild(e, i)) is WebView found) return found;
                return null;
            }
            WebView page = null;
            await WaitForAsync(() => (page = new List<DependencyObject>(VisualTreeHelper.GetOpenPopups(Window.Current)) { Window.Current.Content }
                .Select(Find).FirstOrDefault(found => found != null)) != null);
            return page;
        }
    }
}
