/*
 * Reads the scoring service's JSON reply into MeisterResponseData, reads the scoring endpoint and
 * the enabled flag from a configuration reply, and writes scored candidates back out as a JSON
 * report. Parsing is all-or-nothing: a malformed or missing required field makes
 * ParseMeisterResponseData return null. GenerateNostradamusReport reads final_dot_product, so
 * CalculateDotProduct must run on each candidate first or the report carries zeros. Most constants
 * are JSON property names shared by the parser and the report.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Data.Json;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models.OnDeviceDecisioning
{
    class NostradamusMeisterJson
    {
        #region RequestJsonConstants

        /// <summary>
        /// Written under odd_version at the top of every report.
        /// </summary>
        private const string k_sdk_on_device_decisioning_version = "1";
        const string k_platform_version = "platform_version";
        const string k_candidate_list = "candidate_list";
        /// <summary>
        /// These three are internal, so other classes can use the same id property names.
        /// </summary>
        internal const string k_creative_id = "creative_id";
        internal const string k_campaign_id = "campaign_id";
        internal const string k_advertiser_app_id = "advertiser_app_id";
        const string k_model_weights = "model_weights";
        const string k_n_advertiser_views = "n_advertiser_views";
        const string k_partial_dot_product = "partial_dot_product";
        const string k_n_total_views = "n_total_views";
        const string k_advertiser_app_id_and_n_advertiser_views = "advertiser_app_id_and_n_advertiser_views";
        const string k_advertiser_app_id_and_n_total_views = "advertiser_app_id_and_n_total_views";
        const string k_publisher_app_id_and_advertiser_app_id_and_n_advertiser_views = "publisher_app_id_and_advertiser_app_id_and_n_advertiser_views";
        const string k_odd_version = "odd_version";
        const string k_final_dot_product = "final_dot_product";
        

        internal static MeisterResponseData ParseMeisterResponseData(string input, string nameSpace, IDiagnosticLog log = null)
        {
            try
            {
                var retval = new MeisterResponseData(nameSpace);
                // Empty or whitespace-only input is logged and returns null, and so does text that
                // is not valid JSON.
                if (string.IsNullOrWhiteSpace(input))
                {
                    if(log != null)
                        log.Error("/nostradamus response was empty or null");
                    return null;
                }

                if (!JsonValue.TryParse(input, out JsonValue smartJson))
                    return null;

                var smartObj = smartJson.GetObject();
                if (smartObj == null)
                    return null;
                // A missing or non-string platform_version throws, and the catch below turns any
                // such failure into a null result.
                retval.PlatformVersion = smartObj[k_platform_version].GetString();

                // Passing null as the default makes a missing candidate_list return null instead
                // of throwing; an empty list gives a response with no candidates.
                var candidateList = smartObj.GetNamedArray(k_candidate_list, null);
                if (candidateList == null)
                    return null;

                foreach (var cand in candidateList)
                {
                    var candidate = new MeisterCandidate();
                    var candObj = cand.GetObject();
                    // GetNamedString and GetNamedNumber throw when a field is missing or has the
                    // wrong type, so one malformed candidate makes the whole parse return null.
                    candidate.creative_id = candObj.GetNamedString(k_creative_id);
                    candidate.campaign_id = candObj.GetNamedString(k_campaign_id);
                    candidate.advertiser_app_id = candObj.GetNamedString(k_advertiser_app_id);
                    candidate.partial_dot_product = (double) candObj.GetNamedNumber(k_partial_dot_product);

                    // model_weights must hold all five tables below, because a missing one throws
                    // and fails the whole parse.
                    var weights = candObj.GetNamedObject(k_model_weights);

                    //"n_advertiser_views", "n_total_views", "advertiser_app_id_and_n_advertiser_views", "advertiser_app_id_and_n_total_views", "publisher_app_id_and_advertiser_app_id_and_n_advertiser_views"
                    FillWeightDictionary(weights, k_n_advertiser_views, candidate.n_advertiser_views_weights);
                    FillWeightDictionary(weights, k_n_total_views, candidate.n_total_views_weights);
                    FillWeightDictionary(weights, k_advertiser_app_id_and_n_advertiser_views, candidate.advertiser_app_id_and_n_advertiser_views_weights);

                    FillWeightDictionary(weights, k_advertiser_app_id_and_n_total_views, candidate.advertiser_app_id_and_n_total_views_weights);
                    FillWeightDictionary(weights, k_publisher_app_id_and_advertiser_app_id_and_n_advertiser_views, candidate.publisher_app_id_and_advertiser_app_id_and_n_advertiser_views_weights);

                    retval.Candidates.Add(candidate);
                }
                return retval;
            }
            catch(Exception e)
            {
                if (log != null)
                    log.Error(e.ToString());
                return null;
            }
        }

        private static void FillWeightDictionary(JsonObject modelWeightsDictionary, string currentDictionaryName, Dictionary<string, double> targetDictionary)
        {
            // Copies each tier key and weight as given, and a non-number value throws. Keys stay
            // strings so ChooseWeight can tell numeric bounds from the non-numeric catch-all.
            var curDict = modelWeightsDictionary.GetNamedObject(currentDictionaryName);
            foreach (var pair in curDict)
            {
                targetDictionary.Add(pair.Key, (double)pair.Value.GetNumber());
            }
            return;
        }

        #endregion // endregion RequestJsonConstants

        internal static string GetOddNostradamusEndpoint(JsonObject endpoints)
        {
            try
            {
                // Any exception while reading the nostradamus entry yields an empty string rather
                // than propagating.
                var retval = JsonUtils.GetNamedValue<string>(endpoints, "nostradamus");
                return retval;
            }
            catch(Exception e)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the current meta data for if On Device Decisioning is enabled.
        /// </summary>
        /// <param name="reply"></param>
        /// <returns></returns>
        internal static bool GetOnDeviceDecisioningEnabled(JsonObject reply)
        {
            try
            {
                // A reply without an odd object, or one where reading enabled throws, counts as
                // disabled.
                var meta_data = reply.GetNamedObject("odd", null);
                if (meta_data != null)
                {
                    var retval = JsonUtils.GetNamedValue<bool>(meta_data, "enabled");
                    return retval;
                }
                return false;
            }
            catch(Exception e)
            {
                return false;
            }
        }

        internal static string GenerateNostradamusReport(MeisterResponseData data)
        {
            // Output shape: {"odd_version":…, "candidate_list":[{"creative_id":…, "campaign_id":…,
            // "advertiser_app_id":…, "final_dot_product":…}]}, with one entry per candidate in
            // list order.
            JsonObject reportData = new JsonObject();
            reportData.Add(k_odd_version, JsonValue.CreateStringValue(NostradamusMeisterJson.k_sdk_on_device_decisioning_version));
            JsonArray candidates = new JsonArray();
            foreach (var item in data.Candidates)
            {
                var jitem = new JsonObject();
                candidates.Add(jitem);
                jitem.Add(k_creative_id, JsonValue.CreateStringValue(item.creative_id));
                jitem.Add(k_campaign_id, JsonValue.CreateStringValue(item.campaign_id));
                jitem.Add(k_advertiser_app_id, JsonValue.CreateStringValue(item.advertiser_app_id));
                // Only the final score is reported; partial scores and weight tables are left out.
                jitem.Add(k_final_dot_product, JsonValue.CreateNumberValue(item.final_dot_product));
            }
            reportData.Add(k_candidate_list, candidates);

            return reportData.ToString();
        }

    }
}
