/*
 * Integration tests for the banner and MREC control, placed in the window's root Grid as app XAML
 * would place it. Each test counts the control's OnAdStart and OnAdEnd events and polls them with
 * SdkHost.WaitForAsync, because ads start and end asynchronously. Tests that dispose the
 * AdFactory2 instance check the control with no SDK started beforehand. Tests that call
 * SdkHost.StartAsync rely on a running SDK and the test ad server.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraleRel.shared.Models.SkinnyBanners;
using DraleRel.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace DraleRel.Tests
{
    public class BannerTests
    {
        /// <summary>Places a banner control in the page, as the app's XAML would, and counts its ad starts and ends.</summary>
        private static (ZentezaAdControl control, Func<int> starts, Func<int> ends) PlaceControl(string placement, double width, double height)
        {
            var control = new ZentezaAdControl
            {
                AppID = SdkHost.AppId, ApiEndpoint = SdkHost.Endpoint.ToString(), Placement = placement, IsBannerAd = true, Width = width, Height = height,
            };
            int starts = 0, ends = 0;
            // Interlocked keeps the increments atomic if the events fire on different threads.
            control.OnAdStart += (s, e) => Interlocked.Increment(ref starts);
            control.OnAdEnd += (s, e) => Interlocked.Increment(ref ends);
            ((Grid)Window.Current.Content).Children.Add(control);
            // The control stays in the visual tree until the caller removes it, so each test
            // removes it when it finishes.
            return (control, () => starts, () => ends);
        }

        [Fact]
        public async Task XamlBannerWithAutoRunStartsTheSdkAndPlays()
        {
            // Disposing the shared instance first makes the control's AutoRun path start the SDK
            // itself, which OnInitCompleted then reports.
            AdFactory2.DisposeInstance();
            ConfigEventArgs init = null;
            var control = new ZentezaAdControl
            {
                AppID = SdkHost.AppId, ApiEndpoint = SdkHost.Endpoint.ToString(), Placement = "BANNER-0004", IsBannerAd = true, AutoRun = true, Width = 320, Height = 50,
            };
            int starts = 0, ends = 0;
            control.OnInitCompleted += (s, e) => init = e;
            control.OnAdStart += (s, e) => Interlocked.Increment(ref starts);
            control.OnAdEnd += (s, e) => Interlocked.Increment(ref ends);
            ((Grid)Window.Current.Content).Children.Add(control);
            await SdkHost.WaitForAsync(() => starts >= 1, 20);
            // By the first start, initialisation has completed and the control has content to
            // show.
            Assert.True(init?.Initialized);
            Assert.NotNull(control.Content);
            // A second start with no further call shows that the banner refreshed on its own.
            await SdkHost.WaitForAsync(() => starts >= 2);
            Assert.Equal(2, starts);

            control.StopBannerAd();
            await SdkHost.WaitForAsync(() => ends >= 2);
            Assert.Equal(2, ends);
            // After stopping, both plays have ended and the control's content is cleared.
            Assert.Null(control.Content);
            ((Grid)Window.Current.Content).Children.Remove(control);
        }

        [Fact]
        public async Task BannerPlaysRefreshesAndStops()
        {
            await SdkHost.StartAsync();
            var (control, starts, ends) = PlaceControl("BANNER-0004", 320, 50);
            control.LoadAndPlayBannerAd("BANNER-0004", ZentezaBannerSizes.Banner_320x50);
            // The test makes one LoadAndPlayBannerAd call, so a count of two starts proves a
            // refresh.
            await SdkHost.WaitForAsync(() => starts() >= 2);
            Assert.Equal(2, starts());

            control.StopBannerAd();
            await SdkHost.WaitForAsync(() => ends() >= 2);
            // Starts are sampled after stopping, and the count must stay the same for 1.5 seconds,
            // which shows no refresh is still running.
            int shown = starts();
            await Task.Delay(1500);
            Assert.Equal(shown, starts());
            ((Grid)Window.Current.Content).Children.Remove(control);
        }

        [Fact]
        public async Task MrecLoadsThenPlaysOnceWhenRefreshIsDisabled()
        {
            await SdkHost.StartAsync(config: new DraleRelConfig { DisableBannerRefresh = true });
            try
            {
                var (control, starts, _) = PlaceControl("MREC-0005", 300, 250);
                control.LoadMrecAd("MREC-0005");
                await SdkHost.WaitForAsync(() => control.IsAdPlayable());
                // Loading alone makes the ad playable but must not start it.
                Assert.Equal(0, starts());
                control.PlayMrecAd("MREC-0005");
                await SdkHost.WaitForAsync(() => starts() >= 1);
                await Task.Delay(2500);
                // With refresh disabled, the count is still exactly one after 2.5 seconds.
                Assert.Equal(1, starts());
                control.StopBannerAd();
                ((Grid)Window.Current.Content).Children.Remove(control);
            }
            finally
            {
                // The flag is static, so it is cleared even if an assertion fails, keeping later
                // tests from inheriting disabled refresh.
                SkinnyBannerStateMachine.PublisherDisabledRefresh = false;
            }
        }

        [Fact]
        public async Task BannerWithoutTheSdkDoesNotPlay()
        {
            AdFactory2.DisposeInstance();
            // No AppID or endpoint is set, and the SDK instance was disposed, so every call below
            // runs without an initialised SDK.
            var control = new ZentezaAdControl { Placement = "BANNER-0004", IsBannerAd = true };
            bool started = false;
            control.OnAdStart += (s, e) => started = true;
            control.LoadBannerAd("BANNER-0004", ZentezaBannerSizes.Banner_320x50);
            control.PlayBannerAd("BANNER-0004", ZentezaBannerSizes.Banner_320x50);
            // Called off the test's synchronization context, as the app's own code calls it, so an
            // error that escapes the control ends the process.
            await Task.Run(() => control.LoadAndPlayBannerAd("BANNER-0004", ZentezaBannerSizes.Banner_320x50));
            await Task.Delay(500);
            // The half-second delay gives any asynchronous play a chance to show up before the
            // assertions check that none happened.
            Assert.False(control.IsAdPlayable());
            Assert.False(started);
            Assert.False(AdFactory.IsInitialized());
        }
    }
}
