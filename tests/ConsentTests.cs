/*
 * Tests how consent choices are kept and sent to the ad server: GDPR decision and message version,
 * CCPA status and the COPPA flag. Values set before SdkHost.StartAsync runs again must still be
 * reported after it and must appear in the JSON body of the next /ads request. Another test
 * answers the consent dialog that appears before a video when the server marks the country as
 * data-protected. The last tests check how unknown or timed-out decisions read back, and that view
 * counts from a flex ad go out in the next request.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DraleRel.Tests
{
    public class ConsentTests
    {
        /// <summary>The body of the first /ads request sent after loading the placement.</summary>
        private static async Task<string> NextAdsRequestAsync(ZentezaAd ad)
        {
            int seen = SdkHost.Server.Requests.Length;
            ad.LoadAd("DEFAULT-0001");
            AdServer.ReceivedRequest request = null;
            await SdkHost.WaitForAsync(() => (request = SdkHost.Server.Requests.Skip(seen).FirstOrDefault(r => r.Path == "/ads")) != null);
            return request?.Body;
        }

        [Fact]
        public async Task ConsentSurvivesARestartAndGoesOutWithRequests()
        {
            var (ad, _) = await SdkHost.StartAsync();
            ad.Controller.UpdateConsentStatus(ConsentDecision.ZentezaConsentDenied, "5");
            AdFactory.UpdateCcpaStatus(CcpaConsentStatus.OptedOut);
            AdFactory.UpdateCoppaStatus(true);

            (ad, _) = await SdkHost.StartAsync();
            Assert.Equal(ConsentDecision.ZentezaConsentDenied, ad.Controller.GetCurrentConsentStatus());
            Assert.Equal("5", ad.Controller.GetConsentMessageVersion());
            Assert.Equal(CcpaConsentStatus.OptedOut, AdFactory.GetCcpaStatus());
            Assert.True(AdFactory.GetCoppaStatus());

            string body = await NextAdsRequestAsync(ad);
            // A denied decision is sent as "opted_out" in the request body.
            Assert.Contains("\"consent_status\":\"opted_out\"", body);
            Assert.Contains("\"consent_message_version\":\"5\"", body);
            Assert.Contains("\"ccpa\":{\"status\":\"opted_out\"}", body);
            Assert.Contains("\"is_coppa\":true", body);

            // Changing each value again afterwards shows that the stored values are not fixed.
            ad.Controller.UpdateConsentStatus(ConsentDecision.ZentezaConsentAccepted, "6");
            AdFactory.UpdateCcpaStatus(CcpaConsentStatus.OptedIn);
            AdFactory.UpdateCoppaStatus(false);
            Assert.Equal(ConsentDecision.ZentezaConsentAccepted, ad.Controller.GetCurrentConsentStatus());
            Assert.Equal(CcpaConsentStatus.OptedIn, AdFactory.GetCcpaStatus());
        }

        [Fact]
        public async Task ConsentDialogAsksBeforeAVideoAndKeepsTheAnswer()
        {
            SdkHost.Server.DataProtectedCountry = true;
            string asked = null;
            // Stands in for the user by pressing the secondary button and recording its label.
            EventHandler<Windows.UI.Xaml.Controls.ContentDialog> user = (s, dialog) =>
            {
                asked = dialog.SecondaryButtonText;
                dialog.Answer(Windows.UI.Xaml.Controls.ContentDialogResult.Secondary);
            };
            Windows.UI.Xaml.Controls.ContentDialog.Shown += user;
            try
            {
                var (ad, _) = await SdkHost.StartAsync();
                // The undefined value 99 reads back as null, as the last consent test shows, so
                // the SDK has no decision and must ask before the video.
                ad.Controller.UpdateConsentStatus((ConsentDecision)99, "1");
                await SdkHost.LoadAsync(ad, "REWARDED-0002");
                Assert.StartsWith("REWARDED-0002", await ad.PlayAdAsync(new AdConfig(), "REWARDED-0002"));
                Assert.Equal("Deny", asked);
                // Pressing the "Deny" button is stored as a denied decision.
                Assert.Equal(ConsentDecision.ZentezaConsentDenied, ad.Controller.GetCurrentConsentStatus());
                await Task.Delay(1500);
                (await SdkHost.FindAdPageAsync())?.RaiseScriptNotify("close");
                await Task.Delay(1000);
            }
            finally
            {
                Windows.UI.Xaml.Controls.ContentDialog.Shown -= user;
                SdkHost.Server.DataProtectedCountry = false;
            }
        }

        [Fact]
        public async Task UnknownOrTimedOutDecisions()
        {
            var (ad, _) = await SdkHost.StartAsync();
            ad.Controller.UpdateConsentStatus(ConsentDecision.ZentezaDeniedByTimeout, "7");
            // A decision denied by timeout reads back as a plain denial.
            Assert.Equal(ConsentDecision.ZentezaConsentDenied, ad.Controller.GetCurrentConsentStatus());
            ad.Controller.UpdateConsentStatus((ConsentDecision)99, "8");
            Assert.Null(ad.Controller.GetCurrentConsentStatus());
        }

        [Fact]
        public async Task ViewsCountedBySdkVisionGoOutWithRequests()
        {
            var (ad, _) = await SdkHost.StartAsync();
            await SdkHost.LoadAsync(ad, "FLEX-0003");
            var ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            ad.OnAdEnd += (s, e) => ended.TrySetResult(true);
            await ad.PlayAdAsync(new AdConfig(), "FLEX-0003");
            // A close time of one second is set after play begins, so the flex view closes by
            // itself. The end is awaited for at most ten seconds.
            ad.SetFlexViewCloseTimeInSec("FLEX-0003", 1);
            await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(10)));
            string body = await NextAdsRequestAsync(ad);
            // The next /ads request carries the recorded view in its vision aggregate, along with
            // the campaign and advertiser ids.
            Assert.Contains("\"vision\":{\"aggregate\":[{\"window\":1", body);
            Assert.Contains("\"campaign_id\":\"campaign-FLEX-0003\"", body);
            Assert.Contains("\"advertiser_id\":\"test_app\"", body);
        }
    }
}
