/*
 * Converts cache-bust data in both directions: it parses a JSON reply into CacheBustData, and it
 * flattens CacheBustHistory records into a dictionary of string fields. The reply is read as an
 * object holding a cache_bust object, which holds campaign_ids and creative_ids arrays of objects
 * with id and timestamp_bust_end, plus a last_updated number. Parsing does not throw to the
 * caller: each failure is logged, and whatever was filled so far is returned.
 */
using System;
using System.Collections.Generic;
using Windows.Data.Json;

using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models.CacheBust
{
    class CacheBustJson
    {
        private const string k_id = "id";
        private const string k_timestamp_bust_end = "timestamp_bust_end";

        private const long k_defaultLastUpdated = 0;

        public static CacheBustData ConvertJsonToData(string data, IDiagnosticLog log)
        {
            var bustData = new CacheBustData();

            try
            {
                JsonValue parsed = null;
                // Text that is not valid JSON gives an empty CacheBustData with LastUpdated left
                // at zero.
                if (!JsonValue.TryParse(data, out parsed))
                {
                    return bustData;
                }

                if (null == parsed)
                {
                    return bustData;
                }

                var resultObj = parsed.GetObject();

                if (null == resultObj) return bustData;

                // Passing null as the default gives null rather than an exception when cache_bust
                // is absent, and GetRecords returns at once for a null reply.
                var cacheBustReply = resultObj.GetNamedObject("cache_bust", null);

                GetRecords(cacheBustReply, "campaign_ids", bustData.m_campaigns, log);
                GetRecords(cacheBustReply, "creative_ids", bustData.m_creatives, log);

                bustData.LastUpdated = JsonUtils.GetLongValueOrDefault(cacheBustReply, "last_updated", k_defaultLastUpdated, log);
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
            }

            return bustData;
        }

        public static Dictionary<string, string> ConvertDataToJson(CacheBustHistory cacheBustHistoryData, string ns)
        {
            var results = new Dictionary<string, string>();

            JsonUtils.GetStandardData(ns, results);

            var records = cacheBustHistoryData.GetRecords();

            // The index i is the record's position in the snapshot, which keeps keys unique. For a
            // campaign record followed by a creative record, this gives
            // cache_bust[0][target]=campaign, cache_bust[0][id], cache_bust[0][event_id], then
            // cache_bust[1][target]=creative and so on. Timestamp, success and placement are not
            // sent.
            for (int i = 0; i < records.Count; i++)
            {
                var rec = records[i];

                if (rec.IsCampaignRecord)
                {
                    results.Add($"cache_bust[{i}][target]", "campaign");
                    results.Add($"cache_bust[{i}][id]", rec.CampaignId);
                }
                else
                {
                    results.Add($"cache_bust[{i}][target]", "creative");
                    results.Add($"cache_bust[{i}][id]", rec.CreativeId);
                }

                results.Add($"cache_bust[{i}][event_id]", rec.EventId);
            }

            return results;
        }

        private static void GetRecords(
            JsonObject reply,
            string array_name,
            List<CacheBustDataRow> bustData,
            IDiagnosticLog log
        )
        {
            try
            {
                if (null == reply) return;

                var campaignRecs = reply.GetNamedArray(array_name, null);
                var numCampRecs = campaignRecs.Count;
                for (uint i = 0; i < numCampRecs; i++)
                {
                    // Each row has its own try, so a row without an id or timestamp, or with the
                    // wrong type, is logged and skipped. For example, with three rows where the
                    // second lacks an id, two rows are added.
                    try
                    {
                        var camp = campaignRecs.GetObjectAt(i);

                        var campRec = new CacheBustDataRow(
                            camp.GetNamedString(k_id),
                            (long)camp.GetNamedNumber(k_timestamp_bust_end)
                        );

                        bustData.Add(campRec);
                    }
                    catch (Exception ex)
                    {
                        log?.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                log?.Error(ex.ToString());
            }
        }
    }
}
