/*
 * Tests SDK start-up against the test ad server and its network layer. They cover a known app id
 * that returns the server's placements and an unknown one that reports an error. Another test
 * checks that loading after config sends cache-bust and session reports, and that a queued request
 * keeps the earliest expiry. One test serves a chunked reply that stops part way. Another sets a
 * disk-space minimum that no disk can meet.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            // Sorting the reference ids makes the comparison independent of the order the server
            // lists placements in.
            Assert.Equal(new[] { "BANNER-0004", "DEFAULT-0001", "FLEX-0003", "HB-0006", "MREC-0005", "REWARDED-0002" }, init.Placements.Select(p => p.ReferenceId).OrderBy(r => r));
            Assert.True(init.Placements.Single(p => p.ReferenceId == "REWARDED-0002").IsIncentivized);
            Assert.True(AdFactory.IsInitialized());
            // Matching on AppId shows that the /config request carried the app id it was started
            // with.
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
            // Lowered only for this test, and the finally block puts back 40 so other tests see
            // the server's usual value.
            SdkHost.Server.SessionLimit = 3;
            try
            {
                int seen = SdkHost.Server.Requests.Length;
                var (ad, _) = await SdkHost.StartAsync();
                await SdkHost.LoadAsync(ad, "DEFAULT-0001");
                ad.LoadAd("UNKNOWN-9999");
                ad.LoadAd("DEFAULT-0001");
                // Loads of a known placement, an unknown one and the known one again come before
                // the wait for the /sdk_bi report.
                await SdkHost.WaitForAsync(() => SdkHost.Server.Requests.Skip(seen).Any(r => r.Path == "/sdk_bi"));
                var sent = SdkHost.Server.Requests.Skip(seen).ToList();
                Assert.Contains(sent, r => r.Path == "/cache_bust" && r.Body.Contains("last_cache_bust"));
                Assert.Contains(sent, r => r.Path == "/sdk_bi" && r.Body.Contains("\"session_events\":[{"));
                // A request queued after the others keeps the earliest expiry armed rather than dropping it.
                var network = InstanceManager.Environemnt[AdFactory2.k_sdkNamespace].NetworkManager;
                string nextExpire = network.DumpContent().GetNamedString("nextExpire");
                await network.AddRequestAsync(new NetworkRequest { Url = "loopback" });
                // A value equal to DateTime.MaxValue would mean no expiry is armed, so this first
                // checks that a real one existed.
                Assert.NotEqual(DateTime.MaxValue.ToString(), nextExpire);
                Assert.Equal(nextExpire, network.DumpContent().GetNamedString("nextExpire"));
            }
            finally
            {
                SdkHost.Server.SessionLimit = 40;
            }
        }

        [Fact]
        public async Task ABodyCutOffPartWayIsAnError()
        {
            await SdkHost.StartAsync();
            // Port 0 lets the system choose a free port, which the request URL reads back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _ = Task.Run(async () =>
            {
                // A chunked reply whose connection closes before the last chunk.
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // Reading at least one byte waits for the client's request before replying.
                // Leaving the using block then closes the connection without the terminating
                // chunk.
                await stream.ReadAtLeastAsync(new byte[4096], 1);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n"));
            });
            var request = new NetworkRequest { Url = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/cut" };
            var result = new TaskCompletionSource<NetworkResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            var network = InstanceManager.Environemnt[AdFactory2.k_sdkNamespace].NetworkManager;
            // Filtering on the request's Id ignores other requests that complete on the same
            // shared network manager.
            network.RequestComplete += (s, r) => { if (r.Id == request.Id) result.TrySetResult(r); };
            await network.AddRequestAsync(request);
            // WaitAsync makes the test fail after 20 seconds instead of hanging if no completion
            // arrives.
            Assert.Equal(NetworkResultStatus.ERROR, (await result.Task.WaitAsync(TimeSpan.FromSeconds(20))).Result);
            listener.Stop();
        }

        [Fact]
        public async Task TooLittleDiskSpaceStopsInitialisation()
        {
            var before = DraleRel.shared.Controllers.LowDiskSpaceController.MinimumDiskSpaceForInit;
            try
            {
                // ulong.MaxValue is larger than any disk's free space, so initialisation must fail
                // with the space message.
                var (_, init) = await SdkHost.StartAsync(config: new DraleRelConfig { MinimumDiskSpaceForInit = ulong.MaxValue });
                Assert.False(init.Initialized);
                Assert.Contains("not enough file system space", init.ErrorMessage);
            }
            finally
            {
                // The static minimum is restored even on failure, so later tests can initialise.
                DraleRel.shared.Controllers.LowDiskSpaceController.MinimumDiskSpaceForInit = before;
            }
        }
    }
}
