/*
 * End-to-end tests of the ad SDK. Each test starts a fresh instance through SdkHost, loads
 * placements until they report playable, and then plays them. Tests close an ad by raising a
 * script notification on its web view, as the ad page would. PlayAsync is the shared play step: it
 * subscribes to OnAdEnd for one placement, starts playback, runs the test's in-play actions, and
 * waits for that end event. The popup test changes static display settings and restores them in a
 * finally block, so later tests see legacy display.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.Views.AdDisplays;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    public class PlayTests
    {
        [Fact]
        public async Task LoadedAdPlaysToItsEndAndIsReported()
        {
            var (ad, _) = await SdkHost.StartAsync();
            await SdkHost.LoadAsync(ad, "DEFAULT-0001");
            Assert.Contains(SdkHost.Server.Requests, r => r.Path.StartsWith("/files/DEFAULT-0001") && r.Path.EndsWith(".zip"));

            // RunContinuationsAsynchronously keeps the test's continuation from running inline on
            // the thread that raises the SDK event. The handler is attached before playback so the
            // start event cannot be missed.
            var started = new TaskCompletionSource<AdEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            ad.OnAdStart += (s, e) => started.TrySetResult(e);
            var ended = await PlayAsync(ad, "DEFAULT-0001", async () =>
            {
                WebView page = await SdkHost.FindAdPageAsync();
                Assert.Equal("ms-local-stream://tag/index.html", page?.Source?.ToString());
                // This notification closes the ad page, which should lead to OnAdEnd and complete
                // the wait inside PlayAsync.
                page.RaiseScriptNotify("mraid://close");
            });
            Assert.Equal("DEFAULT-0001", (await started.Task).Placement);
            Assert.False(ended.CallToActionClicked);

            // The report request can arrive after the end event, so the test polls for it. It
            // matches the request by the ended ad's Id in the body.
            Func<bool> reported = () => SdkHost.Server.Requests.Any(r => r.Path == "/report_ad" && r.Body.Contains(ended.Id));
            await SdkHost.WaitForAsync(reported);
            // WaitForAsync returns quietly on timeout, so the condition is asserted again here.
            Assert.True(reported());
        }

        [Fact]
        public async Task CacheGivesUpTheLeastRecentlyUsedFileFirst()
        {
            await SdkHost.StartAsync();
            var cache = new DraleRel.shared.Models.CleverCache.CleverCacheDatabase(AdFactory2.k_sdkNamespace);
            await cache.Initialize();
            await cache.SaveRecord(new DraleRel.shared.Models.CleverCache.CleverCacheDataRow { Url = "http://cache.test/recent", CacheFileName = "recent.bin", LastUsed = new DateTime(2001, 1, 1), DateCreated = DateTime.UtcNow });
            // This row is saved second but has the earlier LastUsed (2000 against 2001). Removal
            // order therefore follows LastUsed, not insertion order.
            await cache.SaveRecord(new DraleRel.shared.Models.CleverCache.CleverCacheDataRow { Url = "http://cache.test/oldest", CacheFileName = "oldest.bin", LastUsed = new DateTime(2000, 1, 1), DateCreated = DateTime.UtcNow });
            Assert.Equal("oldest.bin", await cache.RemoveOldestRecord());
            Assert.Equal("recent.bin", await cache.RemoveOldestRecord());
        }

        /// <summary>
        /// Fails the calling test if PlayAdAsync returns a value not starting with the placement,
        /// or if no matching OnAdEnd arrives within 10 seconds of whilePlaying finishing. Passing
        /// withConfig false sends a null config.
        /// </summary>
        private static async Task<AdEndEventArgs> PlayAsync(ZentezaAd ad, string placement, Func<Task> whilePlaying, bool withConfig = true)
        {
            var ended = new TaskCompletionSource<AdEndEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before PlayAdAsync so a quick end is still caught. The placement filter
            // ignores ends from other ads.
            ad.OnAdEnd += (s, e) => { if (e.Placement == placement) ended.TrySetResult(e); };
            Assert.StartsWith(placement, await ad.PlayAdAsync(withConfig ? new AdConfig() : null, placement));
            await whilePlaying();
            // If the 10-second delay wins WhenAny, the task returned is not ended.Task and
            // Assert.Same fails.
            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            return ended.Task.Result;
        }

        [Fact]
        public async Task VideoAdPlaysAndItsEndCardCloses()
        {
            var (ad, _) = await SdkHost.StartAsync();
            await SdkHost.LoadAsync(ad, "REWARDED-0002");
            Assert.Contains(SdkHost.Server.Requests, r => r.Path.StartsWith("/files/REWARDED-0002") && r.Path.EndsWith(".mp4"));
            // The stand-in video lasts a second; the end card then waits for its close button.
            var end = await PlayAsync(ad, "REWARDED-0002", async () =>
            {
                await Task.Delay(1500);
                (await SdkHost.FindAdPageAsync()).RaiseScriptNotify("close");
            });
            Assert.False(end.CallToActionClicked);
        }

        [Fact]
        public async Task OnlyFlexViewAdsClosedByThePublisher()
        {
            var (ad, _) = await SdkHost.StartAsync();
            await SdkHost.LoadAsync(ad, "FLEX-0003");
            await SdkHost.LoadAsync(ad, "DEFAULT-0001");
            // Both placements are loaded, and the flex placement's manager key appears in the
            // SDK's content dump.
            Assert.Contains("adManager_FLEX-0003", ad.DumpContent());

            // A full-screen ad (no config: the app's whole content) is not a flex view: CloseFlexViewAd
            // leaves it playing until its page closes it, and no other ad plays on top of it.
            bool endedEarly = false;
            await PlayAsync(ad, "DEFAULT-0001", async () =>
            {
                // Any OnAdEnd during this window, for any placement, sets the flag.
                ad.OnAdEnd += (s, e) => endedEarly = true;
                ad.CloseFlexViewAd("DEFAULT-0001");
                // A second play request while the full-screen ad is showing returns null or empty.
                Assert.True(string.IsNullOrEmpty(await ad.PlayAdAsync(new AdConfig(), "FLEX-0003")));
                await Task.Delay(1000);
                Assert.False(endedEarly);
                (await SdkHost.FindAdPageAsync()).RaiseScriptNotify("mraid://close");
            }, withConfig: false);

            // With a one-second close time, WatchedDuration should reach about a second. The 0.9
            // bound leaves room for timer slack.
            var flexEnd = await PlayAsync(ad, "FLEX-0003", async () => ad.SetFlexViewCloseTimeInSec("FLEX-0003", 1));
            Assert.True(flexEnd.WatchedDuration >= TimeSpan.FromSeconds(0.9));
        }

        [Fact]
        public async Task PopupDisplayMethodShowsTheAdInAPopupAtTheHostsOffsets()
        {
            var (ad, _) = await SdkHost.StartAsync();
            await SdkHost.LoadAsync(ad, "DEFAULT-0001");
            // These are static settings, so the finally block resets them for other tests.
            AdFactory.SetMethodOfDisplayingAds(DisplayAdMethod.ShowInPopup);
            PopupAdDisplaySettings.XOffset = 40;
            PopupAdDisplaySettings.YOffset = 25;
            try
            {
                Assert.Equal(DisplayAdMethod.ShowInPopup, AdFactory.GetMethodOfDisplayingAds());
                await PlayAsync(ad, "DEFAULT-0001", async () =>
                {
                    // Exactly one popup must be open, the one showing the ad.
                    var popup = Assert.Single(Windows.UI.Xaml.Media.VisualTreeHelper.GetOpenPopups(Windows.UI.Xaml.Window.Current));
                    // The window is 1280 by 720; the popup fills what the offsets leave.
                    Assert.Equal((40d, 25d, 1240d, 695d), (popup.HorizontalOffset, popup.VerticalOffset, popup.Width, popup.Height));
                    (await SdkHost.FindAdPageAsync()).RaiseScriptNotify("mraid://close");
                });
                // Gives the SDK time to remove the popup after the end event.
                await Task.Delay(500);
                Assert.Empty(Windows.UI.Xaml.Media.VisualTreeHelper.GetOpenPopups(Windows.UI.Xaml.Window.Current));
            }
            finally
            {
                AdFactory.SetMethodOfDisplayingAds(DisplayAdMethod.Legacy);
                PopupAdDisplaySettings.XOffset = PopupAdDisplaySettings.YOffset = 0;
            }
        }

        [Fact]
        public async Task UnlistedOrUnloadedPlacementsDoNotPlay()
        {
            var (ad, _) = await SdkHost.StartAsync();
            // A placement the server never listed is not playable.
            Assert.False(ad.IsAdPlayable("UNKNOWN-9999"));
            Assert.True(string.IsNullOrEmpty(await ad.PlayAdAsync(new AdConfig(), "UNKNOWN-9999")));
            // A listed placement that was never loaded is not playable either, and PlayAdAsync
            // returns null or empty.
            Assert.False(ad.IsAdPlayable("REWARDED-0002"));
            Assert.True(string.IsNullOrEmpty(await ad.PlayAdAsync(new AdConfig(), "REWARDED-0002")));
        }
    }
}
