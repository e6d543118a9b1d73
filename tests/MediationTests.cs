/*
 * Tests header bidding through the mediation super token and bid markup on placement HB-0006. A
 * token must be buildable both before and after the SDK starts and must fit the requested length.
 * The test server turns a token into markup, which the SDK loads, plays and ends. Each malformed
 * markup case must be refused by load, playable and play.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace DraleRel.Tests
{
    public class MediationTests
    {
        [Fact]
        public async Task SuperTokenIsBuiltBeforeAndAfterInitWithinItsCap()
        {
            AdFactory2.DisposeInstance();
            // Disposing the instance first means this token is built with no SDK initialised.
            Assert.False(string.IsNullOrEmpty(await ZentezaAd.GetMediationSuperTokenBeforeInitialization(10240)));
            var (ad, _) = await SdkHost.StartAsync();
            string token = ad.Controller.GetMediationSuperToken("HB-0006", 10240);
            Assert.False(string.IsNullOrEmpty(token));
            // A cap of 16 must bound the token length even though the full token is longer.
            Assert.True(ad.Controller.GetMediationSuperToken("HB-0006", 16).Length <= 16);
        }

        [Fact]
        public async Task MarkupFromTheBidLoadsAndPlays()
        {
            var (ad, _) = await SdkHost.StartAsync();
            // The server builds markup from a real token, as a bidder would return it.
            string markup = SdkHost.Server.MediationMarkup(SdkHost.AppId, "HB-0006", ad.Controller.GetMediationSuperToken("HB-0006", 10240));
            Assert.True(ad.LoadMediatedAd("HB-0006", markup));
            await SdkHost.WaitForAsync(() => ad.IsMediatedAdPlayable("HB-0006", markup));
            Assert.True(ad.IsMediatedAdPlayable("HB-0006", markup));

            var ended = new TaskCompletionSource<AdEndEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            ad.OnAdEnd += (s, e) => ended.TrySetResult(e);
            Assert.StartsWith("HB-0006", await ad.PlayMediatedAd("HB-0006", new AdConfig(), markup));
            (await SdkHost.FindAdPageAsync()).RaiseScriptNotify("mraid://close");
            // Assert.Same shows that the end event arrived before the ten-second delay won.
            Assert.Same(ended.Task, await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            Assert.Equal("HB-0006", ended.Task.Result.Placement);
        }

        [Theory]
        [InlineData("not json")]
        [InlineData("{\"version\":3,\"adunit\":\"x\"}")]
        [InlineData("{\"version\":2,\"adunit\":\"bm90IGd6aXA=\"}")]
        public async Task MalformedMarkupIsRefused(string markup)
        {
            var (ad, _) = await SdkHost.StartAsync();
            Assert.False(ad.LoadMediatedAd("HB-0006", markup));
            Assert.False(ad.IsMediatedAdPlayable("HB-0006", markup));
            Assert.True(string.IsNullOrEmpty(await ad.PlayMediatedAd("HB-0006", new AdConfig(), markup)));
        }
    }
}
