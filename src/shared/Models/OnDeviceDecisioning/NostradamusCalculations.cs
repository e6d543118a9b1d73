/*
 * Turns the history of seen ads into per-id view counts and uses those counts to finish each
 * candidate's score. GetCountsOfSdkVisionData tallies how often each creative, advertiser and
 * campaign id occurs, keyed by the three constants below. CalculateDotProduct then looks up the
 * candidate's creative and advertiser counts, picks a weight for each count from the candidate's
 * tiered tables, and adds weight times count to the server's partial score. The same counts
 * dictionary can also be written into a JSON object as a report; campaign counts are tallied and
 * reported but not used in scoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Json;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.SdkVision;

namespace DraleRel.shared.Models.OnDeviceDecisioning
{
    /// <summary>
    /// This class is responsible for doing all the calculations for Nostradamus
    /// </summary>
    class NostradamusCalculations
    {
        #region UseForInstanceManager
        /// <summary>
        /// These keys name the three tallies in the counts dictionary and are also the property
        /// names in the JSON report.
        /// </summary>
        internal const string k_advertiserIdCounts = "advertiser_app_id_counts";
        internal const string k_creativeIdCounts ="creative_id_counts";
        internal const string k_campaignIdCounts = "campaign_id_counts";
        #endregion // endregion UseForInstanceManager

        internal static void CalculateDotProduct(MeisterCandidate candidate, Dictionary<string,Dictionary<string, int>>sdkVisionData, IDiagnosticLog log)
        {
            // Starts from the server's partial score and adds five terms: two from the creative's
            // view count and three from the advertiser's.
            var dotProductTotal = candidate.partial_dot_product;
            // If any term throws, the error is logged and the finally block still stores the sum
            // reached so far as final_dot_product.
            try
            {
                // A missing tally, an unseen id or an empty weight table contributes 0 rather than
                // failing, so a candidate never seen before keeps its partial score.
                dotProductTotal += DoWeightCalculation(candidate.creative_id, TryToGetVisionData(k_creativeIdCounts, sdkVisionData), candidate.n_total_views_weights);
                dotProductTotal += DoWeightCalculation(candidate.creative_id, TryToGetVisionData(k_creativeIdCounts, sdkVisionData), candidate.advertiser_app_id_and_n_total_views_weights);
                
                dotProductTotal += DoWeightCalculation(candidate.advertiser_app_id, TryToGetVisionData(k_advertiserIdCounts, sdkVisionData), candidate.n_advertiser_views_weights);
                dotProductTotal += DoWeightCalculation(candidate.advertiser_app_id, TryToGetVisionData(k_advertiserIdCounts, sdkVisionData), candidate.advertiser_app_id_and_n_advertiser_views_weights);
                dotProductTotal += DoWeightCalculation(candidate.advertiser_app_id, TryToGetVisionData(k_advertiserIdCounts, sdkVisionData), candidate.publisher_app_id_and_advertiser_app_id_and_n_advertiser_views_weights);
            }
            catch (Exception e)
            {
                if (log != null)
                    log.Error(e.ToString());
            }
            finally { candidate.final_dot_product = dotProductTotal; }
        }

        private static Dictionary<string, int> TryToGetVisionData(string key, Dictionary<string, Dictionary<string, int>> sdkVisionData)
        {
            Dictionary<string, int> retval;
            // Returns null for a missing tally, which DoWeightCalculation turns into a zero
            // contribution.
            if(sdkVisionData.TryGetValue(key, out retval))
            {
                return retval;
            }
            return null;

        }

        private static double DoWeightCalculation(string id, Dictionary<string, int> idsAndCounts, Dictionary<string, double> weights)
        {
            if (idsAndCounts == null)
                return 0.0;
            // An id with no recorded views yields 0, so the weight tables are consulted only for
            // ids seen at least once.
            if (string.IsNullOrWhiteSpace(id))
                return 0.0;
            if (!idsAndCounts.Keys.Contains(id))
                return 0.0;

            // Example: count 3 with tiers {"1":0.5,"5":0.2,"other":0.1} picks 0.2, which gives 3 *
            // 0.2 = 0.6.
            var count = idsAndCounts[id];
            var weight = ChooseWeight(weights, count);
            var productTotal = weight * count;
            return productTotal;
        }

        /// <summary>
        /// Walks the tier keys in ascending numeric order and takes the weight of the first bound
        /// strictly above the count, so a count equal to a bound moves to the next tier. The
        /// non-numeric key comes last and catches counts beyond every bound. With tiers 1, 5 and
        /// other, count 5 skips 1 and 5 and takes other's weight, while count 0 takes tier 1's
        /// weight.
        /// </summary>
        private static double ChooseWeight(Dictionary<string, double> weights, int count)
        {
            double retval = 0.0;
            // With no tiers the weight is zero, so the term adds nothing.
            if (weights == null || weights.Count <= 0)
                return 0.0;

            foreach(var key in SortByWeightKeys(weights))
            {
                if (int.TryParse(key, out int retincrem))
                {
                    if (count < retincrem)
                    {
                        retval = weights[key];
                        break;
                    }
                    continue;
                }
                retval = weights[key];
                break;
            }
            return retval;
        }

        /// <summary>
        /// Numeric keys are trimmed, parsed and sorted as integers, so 10 follows 5 rather than 1,
        /// and they are returned in the integers' ToString form. Only the last non-numeric key met
        /// is kept, and it is appended after the numbers.
        /// </summary>
        private static List<string> SortByWeightKeys(Dictionary<string, double> weights)
        {
            List<string> retval = new List<string>();

            List<int> sortableList = new List<int>();
            string noneSortable = null;
            foreach (var key in weights.Keys)
            {
                if(int.TryParse(key.Trim(), out int keyInt))
                {
                    sortableList.Add(keyInt);
                    continue;
                }
                noneSortable = key;

            }
            sortableList.Sort();
            foreach (var item in sortableList)
            {
                retval.Add(item.ToString());
            }
            if (noneSortable != null)
                retval.Add(noneSortable);
            return retval;
        }

        internal static Dictionary<string, Dictionary<string, int>> GetCountsOfSdkVisionData(List<SdkVisionDataRow> data, IDiagnosticLog log)
        {
            var advertiserIdCounts = new Dictionary<string, int>();
            var creativeIdCounts = new Dictionary<string, int>();
            var campaignIdCounts = new Dictionary<string, int>();

            // Each row counts once toward its creative, its advertiser and its campaign; a row
            // missing any of the three ids is logged and counts toward none.
            foreach (var item in data)
            {
                if (string.IsNullOrWhiteSpace(item.CreativeId) || string.IsNullOrWhiteSpace(item.AdvertiserAppId) || string.IsNullOrWhiteSpace(item.CampaignId))
                {
                    log.Error($"Bad SDK Vision Data {item.ToString()}");
                    continue;
                }

                IncrementDictionaryCount(creativeIdCounts, item.CreativeId);
                IncrementDictionaryCount(advertiserIdCounts, item.AdvertiserAppId);
                IncrementDictionaryCount(campaignIdCounts, item.CampaignId);
            }

            // All three tallies are present even when empty, which the direct indexing in
            // GetJsonReportForCurrentSdkVisionCounts relies on.
            var retval = new Dictionary<string, Dictionary<string, int>>();
            retval.Add(k_advertiserIdCounts, advertiserIdCounts);
            retval.Add(k_creativeIdCounts, creativeIdCounts);
            retval.Add(k_campaignIdCounts, campaignIdCounts);
            return retval;
        }

        /// <summary>
        /// Generate the SDK Vision Review of the current Sdk Vision counts
        /// </summary>
        /// <param name="data"></param>
        /// <param name="parent"></param>
        internal static void GetJsonReportForCurrentSdkVisionCounts(Dictionary<string, Dictionary<string, int>> data, JsonObject parent)
        {
            // Indexes the three keys directly, so data must come from GetCountsOfSdkVisionData or
            // otherwise hold all three tallies.
            var advertiserIds = JsonUtils.DictionaryToJson(ConvertIntsToStrings(data[k_advertiserIdCounts]));
            var creativeIds = JsonUtils.DictionaryToJson(ConvertIntsToStrings(data[k_creativeIdCounts]));
            var campaignIds = JsonUtils.DictionaryToJson(ConvertIntsToStrings(data[k_campaignIdCounts]));

            parent.Add(k_advertiserIdCounts, advertiserIds);
            parent.Add(k_creativeIdCounts, creativeIds);
            parent.Add(k_campaignIdCounts, campaignIds);
        }

        /// <summary>
        /// Converts each count to a string, so 3 becomes "3", because DictionaryToJson is called
        /// here with string values.
        /// </summary>
        private static Dictionary<string,string> ConvertIntsToStrings(Dictionary<string, int>campaignIds)
        {
            var retval = new Dictionary<string, string>();
            foreach (var key in campaignIds)
            {
                retval.Add(key.Key, key.Value.ToString());
            }
            return retval;
        }

        private static void IncrementDictionaryCount(Dictionary<string, int> dict, string value)
        {
            // The first sighting of an id stores 1, and each later sighting adds 1.
            if (dict.ContainsKey(value))
            {
                dict[value] += 1;
                return;
            }
            dict[value] = 1;
        }

    }
}
