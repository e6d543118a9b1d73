/*
 * Keeps two thread-safe maps from placement reference id to Placement, one for "banner" templates
 * and one for "mrec" templates, and rebuilds each from a SharedConfig when its Check method runs.
 * A rebuild empties the map, then adds only placements whose template types include the type
 * (ignoring case under the current culture) and whose ad formats include "zenteza_mraid".
 * Placements with the template but without that format are logged and skipped. The getters read
 * the maps and, on any exception, log it and return an empty list or null, so the Check methods
 * must run first for the getters to return anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers
{
    internal class SkinnyBannerController : LoggableBase<SkinnyBannerController>, ISkinnyBannerController
    {
        ConcurrentDictionary<string, Placement> m_bannerPlacements = new ConcurrentDictionary<string, Placement>();
        ConcurrentDictionary<string, Placement> m_mrecPlacements = new ConcurrentDictionary<string, Placement>();

        public SkinnyBannerController(string nameSpace) : base(nameSpace)
        {

        }

        public void CheckConfigResponseForBannerPlacements(SharedConfig nc)
        {
            try
            {
                GetPlacementsWithTemplateType(nc, "banner", m_bannerPlacements);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        public void CheckConfigResponseForMrecPlacements(SharedConfig nc)
        {
            try
            {
                GetPlacementsWithTemplateType(nc, "mrec", m_mrecPlacements);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// The map is emptied before it is refilled, so a placement dropped from the new config
        /// disappears, and a config with null Placements leaves the map empty. A reader running at
        /// the same time can see the map empty or only partly filled.
        /// </summary>
        void GetPlacementsWithTemplateType(SharedConfig nc, string templateType, ConcurrentDictionary<string, Placement> placementsWithTemplateType)
        {
            placementsWithTemplateType.Clear();
            if (nc.Placements == null)
            {
                m_log.Error("We don't have any placements!  Can't check for Banners.");
                return;
            }

            foreach (Placement p in nc.Placements)
            {
                // A placement that lists both "banner" and "mrec" lands in both maps, one per
                // Check call.
                if (p.SupportedTemplateTypes.Contains(templateType, StringComparer.CurrentCultureIgnoreCase))
                {
                    if (!p.SupportedAdFormats.Contains("zenteza_mraid", StringComparer.CurrentCultureIgnoreCase))
                    {
                        m_log.Error(string.Format("Placement {0} has a '{1}' template, but does not support MRAID!", p.referenceId, templateType));
                        continue;
                    }

                    // TryAdd keeps the first placement for a repeated referenceId and quietly
                    // ignores later ones.
                    placementsWithTemplateType.TryAdd(p.referenceId, p);
                }
            }
        }

        public List<string> GetBannerPlacements()
        {
            try
            {
                // Copies the current keys into a new list, so the caller can change the list
                // without touching the map.
                return new List<string>(m_bannerPlacements.Keys);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return new List<string>();
            }
        }

        public List<string> GetMrecPlacements()
        {
            try
            {
                return new List<string>(m_mrecPlacements.Keys);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return new List<string>();
            }
        }

        public Placement GetBannerPlacementByName(string placementReferenceId)
        {
            try
            {
                // An unknown id throws KeyNotFoundException and a null id throws
                // ArgumentNullException. Both are caught below and turned into a logged null.
                return m_bannerPlacements[placementReferenceId];
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

        public Placement GetMrecPlacementByName(string placementReferenceId)
        {
            try
            {
                return m_mrecPlacements[placementReferenceId];
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

    }
}
