/*
 * Chooses a loader from the response's adType and lets it build the AdBundle. A missing or
 * non-string adType falls back to the caller's defaultAdType. A type other than the four known
 * ones yields null, as does the local loader when the response has no parts.
 */
using System;
using Windows.Data.Json;

namespace DraleRel
{
    internal abstract class AdBundleLoader
    {
        /// <summary>
        /// The logger is looked up through InstanceManager for the default namespace each time a
        /// loader is constructed.
        /// </summary>
        protected IDiagnosticLog Log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<AdBundleLoader>();

        public static AdBundle CreateAdBundle(JsonObject response, String defaultAdType)
        {
            string adType = null;

            try
            {
                adType = response.GetNamedString("adType");
            }
            catch (System.Exception)
            {
                adType = defaultAdType;
            }

            AdBundleLoader loader = null;

            switch (adType)
            {
                case "zenteza_local":
                    loader = new ZentezaLocalAdBundleLoader();
                    break;
                case "zenteza_streaming":
                    loader = new ZentezaStreamingAdBundleLoader();
                    break;
                case "zenteza_mraid":
                    loader = new ZentezaMRAIDAdBundleLoader();
                    break;
                case "third_party_mraid":
                    loader = new ThirdPartyMRAIDAdBundleLoader();
                    break;
                default:
                    break;
            }

            if (loader != null)
            {
                return loader.LoadAdBundle(response);
            }
            return null;
        }

        public abstract AdBundle LoadAdBundle(JsonObject response);
    }
}
