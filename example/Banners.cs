/*
 * Example host, banner part: places a banner control in the app's page, as the app's XAML would,
 * and drives a 320x50 banner and an MREC through load, play, one refresh and stop.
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
            ("BANNER-0004", BannerSize.Banner_320x50, 320, 50), ("BANNER-0004", BannerSize.BannerShort_300x50, 300, 50),
            ("BANNER-0004", BannerSize.BannerLeaderboard_728x90, 728, 90), ("MREC-0005", BannerSize.MREC_Banner_Medium, 300, 250) })
        {
            var control = new ZentezaBannerControl { AppID = appId, ApiEndpoint = endpoint.ToString(), Placement = placement, IsBannerAd = true, Width = width, Height = height };
            int starts = 0;
            control.OnAdStart += (s, e) => Console.WriteLine($"Banner control OnAdStart: {e.Placement} (start {Interlocked.Increment(ref starts)})");
            control.OnAdEnd += (s, e) => Console.WriteLine($"Banner control OnAdEnd: {e.Placement}");
            page.Children.Add(control);
            if (size == BannerSize.MREC_Banner_Medium) control.LoadAndPlayMrecAd(placement);
            else control.LoadAndPlayBannerAd(placement, size);
            // The config asks for a refresh every 2 seconds: wait for the second ad.
            WaitUntil(() => starts >= 2, 20);
            Console.WriteLine($"{placement} {size}: {starts} ads shown, control content: {control.Content?.GetType().Name}");
            control.StopBannerAd();
            Thread.Sleep(1000);
            page.Children.Remove(control);
        }

        // The same control showing a full-screen placement in place: LoadAd, IsAdPlayable, PlayAdAsync.
        var inPlace = new ZentezaBannerControl { AppID = appId, ApiEndpoint = endpoint.ToString(), Placement = "DEFAULT-0001", Width = 640, Height = 360 };
        inPlace.OnAdEnd += (s, e) => Console.WriteLine($"Ad control OnAdEnd: {e.Placement}");
        page.Children.Add(inPlace);
        inPlace.LoadAd();
        WaitUntil(() => inPlace.IsAdPlayable(), 20);
        Console.WriteLine("Ad control PlayAdAsync: " + inPlace.PlayAdAsync().AsTask().Result);
        FindAdPage(TimeSpan.FromSeconds(10))?.RaiseScriptNotify("mraid://close");
        Thread.Sleep(2000);
        page.Children.Remove(inPlace);
    }
}
