/*
 * Builds a streamed-video bundle: the remote url goes straight into PartsReady, so the bundle is
 * READY at once with nothing to download, and IsVideoPartStreaming reports true for an http or
 * https url. No campaign is read.
 */
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel
{
    internal class ZentezaStreamingAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            var adBundle = new AdBundle();
            adBundle.UniqueBundleIdentifier = AdBundle.GenerateUniqueIdentifier();
            adBundle.AdType = "zenteza_streaming";
            adBundle.Id = response.GetNamedString("id");
            adBundle.AdToken = response.GetNamedString("ad_token");
            adBundle.PartsReady.Add("video", response.GetNamedString("url"));
            adBundle.Status = AdBundleState.READY;
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(response.GetNamedValue<double>("expiry"));
            return adBundle;
        }
    };
}
