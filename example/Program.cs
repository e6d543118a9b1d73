/*
 * Example host: does a UWP app's part (application, window) and calls the SDK's public entry
 * points against the local ad-server stand-in.
 */
using System;
using System.Threading;
using DraleRel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

internal static class Program
{
    private static void Main(string[] args)
    {
        Application.Current = new Application();
        Window.Current.Content = new Grid();
        Window.Current.Activate();
        using var server = new AdServer.LocalAdServer();
        server.AddApp("example_app", new AdServer.PlacementInfo("DEFAULT-0001"), new AdServer.PlacementInfo("REWARDED-0002") { Incentivized = true });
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
        ad.LoadAd("DEFAULT-0001");
        Thread.Sleep(8000);
        foreach (var r in server.Requests) Console.WriteLine("SERVER GOT " + r);
    }
}
