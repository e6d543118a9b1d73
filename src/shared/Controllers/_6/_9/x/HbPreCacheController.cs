/*
 * Picks one header-bidding ad part that has not yet been requested and starts its download.
 * PreCacheOneItem gets candidates from GetAllHbAssetsThatStillNeedDownloading, optionally narrows
 * them by file extension, and picks one at random. The gathering step walks every ad manager
 * registered under this instance's namespace and keeps only header-bidding managers. From those it
 * takes the part keys of bundles in LOAD state that the manager reports as not yet requested. Each
 * candidate carries its own manager and bundle, so the pick can go straight back to that manager's
 * SetupAssetDownload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers._6._9.x
{
    internal class HbPreCacheController : LoggableBase<HbPreCacheController>, IHbPreCacheController
    {
        /// <summary>
        /// Kept for the object's lifetime so that successive picks draw from one sequence.
        /// </summary>
        private Random m_random = new Random();
        public HbPreCacheController(String nameSpace) : base(nameSpace)
        {
        }

        public bool IsEnabled { get; set; }

        internal enum AssetChoices
        {
            eVideoFirst,
            eZipFirst,
            eRandom,
        }

        /// <summary>
        /// Returns the asset whose download was set up, or null when nothing is pending, disk space
        /// is short, or any step throws; errors are logged here rather than rethrown.
        /// </summary>
        internal async Task<AssetsNeedingDownload> PreCacheOneItem(AssetChoices choice)
        {
            try
            {
                List<AssetsNeedingDownload> assets = await GetAllHbAssetsThatStillNeedDownloading();
                if (assets.Count > 0)
                {

                    switch (choice)
                    {
                        case AssetChoices.eVideoFirst:
                            // Matching is on the lower-cased URL suffix, so "clip.MP4" counts as
                            // video; eRandom picks from the unfiltered list.
                            assets = assets.Where<AssetsNeedingDownload>((c) => c.Url.ToLower().EndsWith(".mp4")).ToList();
                            break;
                        case AssetChoices.eZipFirst:
                            assets = assets.Where<AssetsNeedingDownload>((c) => c.Url.ToLower().EndsWith(".zip")).ToList();
                            break;
                        default:
                            break;
                    }
                    // The upper bound is exclusive: with 3 candidates the index is 0, 1 or 2.
                    var valuesToRemove = m_random.Next(0, assets.Count);
                    var asset_to_download = assets[valuesToRemove];
                    await asset_to_download.Manager.SetupAssetDownload(asset_to_download.Ad, asset_to_download.Key);
                    return asset_to_download;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception err)
            {
                m_log.Error(err.ToString());
                return null;
            }
        }


        private async Task<List<AssetsNeedingDownload>> GetAllHbAssetsThatStillNeedDownloading()
        {
            List<AssetsNeedingDownload> list = new List<AssetsNeedingDownload>();

            ConcurrentDictionary<String, AdManager> mcAda = InstanceManager.Environemnt[m_nameSpace].AdManagers;

            foreach (var source in mcAda.Keys)
            {
                var manager = mcAda[source];
                // make sure it's a HB manager
                if (manager.isHeaderBidding)
                {
                    // make sure there's enough free diskspace
                    if (!await manager.CheckForLowDiskSpace())
                    {
                        m_log.Warn("Not enough disk space to pre-cache HB ads.");
                        // Discards candidates already gathered from earlier managers, so one
                        // manager short of space stops all pre-caching for this call.
                        return new List<AssetsNeedingDownload>();
                    }
                    foreach (var bundle in manager.GetAllBundles())
                    {
                        // Each part key of a LOAD bundle is checked separately, so one bundle can
                        // add several entries.
                        if (bundle.Status == AdBundleState.LOAD)
                        {
                            foreach (var key in bundle.PartsUrls.Keys)
                            {
                                if (!await manager.HaveWeAlreadyRequestedAdpart(bundle, key))
                                {
                                    String theUls = bundle.PartsUrls[key];
                                    AssetsNeedingDownload need = new AssetsNeedingDownload { Url = theUls, Key = key, Manager = manager, Ad = bundle };
                                    list.Add(need);
                                }
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Pairs a part URL and its key with the manager and bundle needed to start that download.
        /// </summary>
        internal class AssetsNeedingDownload
        {
            public string Url { get; set; }
            public string Key { get; set; }
            public AdManager Manager { get; set; }
            public AdBundle Ad { get; set; }
        }
    }

}
