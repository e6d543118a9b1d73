/*
 * Stand-in for the ad server (not the real service): a small HTTP listener on a free localhost
 * port that answers the SDK's requests from what each request carries. /config returns the
 * placements registered for the app id in the request, with endpoints pointing back here; an
 * unknown app id gets a 400 with an error message. Every request is kept in Requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AdServer
{
    /// <summary>A placement the stand-in hands out for an app id.</summary>
    public sealed class PlacementInfo
    {
        public PlacementInfo(string referenceId) { ReferenceId = referenceId; }
        public string ReferenceId { get; }
        public bool Incentivized { get; set; }
        public bool HeaderBidding { get; set; }
        public bool AutoCached { get; set; }
        /// <summary>The template type: "banner", "mrec" or "flexview"; null for full-screen ads.</summary>
        public string Format { get; set; }
        /// <summary>Seconds between banner refreshes (ad_refresh_duration); null for none.</summary>
        public int? RefreshSeconds { get; set; }
        /// <summary>The ad type served: zenteza_mraid (a zip template), zenteza_local (a video
        /// and a zip end card), zenteza_streaming (a remote video) or third_party_mraid (inline
        /// HTML).</summary>
        public string AdType { get; set; } = "zenteza_mraid";
    }

    public sealed class ReceivedRequest
    {
        public string Method { get; set; }
        public string Path { get; set; }
        public string AppId { get; set; }
        public string Body { get; set; }
        /// <summary>True when the request came in proxy form (an absolute URL), i.e. through a proxy setting.</summary>
        public bool ViaProxy { get; set; }
        public override string ToString() => $"{Method} {Path} {Body}";
    }

    public sealed partial class LocalAdServer : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, PlacementInfo[]> m_apps = new Dictionary<string, PlacementInfo[]>();
        private readonly List<ReceivedRequest> m_requests = new List<ReceivedRequest>();
        private int m_adCount;

        public Uri BaseUri { get; private set; }

        /// <summary>Whether /config tells the SDK that the device is in a country whose law asks for GDPR consent.</summary>
        public bool DataProtectedCountry { get; set; }

        /// <summary>How many session events the SDK gathers before it sends them (session.limit).</summary>
        public int SessionLimit { get; set; } = 40;

        public ReceivedRequest[] Requests { get { lock (m_requests) return m_requests.ToArray(); } }

        public void AddApp(string appId, params PlacementInfo[] placements) { lock (m_apps) m_apps[appId] = placements; }

        /// <summary>
        /// Listens on preferredPort when it is free (so endpoints stored by an earlier run still
        /// reach it), else on any free port.
        /// </summary>
        public Uri Start(int preferredPort = 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, preferredPort);
            try { probe.Start(); } catch (SocketException) { probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); }
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUri = new Uri($"http://127.0.0.1:{port}/");
            m_listener.Prefixes.Add(BaseUri.ToString());
            m_listener.Start();
            Task.Run(Serve);
            return BaseUri;
        }

        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await m_listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = new ReceivedRequest
            {
                Method = context.Request.HttpMethod,
                Path = context.Request.Url.AbsolutePath.TrimEnd('/'),
                AppId = context.Request.Headers["X-Zenteza-App-Id"],
                ViaProxy = context.Request.RawUrl.StartsWith("http"),
                Body = new StreamReader(context.Request.Headers["Content-Encoding"] == "gzip"
                    ? new GZipStream(context.Request.InputStream, CompressionMode.Decompress) : context.Request.InputStream).ReadToEnd(),
            };
            lock (m_requests) m_requests.Add(request);
            int status = 200;
            byte[] reply;
            try
            {
                JsonNode body = string.IsNullOrWhiteSpace(request.Body) ? null : JsonNode.Parse(request.Body);
                request.AppId ??= body?["app"]?["id"]?.GetValue<string>();
                reply = Reply(request, body, context.Response, ref status);
            }
            catch (Exception e)
            {
                status = 500;
                reply = Encoding.UTF8.GetBytes(e.ToString());
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        private byte[] Reply(ReceivedRequest request, JsonNode body, HttpListenerResponse response, ref int status)
        {
            response.ContentType = "application/json";
            PlacementInfo[] placements = null;
            lock (m_apps) if (request.AppId != null) m_apps.TryGetValue(request.AppId, out placements);
            string path = request.Path.TrimStart('/');
            if (path.StartsWith("files/"))
            {
                response.ContentType = "application/octet-stream";
                return File(path.Substring(6));
            }
            if (placements == null && path != "log")
            {
                status = 400;
                return Json(new JsonObject { ["error"] = $"unknown app id '{request.AppId}'" });
            }
            switch (path)
            {
                case "config":
                    return Json(Config(placements));
                case "ads":
                    return Json(Ads(request.AppId, placements, body));
                default:
                    // new, report_ad, log, cache_bust: accepted and kept in Requests.
                    return Json(new JsonObject());
            }
        }

        private JsonObject Config(PlacementInfo[] placements)
        {
            var endpoints = new JsonObject();
            foreach (var name in new[] { "new", "ads", "will_play_ad", "report_ad", "ri", "log", "cache_bust", "sdk_bi" })
                endpoints[name] = new Uri(BaseUri, name).ToString();
            var list = new JsonArray();
            foreach (var p in placements)
            {
                list.Add(new JsonObject
                {
                    ["id"] = "id_" + p.ReferenceId,
                    ["reference_id"] = p.ReferenceId,
                    ["is_auto_cached"] = p.AutoCached,
                    ["is_incentivized"] = p.Incentivized,
                    ["header_bidding"] = p.HeaderBidding,
                    ["ad_refresh_duration"] = p.RefreshSeconds,
                    ["supported_template_types"] = new JsonArray(p.Format ?? "fullscreen"),
                    ["supported_ad_formats"] = new JsonArray(p.AdType),
                });
            }
            return new JsonObject
            {
                ["endpoints"] = endpoints,
                ["placements"] = list,
                ["config"] = new JsonObject { ["refresh_time"] = 3600000 },
                ["playback"] = new JsonObject { ["buffer_timeout"] = 3000 },
                ["will_play_ad"] = new JsonObject { ["enabled"] = true, ["request_timeout"] = 3000 },
                ["gdpr"] = new JsonObject
                {
                    ["is_country_data_protected"] = DataProtectedCountry,
                    ["consent_title"] = "Privacy",
                    ["consent_message"] = "Ads may use data about this device.",
                    ["consent_message_version"] = "1",
                    ["button_accept"] = "Accept",
                    ["button_deny"] = "Deny",
                },
                ["logging"] = new JsonObject { ["enabled"] = true },
                ["crash_report"] = new JsonObject { ["enabled"] = true, ["max_send_amount"] = 5 },
                ["clever_cache"] = new JsonObject { ["enabled"] = true },
                ["vision"] = new JsonObject
                {
                    ["enabled"] = true,
                    ["aggregation_filters"] = new JsonArray("campaign_details", "creative_details", "advertiser_details"),
                    ["aggregation_time_windows"] = new JsonArray(1, 7),
                    ["view_limit"] = new JsonObject { ["device"] = 100, ["wifi"] = 100, ["mobile"] = 50 },
                },
                ["cache_bust"] = new JsonObject { ["enabled"] = true, ["interval"] = 3600000 },
                ["session"] = new JsonObject { ["enabled"] = true, ["limit"] = SessionLimit },
                ["disable_ad_id"] = false,
            };
        }

        /// <summary>
        /// One ad for the first requested placement that this app has; a placement it lacks gets
        /// the "sleep" reply the SDK treats as no fill.
        /// </summary>
        private JsonObject Ads(string appId, PlacementInfo[] placements, JsonNode body)
        {
            string requested = body?["request"]?["placements"]?[0]?.GetValue<string>();
            PlacementInfo placement = placements.FirstOrDefault(p => p.ReferenceId == requested);
            string adId = $"{requested}-{Interlocked.Increment(ref m_adCount)}";
            var markup = new JsonObject();
            if (placement == null)
            {
                markup["sleep"] = 3600;
            }
            else
            {
                string campaign = "campaign-" + requested;
                markup["id"] = adId;
                markup["adType"] = placement.AdType;
                markup["ad_token"] = "token-" + adId;
                markup["app_id"] = appId;
                markup["campaign"] = campaign;
                markup["expiry"] = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds();
                markup["timestamp_delivered"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();
                markup["template_type"] = placement.Format ?? "fullscreen";
                if (placement.HeaderBidding) markup["bid_token"] = "bid-" + adId;
                switch (placement.AdType)
                {
                    case "zenteza_local":
                        markup["url"] = FileUri(adId + ".mp4");
                        markup["postBundle"] = FileUri(adId + "-endcard.zip");
                        break;
                    case "zenteza_streaming":
                        markup["url"] = FileUri(adId + ".mp4");
                        break;
                    case "third_party_mraid":
                        markup["mraidContent"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(AdPage(campaign, "mraid.close()")));
                        break;
                    default:
                        markup["templateURL"] = FileUri(adId + ".zip");
                        markup["templateSettings"] = new JsonObject
                        {
                            ["normal_replacements"] = new JsonObject { ["APP_NAME"] = placement.ReferenceId, ["CTA_BUTTON_URL"] = new Uri(BaseUri, "store").ToString() },
                            ["cacheable_replacements"] = new JsonObject(),
                        };
                        break;
                }
            }
            return new JsonObject { ["ads"] = new JsonArray(new JsonObject { ["placement_reference_id"] = requested, ["ad_markup"] = markup }) };
        }

        /// <summary>
        /// What a mediation partner hands the app after it wins a bid with the SDK's super token:
        /// version 2 markup whose "adunit" is an /ads reply for the placement, gzipped and base64
        /// encoded, plus an impression URL back here. An empty token wins nothing (null).
        /// </summary>
        public string MediationMarkup(string appId, string placement, string superToken)
        {
            lock (m_requests) m_requests.Add(new ReceivedRequest { Method = "BID", Path = "/bid", AppId = appId, Body = superToken });
            PlacementInfo[] placements;
            lock (m_apps) if (string.IsNullOrEmpty(superToken) || !m_apps.TryGetValue(appId, out placements)) return null;
            var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
                gzip.Write(Json(Ads(appId, placements, new JsonObject { ["request"] = new JsonObject { ["placements"] = new JsonArray(placement) } })));
            return new JsonObject
            {
                ["version"] = 2,
                ["adunit"] = Convert.ToBase64String(packed.ToArray()),
                ["impression"] = new JsonArray(new Uri(BaseUri, "impression?placement=" + placement).ToString()),
            }.ToJsonString();
        }

        private string FileUri(string name) => new Uri(BaseUri, "files/" + name).ToString();

        /// <summary>
        /// An ad's files: "ID.zip" is a bundle built here with an index.html naming the ad (an MRAID
        /// page, or for "ID-endcard.zip" a video end card whose buttons call actionClicked), and
        /// "ID.mp4" stands for the video (the media player stand-in does not decode it).
        /// </summary>
        private static byte[] File(string name)
        {
            string adId = Path.GetFileNameWithoutExtension(name);
            if (Path.GetExtension(name) != ".zip")
                return Encoding.UTF8.GetBytes("video " + adId);
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            using (var writer = new StreamWriter(archive.CreateEntry("index.html").Open()))
                writer.Write(AdPage(adId, adId.EndsWith("-endcard") ? "actionClicked('close')" : "mraid.close()"));
            return zip.ToArray();
        }

        /// <summary>An ad page naming the ad, whose close button runs onClose.</summary>
        private static string AdPage(string title, string onClose) =>
            $"<html><body><h1>{title}</h1><button onclick=\"{onClose}\">close</button></body></html>";

        private static byte[] Json(JsonNode node) => Encoding.UTF8.GetBytes(node.ToJsonString());

        public void Dispose() { m_listener.Close(); }
    }
}
