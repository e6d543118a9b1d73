using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DraleRel.Tests
{
    public class InitTests
    {
        [Fact]
        public async Task KnownAppIdInitialisesWithTheServersPlacements()
        {
            var (_, init) = await SdkHost.StartAsync();
            Assert.True(init.Initialized, init.ErrorMessage);
            Assert.Equal(new[] { "BANNER-0004", "DEFAULT-0001", "FLEX-0003", "HB-0006", "MREC-0005", "REWARDED-0002" }, init.Placements.Select(p => p.ReferenceId).OrderBy(r => r));
            Assert.True(init.Placements.Single(p => p.ReferenceId == "REWARDED-0002").IsIncentivized);
            Assert.True(AdFactory.IsInitialized());
            Assert.Contains(SdkHost.Server.Requests, r => r.Path == "/config" && r.AppId == SdkHost.AppId);
        }

        [Fact]
        public async Task UnknownAppIdTakesTheErrorPath()
        {
            var (_, init) = await SdkHost.StartAsync("no_such_app");
            Assert.False(init.Initialized);
            Assert.False(string.IsNullOrEmpty(init.ErrorMessage));
        }

        [Fact]
        public async Task ConfigStartsCacheBustingAndSessionReports()
        {
            SdkHost.Server.SessionLimit = 3;
            try
            {
                int seen = SdkHost.Server.Requests.Length;
                var (ad, _) = await SdkHost.StartAsync();
                await SdkHost.LoadAsync(ad, "DEFAULT-0001");
                ad.LoadAd("UNKNOWN-9999");
                ad.LoadAd("DEFAULT-0001");
                await SdkHost.WaitForAsync(() => SdkHost.Server.Requests.Skip(seen).Any(r => r.Path == "/sdk_bi"));
                var sent = SdkHost.Server.Requests.Skip(seen).ToList();
                Assert.Contains(sent, r => r.Path == "/cache_bust" && r.Body.Contains("last_cache_bust"));
                Assert.Contains(sent, r => r.Path == "/sdk_bi" && r.Body.Contains("\"session_events\":[{"));
            }
            finally
            {
                SdkHost.Server.SessionLimit = 40;
            }
        }

        [Fact]
        public async Task TooLittleDiskSpaceStopsInitialisation()
        {
            var before = DraleRel.shared.Controllers.LowDiskSpaceController.MinimumDiskSpaceForInit;
            try
            {
                var (_, init) = await SdkHost.StartAsync(config: new DraleRelConfig { MinimumDiskSpaceForInit = ulong.MaxValue });
                Assert.False(init.Initialized);
                Assert.Contains("not enough file system space", init.ErrorMessage);
            }
            finally
            {
                DraleRel.shared.Controllers.LowDiskSpaceController.MinimumDiskSpaceForInit = before;
            }
        }
    }
}
