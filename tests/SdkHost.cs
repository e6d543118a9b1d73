// Test helper: the host's part (XAML application, window, app-data folder) and one ad-server
// stand-in shared by the tests, which run one at a time because the SDK is a process singleton.
using System;
using System.IO;
using System.Threading.Tasks;
using AdServer;
using DraleRel;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleRel.Tests
{
    internal static class SdkHost
    {
        internal const string AppId = "test_app";
        internal static readonly LocalAdServer Server = new LocalAdServer();
        internal static readonly Uri Endpoint;

        static SdkHost()
        {
            Environment.SetEnvironmentVariable("DRALEREL_APPDATA", Path.Combine(Path.GetTempPath(), "drale-tests-" + Guid.NewGuid().ToString("N")));
            Application.Current = new Application();
            Window.Current.Content = new Grid();
            Window.Current.Activate();
            Server.AddApp(AppId, new PlacementInfo("DEFAULT-0001"), new PlacementInfo("REWARDED-0002") { Incentivized = true });
            Endpoint = Server.Start();
        }

        /// <summary>Starts the SDK for appId against the stand-in and waits for OnInitCompleted.</summary>
        internal static async Task<(ZentezaAd ad, ConfigEventArgs init)> StartAsync(string appId = AppId)
        {
            AdFactory2.DisposeInstance();
            var completed = new TaskCompletionSource<ConfigEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
            ZentezaAd ad = AdFactory.GetInstance(appId, new DraleRelConfig { ApiEndpoint = Endpoint });
            ad.OnInitCompleted += (s, e) => completed.TrySetResult(e);
            var first = await Task.WhenAny(completed.Task, Task.Delay(TimeSpan.FromSeconds(60)));
            Assert.True(first == completed.Task, "OnInitCompleted was not raised");
            return (ad, completed.Task.Result);
        }
    }
}
