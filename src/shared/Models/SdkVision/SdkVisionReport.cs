/*
 * Turns a list of ad view rows into a flat dictionary of bracketed keys, with one indexed group of
 * entries per configured time window. GenerateReport walks the windows in order. For each window,
 * GetDataInWindow filters and sorts the rows, ReportAggregates writes the overall totals, and then
 * the campaign, creative and advertiser breakdowns are added when the constructor flags turn them
 * on. Every helper adds to the one dictionary passed down, and the window index inside each key
 * keeps the keys apart. An empty window list yields a single empty-array entry instead of any
 * per-window entries.
 */
using System.Collections.Generic;
using System.Linq;
using DraleRel.shared;
using DraleRel.utils;

namespace DraleRel.shared.Models.SdkVision
{
    /// <summary>
    /// Contains the details of the aggregate report for SDKVision.
    /// Handles the conversion of the comprehensive report into the simpler chunks necessary for the Token API.
    /// </summary>
    class SdkVisionReport : ModelBase
    {
        /// <summary>
        /// Key under which the cache string is reported unchanged whenever it is not null.
        /// </summary>
        private const string k_sdk_vision_data_science_key = "[user][vision][data_science_cache]";

        private string m_dataScienceCache;
        /// <summary>
        /// Each value is passed to MiscUtils.GetTimeStampForNDaysAgo as a cutoff and produces one
        /// indexed block; e.g. a list holding 1 and 7 yields blocks [0] and [1].
        /// </summary>
        private List<int> m_aggregateTimeWindow;
        /// <summary>
        /// Maximum number of items in each breakdown list; groups past it are dropped from the
        /// report.
        /// </summary>
        private int m_viewLimit;
        private bool m_sendCreativeDetails;
        private bool m_sendCampaignDetails;
        private bool m_sendAdvertiserDetails;
        private List<SdkVisionDataRow> m_data;

        internal SdkVisionReport(string nameSpace, List<SdkVisionDataRow> data, string dataScienceCache, List<int> aggregateTimeWindow, int viewLimit, bool sendCreativeDetails, bool sendCampaignDetails, bool sendAdvertiserDetails)
            : base(nameSpace)
        {
            m_dataScienceCache = dataScienceCache;
            // The window list is copied, so later changes to the caller's list do not alter the
            // report; the data list below is kept by reference and read only when GenerateReport
            // runs.
            m_aggregateTimeWindow = new List<int>(aggregateTimeWindow);
            m_viewLimit = viewLimit;
            m_sendCreativeDetails = sendCreativeDetails;
            m_sendCampaignDetails = sendCampaignDetails;
            m_sendAdvertiserDetails = sendAdvertiserDetails;
            m_data = data;
        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<SdkVisionReport>();
        }

        internal Dictionary<string, string> GenerateReport()
        {
            Dictionary<string, string> reportData = new Dictionary<string, string>();
            // The cache entry is optional; a null cache adds nothing.
            if (m_dataScienceCache != null)
            {
                reportData.Add(k_sdk_vision_data_science_key, m_dataScienceCache);
            }

            int windowCounter = 0;

            // With no windows the report holds only the optional cache entry and an aggregate key
            // set to an empty JSON array.
            if (m_aggregateTimeWindow.Count() <= 0)
            {
                reportData.Add(string.Format("[user][vision][aggregate]", string.Empty), "[]");
                return reportData;
            }

            // Each window gets the next index even when two windows share a value, so
            // Dictionary.Add never meets a repeated key here.
            foreach (int window in m_aggregateTimeWindow)
            {
                // Rows come back newest first; ReportAggregates and the breakdown methods rely on
                // that order.
                List<SdkVisionDataRow> releventData = GetDataInWindow(window);

                reportData.Add(string.Format("[user][vision][aggregate][{0}][window]", windowCounter), window.ToString());

                ReportAggregates(reportData, windowCounter, releventData);

                if (m_sendCampaignDetails)
                {
                    ReportCampaignAggregates(reportData, windowCounter, releventData);
                }

                if (m_sendCreativeDetails)
                {
                    ReportCreativeAggregates(reportData, windowCounter, releventData);
                }

                if (m_sendAdvertiserDetails)
                {
                    ReportAdvertiserAggregates(reportData, windowCounter, releventData);
                }

                windowCounter++;
            }

            return reportData;
        }

