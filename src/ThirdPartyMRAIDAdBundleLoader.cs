/*
 * Builds a third-party rich-media bundle whose markup arrives inline, so no parts are fetched and
 * it is READY at once; IsWebPartExist holds once MraidContent is non-empty.
 */
using System;
using System.Text;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel
{
    internal class ThirdPartyMRAIDAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            var adBundle = new AdBundle();
            adBundle.UniqueBundleIdentifier = AdBundle.GenerateUniqueIdentifier();
            adBundle.AdType = "third_party_mraid";
            adBundle.Id = response.GetNamedString("id");
            adBundle.AdToken = response.GetNamedString("ad_token");
            adBundle.Campaign = response.GetNamedString("campaign");

            // mraidContent is Base64 text, and invalid input makes Convert.FromBase64String throw
            // FormatException; the decoded bytes are read as UTF-8.
            var byteArray = Convert.FromBase64String(response.GetNamedString("mraidContent"));
            adBundle.MraidContent = System.Text.Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
            adBundle.Status = AdBundleState.READY;
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(response.GetNamedValue<double>("expiry"));
            return adBundle;
        }
    };
}
