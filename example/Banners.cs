/*
 * Example host, banner part: places a banner control in the app's page, as the app's XAML would,
 * and drives a 320x50 banner and an MREC through load, play, one refresh and stop; on the app's next
 * start, a control set up by its properties with AutoRun does the same by itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DraleRel;
using DraleRel.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

internal static partial class Program
{
    private static void ShowBanners(string appId, Uri endpoint)
    {
        var page = s_page;
        foreach (var (placement, size, width, height) in new[] {
            ("BANNER-0004", ZentezaBannerSizes.Banner_320x50, 320, 50), ("BANNER-0004", ZentezaBannerSizes.BannerShort_300x50, 300, 50),
            ("BANNER-0004", ZentezaBannerSizes.BannerLeaderboard_728x90, 728, 90), ("MREC-0005", ZentezaBannerSizes.MREC_Banner_Medium, 300, 250) })
        {
            var control = new ZentezaAdControl { AppID = appId, ApiEndpoint = endpoint.ToString(), Placement = placement, IsBannerAd = true, Width = width, Height = height };
            int starts = 0;
            control.OnAdStart += (s, e) => Console.WriteLine($"Banner control OnAdStart: {e.Placement} (start {Interlocked.Increment(ref starts)})");
            control.OnAdEnd += (s, e) => Console.WriteLine($"Banner control OnAdEnd: {e.Placement}");
            page.Children.Add(control);
            if (size == ZentezaBannerSizes.MREC_Banner_Medium) control.LoadAndPlayMrecAd(placement);
            else control.LoadAndPlayBannerAd(placement, size);
            // The config asks for a refresh every 2 seconds: wait for the second ad.
            WaitUntil(() => starts >= 2, 20);
            Console.WriteLine($"{placement} {size}: {starts} ads shown, control content: {control.Content?.GetType().Name}");
            control.StopBannerAd();
            Thread.Sleep(1000);
            page.Children.Remove(control);
        }

        // The same control showing a full-screen placement in place: LoadAd, IsAdPlayable, PlayAdAsync.
        var inPlace = new ZentezaAdControl { AppID = appId, ApiEndpoint = endpoint.ToString(), Placement = "DEFAULT-0001", Width = 640, Height = 360 };
        inPlace.OnAdEnd += (s, e) => Console.WriteLine($"Ad control OnAdEnd: {e.Placement}");
        page.Children.Add(inPlace);
        inPlace.LoadAd();
        WaitUntil(() => inPlace.IsAdPlayable(), 20);
        Console.WriteLine("Ad control PlayAdAsync: " + inPlace.PlayAdAsync().AsTask().Result);
        FindAdPage(TimeSpan.FromSeconds(10))?.RaiseScriptNotify("mraid://close");
        Thread.Sleep(2000);
        page.Children.Remove(inPlace);
    }

    /// <summary>
    /// The app's next start, whose page holds a banner control set up as its XAML would: by its
    /// properties, with AutoRun. Placed in the page, it starts the SDK, and once initialised it plays
    /// a banner of the size it is laid out at, refreshed until the host stops it.
    /// </summary>
    private static void ShowXamlBanner(string appId, Uri endpoint)
    {
        var control = new ZentezaAdControl { AppID = appId, ApiEndpoint = endpoint.ToString(), Placement = "BANNER-0004", IsBannerAd = true, AutoRun = true, Width = 320, Height = 50 };
        int starts = 0, ends = 0;
        control.OnInitCompleted += (s, e) => Console.WriteLine($"XAML banner OnInitCompleted: initialized={e.Initialized}, {e.Placements?.Length} placements");
        control.OnAdStart += (s, e) => Console.WriteLine($"XAML banner OnAdStart: {e.Placement} (start {Interlocked.Increment(ref starts)})");
        control.OnAdEnd += (s, e) => Console.WriteLine($"XAML banner OnAdEnd: {e.Placement} (end {Interlocked.Increment(ref ends)})");
        s_page.Children.Add(control);
        // The config asks for a refresh every 2 seconds: the host stops the banner after the second ad.
        WaitUntil(() => starts >= 2, 30);
        Console.WriteLine($"XAML banner: {starts} ads shown, content: {control.Content?.GetType().Name}");
        control.StopBannerAd();
        WaitUntil(() => ends >= starts, 10);
        Console.WriteLine($"XAML banner stopped: content: {control.Content?.GetType().Name ?? "none"}");
        s_page.Children.Remove(control);
    }
}