        private void ReportCampaignAggregates(Dictionary<string, string> reportData, int counter, List<SdkVisionDataRow> releventData)
        {
            // GroupBy keeps groups in the order in which each key first appears. Because the rows
            // are newest first, the groups come out ordered by most recent view. A group is never
            // empty, so FirstOrDefault never returns null here.
            var campaignViews = from c in releventData
                                group c by c.CampaignId into g
                                select new
                                {
                                    CampaignId = g.Key,
                                    Count = g.Count(),
                                    MaxTimeStamp = g.OrderByDescending(s => s.Timestamp).FirstOrDefault().Timestamp
                                };
            // Take keeps the m_viewLimit most recently viewed campaigns; e.g. views of A, B, A, C
            // (newest first) with a limit of 2 give A with count 2 and B with count 1, and C is
            // left out.
            var topViews = campaignViews.ToList().Take(m_viewLimit).ToList();

            int counter1 = 0;
            // A window with no rows still reports the breakdown as an empty array, so the key
            // always exists.
            if (topViews.Count <= 0)
            {
                reportData.Add(string.Format("[user][vision][aggregate][{0}][campaign_details]", counter), "[]");
            }

            foreach (var view in topViews)
            {
                // Each campaign gets its own sub-index so that its three fields share one key
                // prefix.
                reportData.Add(string.Format("[user][vision][aggregate][{0}][campaign_details][{1}][campaign_id]", counter, counter1), view.CampaignId);
                reportData.Add(string.Format("[user][vision][aggregate][{0}][campaign_details][{1}][view_count]", counter, counter1), view.Count.ToString());
                reportData.Add(string.Format("[user][vision][aggregate][{0}][campaign_details][{1}][last_time_viewed]", counter, counter1), view.MaxTimeStamp.ToString());
                counter1++;
            }
        }

        private void ReportCreativeAggregates(Dictionary<string, string> reportData, int counter, List<SdkVisionDataRow> releventData)
        {
            // Same grouping, ordering and limit as the campaign breakdown, keyed by creative id.
            var creativeViews = from c in releventData
                                group c by c.CreativeId into g
                                select new
                                {
                                    CreativeId = g.Key,
                                    Count = g.Count(),
                                    MaxTimeStamp = g.OrderByDescending(s => s.Timestamp).FirstOrDefault().Timestamp
                                };
            var topViews = creativeViews.ToList().Take(m_viewLimit).ToList();

            int counter1 = 0;
            if (topViews.Count <= 0)
            {
                reportData.Add(string.Format("[user][vision][aggregate][{0}][creative_details]", counter), "[]");
            }
            foreach (var view in topViews)
            {
                reportData.Add(string.Format("[user][vision][aggregate][{0}][creative_details][{1}][creative_id]", counter, counter1), view.CreativeId);
                reportData.Add(string.Format("[user][vision][aggregate][{0}][creative_details][{1}][view_count]", counter, counter1), view.Count.ToString());
                reportData.Add(string.Format("[user][vision][aggregate][{0}][creative_details][{1}][last_time_viewed]", counter, counter1), view.MaxTimeStamp.ToString());
                counter1++;
            }
        }

        private void ReportAdvertiserAggregates(Dictionary<string, string> reportData, int counter, List<SdkVisionDataRow> releventData)
        {
            // Same grouping, ordering and limit as the campaign breakdown, keyed by advertiser app
            // id and reported as advertiser_id.
            var advertiserViews = from c in releventData
                                  group c by c.AdvertiserAppId into g
                                  select new
                                  {
                                      AdvertiserAppId = g.Key,
                                      Count = g.Count(),
                                      MaxTimeStamp = g.OrderByDescending(s => s.Timestamp).FirstOrDefault().Timestamp
                                  };
            var topViews = advertiserViews.ToList().Take(m_viewLimit).ToList();
            int counter1 = 0;
            if (topViews.Count <= 0)
            {
                reportData.Add(string.Format("[user][vision][aggregate][{0}][advertiser_details]", counter), "[]");
            }

            foreach (var view in topViews)
            {
                reportData.Add(string.Format("[user][vision][aggregate][{0}][advertiser_details][{1}][advertiser_id]", counter, counter1), view.AdvertiserAppId);
                reportData.Add(string.Format("[user][vision][aggregate][{0}][advertiser_details][{1}][view_count]", counter, counter1), view.Count.ToString());
                reportData.Add(string.Format("[user][vision][aggregate][{0}][advertiser_details][{1}][last_time_viewed]", counter, counter1), view.MaxTimeStamp.ToString());
                counter1++;
            }
        }

        /// <summary>
        /// Since the rows are newest first, element zero holds the last viewed creative. An empty
        /// window reports the null JSON constant and a count of zero, and a blank creative id is
        /// also reported as the null constant.
        /// </summary>
        private static void ReportAggregates(Dictionary<string, string> reportData, int counter, List<SdkVisionDataRow> releventData)
        {
            string lastViewedId = string.Empty;
            int totalCount = 0;

            if (releventData.Count > 0)
            {
                lastViewedId = releventData[0].CreativeId;
                totalCount = releventData.Count;
            }

            reportData.Add(string.Format("[user][vision][aggregate][{0}][last_viewed_creative_id]", counter), string.IsNullOrWhiteSpace(lastViewedId) ? Constants.k_nullJsonValue : lastViewedId);
            reportData.Add(string.Format("[user][vision][aggregate][{0}][total_view_count]", counter), totalCount.ToString());
        }

        private List<SdkVisionDataRow> GetDataInWindow(int window)
        {
            long windowTimeStamp = MiscUtils.GetTimeStampForNDaysAgo(window);
            // Only rows strictly newer than the cutoff are kept, so a view exactly at the cutoff
            // is excluded; the rest are sorted newest first for the callers.
            return m_data.Where(t => t.Timestamp > windowTimeStamp).OrderByDescending(s => s.Timestamp).ToList();
        }
    }
}
