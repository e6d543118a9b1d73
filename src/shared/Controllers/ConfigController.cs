/*
 * Saves the last server /config text to local storage and compares a newly received config with
 * it, to find placements whose header-bidding settings changed. ClearBundlesIfPlacementsChanged
 * reads and parses the stored text and the new text. It turns each into a map from reference_id to
 * placement object, deduplicated first, and marks each placement present in both whose
 * header_bidding flag or max_hb_cache value differs. Marked ids go into a lock-guarded list that
 * DidPlacementChangeInLastConfig queries. The comparison has to run before SaveLastConfig
 * overwrites the file with the new text; otherwise old and new are identical and no placement is
 * reported.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Json;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.SdkTokenApi;

namespace DraleRel.shared.Controllers
{
    internal class ConfigController : LoggableBase<ConfigController> , IConfigController
    {
        const string k_lastConfigFilename = "lastConfig.txt";

        internal static string k_max_hb_cache = "max_hb_cache";
        internal const string k_header_bidding = "header_bidding";

        /// <summary>
        /// Replaced with a new list rather than cleared in place, and read or written only under
        /// s_syncObject.
        /// </summary>
        List<string> m_changedPlacements;
        /// <summary>
        /// This is an instance field, so each controller has its own lock.
        /// </summary>
        object s_syncObject = new object();

        public ConfigController(string nameSpace) : base(nameSpace)
        {
            ClearChangedPlacementsList();
        }

        void ClearChangedPlacementsList()
        {
            lock (s_syncObject)
            {
                m_changedPlacements = new List<string>();
            }
        }

        public bool DidPlacementChangeInLastConfig(string placement)
        {
            lock (s_syncObject)
            {
                return m_changedPlacements.Contains(placement);
            }
        }

        public async Task<bool> SaveLastConfig(string config)
        {
            try
            {
                // Empty or whitespace-only text is rejected and leaves the stored config as it
                // was.
                if (string.IsNullOrWhiteSpace(config))
                {
                    m_log.Error("/config returned no data.");
                    return false;
                }

                var file = await LocalStorage.CreateOrOpenFile(m_nameSpace, k_lastConfigFilename);
                await file.OverwriteFile(config);
                return true;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return false;
            }
        }

        public async Task<bool> ClearBundlesIfPlacementsChanged(string newConfig)
        {
            try
            {
                JsonValue oldConfigJson = await GetOldConfigJsonValue();
                JsonValue newConfigJson = GetNewJsonConfigValue(newConfig);

                // Returns false when there is no stored config yet, such as on the first run, or
                // when either text fails to parse. The changed list then keeps the result of the
                // previous comparison, because only CheckForChangedBundles clears it.
                if (oldConfigJson == null || newConfigJson == null)
                    return false;

                // True means the comparison ran, not that anything changed. Callers find out per
                // placement through DidPlacementChangeInLastConfig.
                return CheckForChangedBundles(oldConfigJson, newConfigJson);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return false;
            }
        }

        JsonValue GetNewJsonConfigValue(string newConfig)
        {
            JsonValue jvNew;
            if (!JsonValue.TryParse(newConfig, out jvNew))
            {
                m_log.Warn("New /config JSON is bad.");
                return null;
            }

            return jvNew;
        }

        async Task<JsonValue> GetOldConfigJsonValue()
        {
            var file = await LocalStorage.CreateOrOpenFile(m_nameSpace, k_lastConfigFilename);
            string oldConfigStr = await file.ReadContents();

            if (string.IsNullOrWhiteSpace(oldConfigStr))
            {
                m_log.Warn("Can't compare new /config to old /config because we don't have the old one.");
                return null;
            }

            JsonValue jvOld = null;
            if (!JsonValue.TryParse(oldConfigStr, out jvOld))
            {
                m_log.Warn("Old /config JSON is bad.");
                return null;
            }

            return jvOld;
        }

        bool CheckForChangedBundles(JsonValue oldConfigJson, JsonValue newConfigJson)
        {
            try
            {
                // Runs before the scan, so ids from an earlier comparison never carry over into
                // this one.
                ClearChangedPlacementsList();

                Dictionary<string, JsonObject> oldPlacements = GetPlacementsJsonAsDictionary(oldConfigJson);
                Dictionary<string, JsonObject> newPlacements = GetPlacementsJsonAsDictionary(newConfigJson);

                // Placements that appear only in the new config, or only in the old one, are never
                // marked as changed.
                foreach (string refId in newPlacements.Keys)
                {
                    if (oldPlacements.ContainsKey(refId) && HeaderBiddingChanged(oldPlacements[refId], newPlacements[refId]))
                    {
                        lock (s_syncObject)
                        {
                            if (!m_changedPlacements.Contains(refId))
                            {
                                m_changedPlacements.Add(refId);
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Missing keys fall back to false and k_minHbCache. So a placement that gains
        /// "max_hb_cache" with exactly the default value counts as unchanged, and so does one that
        /// gains "header_bidding": false. Gaining "header_bidding": true counts as changed.
        /// </summary>
        bool HeaderBiddingChanged(JsonObject jsonOld, JsonObject jsonNew)
        {
            if (JsonUtils.GetBoolValueOrDefault(jsonOld, k_header_bidding, false, m_log) != JsonUtils.GetBoolValueOrDefault(jsonNew, k_header_bidding, false, m_log))
                return true;

            if (JsonUtils.GetIntValueOrDefault(jsonOld, k_max_hb_cache, TokenApiJson.k_minHbCache, m_log) != JsonUtils.GetIntValueOrDefault(jsonNew, k_max_hb_cache, TokenApiJson.k_minHbCache, m_log))
                return true;

            return false;
        }

        public JsonArray GetPlacementsArray(JsonObject reply)
        {
            // Returns null when the reply has no "placements" key.
            JsonArray jsonArray = reply.GetNamedArray("placements", null);
            if (jsonArray != null)
            {
                // Edits the reply's own array in place, so the caller's JSON loses its duplicate
                // placements too.
                RemoveDuplicatePlacements(jsonArray);
            }
            return jsonArray;
        }

        Dictionary<string, JsonObject> GetPlacementsJsonAsDictionary(JsonValue reply)
        {
            Dictionary<string, JsonObject> placementsDict = new Dictionary<string, JsonObject>();

            JsonObject jsonPlacementObj = null;

            JsonArray jsonPlacements = GetPlacementsArray(reply.GetObject());
            if (jsonPlacements != null)
            {
                int count = jsonPlacements.Count;
                for (uint i = 0; i < count; ++i)
                {
                    jsonPlacementObj = jsonPlacements.GetObjectAt(i);
                    string refId = JsonUtils.GetNamedValue<string>(jsonPlacementObj, "reference_id");
                    if (!string.IsNullOrWhiteSpace(refId))
                    {
                        // Placements with a blank or missing reference_id are skipped. Because
                        // duplicates were already removed, each id maps to its first occurrence.
                        placementsDict[refId] = jsonPlacementObj;
                    }
                }
            }

            return placementsDict;
        }

        /// <summary>
        /// Keeps the first placement for each reference_id and removes later ones from the array.
        /// The index advances only when nothing was removed, because RemoveAt shifts the next
        /// element into the current slot. For example, ids [a, b, a, c]: at index 2 the second a is
        /// removed, c moves to index 2 and is checked there, leaving [a, b, c].
        /// </summary>
        void RemoveDuplicatePlacements(JsonArray arr)
        {
            var existingList = new List<string>();

            var index = 0U;
            while (index < arr.Count)
            {
                var jsonPlacementReferenceId = JsonUtils.GetNamedValue<string>(arr.GetObjectAt(index), "reference_id");
                if (existingList.Contains(jsonPlacementReferenceId))
                {
                    arr.RemoveAt((int)index);
                    continue;
                }
                existingList.Add(jsonPlacementReferenceId);
                ++index;
            }
        }
    }
}
