using System;
using System.Linq;
using System.Threading.Tasks;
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

            var ended = new TaskCompletionSource<AdEndEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            bool started = false;
            ad.OnAdStart += (s, e) => started = true;
            ad.OnAdEnd += (s, e) => ended.TrySetResult(e);
            string played = await ad.PlayAdAsync(new AdConfig(), "DEFAULT-0001");
            Assert.StartsWith("DEFAULT-0001", played);
            Assert.True(started);

            WebView page = await SdkHost.FindAdPageAsync();
            Assert.Equal("ms-local-stream://tag/index.html", page?.Source?.ToString());
            page.RaiseScriptNotify("mraid://close");
            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal("DEFAULT-0001", ended.Task.Result.Placement);
            Assert.False(ended.Task.Result.CallToActionClicked);

            for (var end = DateTime.Now.AddSeconds(10); DateTime.Now < end && !SdkHost.Server.Requests.Any(r => r.Path == "/report_ad"); )
                await Task.Delay(100);
            Assert.Contains(SdkHost.Server.Requests, r => r.Path == "/report_ad" && r.Body.Contains("campaign-DEFAULT-0001"));
        }

        [Fact]
        public async Task UnlistedOrUnloadedPlacementsDoNotPlay()
        {
            var (ad, _) = await SdkHost.StartAsync();
            Assert.False(ad.IsAdPlayable("UNKNOWN-9999"));
            Assert.True(string.IsNullOrEmpty(await ad.PlayAdAsync(new AdConfig(), "UNKNOWN-9999")));
            Assert.False(ad.IsAdPlayable("REWARDED-0002"));
            Assert.True(string.IsNullOrEmpty(await ad.PlayAdAsync(new AdConfig(), "REWARDED-0002")));
        }
    }
}
