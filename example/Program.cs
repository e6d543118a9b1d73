/*
 * Example host: does a UWP app's part (application, window) and calls the SDK's public entry
 * points against the local ad-server stand-in.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DraleRel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

internal static class Program
{
    private static void Main(string[] args)
    {
        Application.Current = new Application();
        Window.Current.Content = new Grid();
        Window.Current.Activate();
        using var server = new AdServer.LocalAdServer();
        server.AddApp("example_app", new AdServer.PlacementInfo("DEFAULT-0001"), new AdServer.PlacementInfo("REWARDED-0002") { Incentivized = true, AdType = "zenteza_local" });
        Uri endpoint = server.Start(38555);
        var done = new ManualResetEventSlim();
        ZentezaAd ad = AdFactory.GetInstance(args.Length > 0 ? args[0] : "example_app", new DraleRelConfig { ApiEndpoint = endpoint });
        ad.Diagnostic += (s, e) => Console.WriteLine($"[{e.Type}] {e.Message} {e.Exception}");
        ad.OnInitCompleted += (s, e) => 
        {
            Console.WriteLine($"OnInitCompleted: initialized={e.Initialized} error={e.ErrorMessage}");
            foreach (var p in e.Placements ?? new AdPlacementConfig[0]) Console.WriteLine($"  placement {p.ReferenceId}");
            done.Set();
        };;
        done.Wait(TimeSpan.FromSeconds(30));
        ad.OnAdPlayableChanged += (s, e) => Console.WriteLine($"OnAdPlayableChanged: {e.Placement} playable={e.AdPlayable}");
        ad.OnAdStart += (s, e) => Console.WriteLine($"OnAdStart: {e.Placement}");
        ad.OnAdEnd += (s, e) => Console.WriteLine($"OnAdEnd: {e.Placement} watched={e.WatchedDuration} clicked={e.CallToActionClicked}");
        ad.LoadAd("DEFAULT-0001");
        ad.LoadAd("REWARDED-0002");
        Thread.Sleep(5000);
        Console.WriteLine("Play: " + ad.PlayAdAsync(new AdConfig(), "DEFAULT-0001").AsTask().Result);
        // The user taps the page's close button: the page sends "mraid://close".
        WebView page = FindAdPage(TimeSpan.FromSeconds(10));
        Console.WriteLine("Ad page: " + page?.Source);
        page?.RaiseScriptNotify("mraid://close");
        Thread.Sleep(3000);
        foreach (var r in server.Requests) Console.WriteLine("SERVER GOT " + r);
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
        for (var end = DateTime.Now + timeout; DateTime.Now < end; Thread.Sleep(100))
            foreach (var root in new List<DependencyObject>(VisualTreeHelper.GetOpenPopups(Window.Current)) { Window.Current.Content })
                if (Find(root) is WebView page) return page;
        return null;
    }
}
