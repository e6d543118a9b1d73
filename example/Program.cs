/*
 * Example host: does a UWP app's part (application object, window, the user's tap on the ad's
 * close button) and calls the SDK's public entry points against the local ad-server stand-in.
 *   dotnet run --project example [-- APP_ID] [--verbose]
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraleRel;
using DraleRel.UI;
using DraleRel.shared.Views.AdDisplays;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

internal static partial class Program
{
    // The app's own page, where it places its banner controls.
    private static readonly Grid s_page = new Grid();

    private static void Main(string[] args)
    {
        bool verbose = args.Contains("--verbose");
        string appId = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "example_app";
        Application.Current = new Application();
        Window.Current.Content = s_page;
        Window.Current.Activate();

        using var server = new AdServer.LocalAdServer();
        server.AddApp("example_app",
            new AdServer.PlacementInfo("DEFAULT-0001"),
            new AdServer.PlacementInfo("REWARDED-0002") { Incentivized = true, AdType = "zenteza_local" },
            new AdServer.PlacementInfo("FLEX-0003") { Format = "flexview" },
            new AdServer.PlacementInfo("BANNER-0004") { Format = "banner", RefreshSeconds = 2 },
            new AdServer.PlacementInfo("MREC-0005") { Format = "mrec", RefreshSeconds = 2 },
            new AdServer.PlacementInfo("HB-0006") { HeaderBidding = true });
        // A fixed port when free, so the endpoints a previous run stored still reach the stand-in.
        server.DataProtectedCountry = true;
        Uri endpoint = server.Start(38555);
        // The user's part: when the SDK asks for consent (GDPR), the user taps the first button.
        ContentDialog.Shown += (s, dialog) =>
        {
            Console.WriteLine($"Consent dialog: '{dialog.Title}' [{dialog.PrimaryButtonText}] [{dialog.SecondaryButtonText}]; the user taps the first");
            dialog.Answer(ContentDialogResult.Primary);
        };

        // A banner played before anything started the SDK: the control has no app id yet, so it
        // refuses ("a banner Ad has not been loaded") and shows nothing.
        var early = new ZentezaAdControl { Placement = "BANNER-0004", IsBannerAd = true };
        early.PlayBannerAd("BANNER-0004", ZentezaBannerSizes.Banner_320x50);
        Console.WriteLine($"Banner before init: playable={early.IsAdPlayable()}, SDK initialised={AdFactory.IsInitialized()}");

        string earlyToken = ZentezaAd.GetMediationSuperTokenBeforeInitialization(10240).AsTask().Result;
        Console.WriteLine($"Super token before init: {earlyToken?.Length ?? 0} chars");

        // All of the SDK's HTTP goes through a proxy; the stand-in also answers proxy-form requests.
        AdFactory.ForceUnityProxy(endpoint.ToString());

        int diagnostics = 0;
        var initialised = new ManualResetEventSlim();
        ZentezaAd ad = AdFactory.GetInstance(appId, new DraleRelConfig { ApiEndpoint = endpoint });
        ad.Diagnostic += (s, e) => { Interlocked.Increment(ref diagnostics); if (verbose) Console.WriteLine($"  [{e.Type?.Name}] {e.Message}"); };
        ad.OnInitCompleted += (s, e) =>
        {
            Console.WriteLine($"OnInitCompleted: initialized={e.Initialized} error={e.ErrorMessage}");
            foreach (var p in e.Placements ?? new AdPlacementConfig[0])
                Console.WriteLine($"  placement {p.ReferenceId} incentivized={p.IsIncentivized}");
            initialised.Set();
        };
        initialised.Wait(TimeSpan.FromSeconds(30));
        Console.WriteLine($"SDK {AdFactory.GetSdkVersion()}, IsInitialized={AdFactory.IsInitialized()}, placements: {string.Join(", ", ad.Controller.GetPlacements())}");

        if (AdFactory.IsInitialized())
        {
            ad.OnAdPlayableChanged += (s, e) => Console.WriteLine($"OnAdPlayableChanged: {e.Placement} playable={e.AdPlayable}");
            ad.OnAdStart += (s, e) => Console.WriteLine($"OnAdStart: {e.Placement}");
            ad.OnAdEnd += (s, e) => Console.WriteLine($"OnAdEnd: {e.Placement} watched={e.WatchedDuration} clicked={e.CallToActionClicked}");
            ad.LoadAd("DEFAULT-0001");
            ad.LoadAd("REWARDED-0002");
            WaitUntil(() => ad.IsAdPlayable("DEFAULT-0001") && ad.IsAdPlayable("REWARDED-0002"), 20);

            Console.WriteLine("PlayAdAsync (video): " + ad.PlayAdAsync(new AdConfig(), "REWARDED-0002").AsTask().Result);
            // The video ends by itself; the user then closes its end card once it shows.
            Thread.Sleep(1500);
            WebView page = FindAdPage(TimeSpan.FromSeconds(10));
            Console.WriteLine("End card: " + page?.Source);
            page?.RaiseScriptNotify("close");
            Thread.Sleep(2000);
            Console.WriteLine("PlayAdAsync: " + ad.PlayAdAsync(new AdConfig(), "DEFAULT-0001").AsTask().Result);
            // The user taps the page's close button, and the page sends "mraid://close".
            page = FindAdPage(TimeSpan.FromSeconds(10));
            Console.WriteLine("Ad page: " + page?.Source);
            page?.RaiseScriptNotify("mraid://close");
            Thread.Sleep(2000);
            ad.LoadAd("FLEX-0003");
            WaitUntil(() => ad.IsAdPlayable("FLEX-0003"), 20);
            Console.WriteLine("DumpContent: " + ad.DumpContent().Length + " chars, FLEX-0003 stored: " + ad.DumpContent().Contains("FLEX-0003"));
            Console.WriteLine("PlayAdAsync (flex view): " + ad.PlayAdAsync(new AdConfig(), "FLEX-0003").AsTask().Result);
            ad.SetFlexViewCloseTimeInSec("FLEX-0003", 1);
            Thread.Sleep(3000);
            // Refused unless an earlier run left another ad of this placement in the cache.
            string second = ad.PlayAdAsync(new AdConfig(), "DEFAULT-0001").AsTask().Result;
            Console.WriteLine("Second play of the played ad: " + second);
            if (!string.IsNullOrEmpty(second)) { FindAdPage(TimeSpan.FromSeconds(10))?.RaiseScriptNotify("mraid://close"); Thread.Sleep(1000); }
            Console.WriteLine("Play of an unknown placement: " + ad.PlayAdAsync(new AdConfig(), "UNKNOWN-9999").AsTask().Result);
            Thread.Sleep(2000);
            ShowBanners(appId, endpoint);
            PlayMediatedAd(ad, server, appId);
            ShowConsent(ad, server);

            // The popup starts at the host's offsets from the window's top left corner.
            PopupAdDisplaySettings.XOffset = 40;
            PopupAdDisplaySettings.YOffset = 25;
            AdFactory.SetMethodOfDisplayingAds(DisplayAdMethod.ShowInPopup);
            WaitUntil(() => ad.IsAdPlayable("DEFAULT-0001"), 20);
            Console.WriteLine($"Display method {AdFactory.GetMethodOfDisplayingAds()}: PlayAdAsync: {ad.PlayAdAsync(new AdConfig(), "DEFAULT-0001").AsTask().Result}, open popups: {VisualTreeHelper.GetOpenPopups(Window.Current).Count}");
            var popup = VisualTreeHelper.GetOpenPopups(Window.Current).FirstOrDefault();
            Console.WriteLine($"Popup at ({popup?.HorizontalOffset}, {popup?.VerticalOffset}), {popup?.Width}x{popup?.Height} in a {Window.Current.Bounds.Width}x{Window.Current.Bounds.Height} window");
            FindAdPage(TimeSpan.FromSeconds(10))?.RaiseScriptNotify("mraid://close");
            Thread.Sleep(2000);
            AdFactory.SetMethodOfDisplayingAds(DisplayAdMethod.Legacy);
        }

        Console.WriteLine($"{diagnostics} Diagnostic events; the stand-in got ({server.Requests.Count(r => r.ViaProxy)} through the proxy):");
        foreach (var g in server.Requests.GroupBy(r => r.Path.StartsWith("/files/") ? "GET /files/..." : $"{r.Method} {r.Path}"))
            Console.WriteLine($"  {g.Key} x{g.Count()}");
        bool wasInitialised = AdFactory.IsInitialized();
        AdFactory2.DisposeInstance();
        Console.WriteLine($"After DisposeInstance: IsInitialized={AdFactory.IsInitialized()}");
        if (wasInitialised)
            ShowXamlBanner(appId, endpoint);
    }

    private static WebView FindAdPage(TimeSpan timeout)
    {
        WebView Find(DependencyObject e)
        {
            if (e is WebView w && w.Source != null) return w;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(e); i++)
                if (Find(VisualTreeHelper.GetChild(e, i)) is WebView found) return found;
            return null;
        }
        WebView page = null;
        WaitUntil(() => (page = new List<DependencyObject>(VisualTreeHelper.GetOpenPopups(Window.Current)) { Window.Current.Content }
            .Select(Find).FirstOrDefault(found => found != null)) != null, timeout.TotalSeconds);
        return page;
    }

    /// <summary>Polls condition until it holds or the time runs out, as a host waiting on the SDK would.</summary>
    private static void WaitUntil(Func<bool> condition, double seconds)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && !condition();) Thread.Sleep(100);
    }
}
