/*
 * Builds a cached-video bundle whose video and postBundle URLs go into PartsUrls for later
 * download.
 */
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel
{
    internal class ZentezaLocalAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            var adBundle = new AdBundle();
            adBundle.UniqueBundleIdentifier = AdBundle.GenerateUniqueIdentifier();
            adBundle.AdType = "zenteza_local";
            adBundle.Id = response.GetNamedString("id");
            adBundle.AdToken = response.GetNamedString("ad_token");
            string video;
            JsonUtils.TryGetNamedValue<string>(response, "url", out video);
            // A part is recorded only when its value comes back non-null, so either part may be
            // absent.
            if (video != null)
                adBundle.PartsUrls.Add("video", video);
            string webContent;
            JsonUtils.TryGetNamedValue<string>(response, "postBundle", out webContent);
            if (webContent != null)
                adBundle.PartsUrls.Add("postBundle", webContent);

            // A response with neither part is rejected as null before campaign and expiry are
            // read, so those keys may then be missing.
            if (adBundle.PartsUrls.Count == 0)
            {
                return null;
            }

            adBundle.Campaign = response.GetNamedString("campaign");
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(response.GetNamedValue<double>("expiry"));

            // LOAD rather than READY, because the parts are still only URLs in PartsUrls and
            // PartsReady is empty.
            adBundle.Status = AdBundleState.LOAD;
            return adBundle;
        }
    };
}
