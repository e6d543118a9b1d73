/*
 * Builds a templated rich-media bundle: the template URL and each complete cacheable replacement
 * URL go into PartsUrls for download, while normal replacements become plain string settings in
 * TemplateSettingMap. The bundle starts in LOAD because none of its parts is in PartsReady yet.
 */
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel
{
    internal class ZentezaMRAIDAdBundleLoader : AdBundleLoader
    {
        public override AdBundle LoadAdBundle(JsonObject response)
        {
            var adBundle = new AdBundle();
            adBundle.UniqueBundleIdentifier = AdBundle.GenerateUniqueIdentifier();
            adBundle.AdType = "zenteza_mraid";
            adBundle.Id = response.GetNamedString("id");
            adBundle.AdToken = response.GetNamedString("ad_token");
            adBundle.PartsUrls.Add("templateURL", response.GetNamedString("templateURL"));

            adBundle.Campaign = response.GetNamedString("campaign");

            var templateSettings = response.GetNamedObject("templateSettings");
            var normalReplacements = templateSettings.GetNamedObject("normal_replacements", null);
            if (normalReplacements != null)
            {
                foreach (var key in normalReplacements.Keys)
                {
                    var value = normalReplacements.GetNamedString(key);
                    // The indexer overwrites an existing key, where Add would throw.
                    adBundle.TemplateSettingMap[key] = value;
                }
            }

            var cacheableReplacements = templateSettings.GetNamedObject("cacheable_replacements", null);
            if (cacheableReplacements != null)
            {
                foreach (var key in cacheableReplacements.Keys)
                {
                    var value = cacheableReplacements.GetNamedObject(key);
                    // Each cacheable entry must be an object with both extension and url; only the
                    // url is kept, under the replacement's own key, and the extension is not
                    // stored.
                    if (value.ContainsKey("extension") && value.ContainsKey("url"))
                    {
                        // Add throws ArgumentException if a replacement key equals templateURL or
                        // a key already added.
                        adBundle.PartsUrls.Add(key, value.GetNamedString("url"));
                    }
                    else
                    {
                        // Incomplete entries are logged and skipped, and the rest of the bundle
                        // still loads.
                        Log?.Error($"Received a bad Cacheable Replacement: {value.ToString()}");
                    }
                }
            }

            adBundle.Status = AdBundleState.LOAD;
            adBundle.BestBefore = MiscUtils.ConvertLocalTimeFromTimestamp(response.GetNamedValue<double>("expiry"));
            return adBundle;
        }
    };
}
