/*
 * Reads the header-bidding cache size for one placement of the shared config from a JSON object
 * and keeps it at or above k_minHbCache.
 */
using System.Diagnostics.CodeAnalysis;
using DraleRel.shared.Controllers;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;

namespace DraleRel.shared.Models.SdkTokenApi
{
    class TokenApiJson : ModelBase
    {
        internal static readonly int k_minHbCache;

        public TokenApiJson(string nameSpace)
            : base(nameSpace)
        {
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<TokenApiJson>();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Must protect the parsing of an configuration parameter")]
        internal static void GetMaxHeaderBiddingCacheSize(JsonObject obj, SharedConfig nc, uint i, IDiagnosticLog log)
        {
            try
            {
                // Only header-bidding placements get a value; other placements keep what they had.
                // An index past the end of the placements list throws and is logged below.
                if (nc.Placements[(int)i].IsHeaderBidding)
                {
                    // A missing key yields k_minHbCache itself, so only explicit values below the
                    // minimum reach the clamp.
                    nc.Placements[(int)i].MaxHbCache = JsonUtils.GetIntValueOrDefault(obj, ConfigController.k_max_hb_cache, k_minHbCache, log);
                    // For example, a JSON value one below k_minHbCache logs a warning, and the
                    // minimum is stored instead.
                    if (nc.Placements[(int)i].MaxHbCache < k_minHbCache)
                    {
                        if (log != null)
                        {
                            log.Warn(string.Format("MaxHbCache was too small, {0}.  Resetting to {1}", nc.Placements[(int)i].MaxHbCache, k_minHbCache));
                        }
                        nc.Placements[(int)i].MaxHbCache = k_minHbCache;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Failures are logged when a logger is given and never reach the caller.
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
            }
        }
    }
}
