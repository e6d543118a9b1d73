/*
 * Records each ad view as a row in a local database and turns recent rows into a key/value report
 * that is merged into outgoing request data. Server replies set the behaviour:
 * GetSdkVisionSettings and RememberDataScienceCacheField store the on/off flag, view limits, time
 * windows, detail flags and a cache string in m_parameters, which report building then reads. The
 * constructor starts database setup without awaiting it, and m_ready completes with true or false
 * when setup ends. DatabaseChanged is raised after setup, after each save, after trimming and
 * after a purge.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Data.Json;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models;
using DraleRel.shared.Models.SdkVision;
using DraleRel.utils;

namespace DraleRel.shared.Controllers
{
    internal class SdkVisionController : LoggableBase<CleverCacheController>, ISdkVisionController
    {
        /// <summary>
        /// Shared settings store: every setter below writes into it and each report is built from
        /// its current values.
        /// </summary>
        internal SdkVisionParameters m_parameters;
        private SdkVisionDatabase m_database;
        /// <summary>
        /// Gates SaveAdView and AddSdkVisionDataIfNeeded only; reads, purges and the string report
        /// methods run whether or not it is set.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Backing table for DatabaseChanged, created on first use by
        /// GetOrCreateEventRegistrationTokenTable; InvocationList is null when nobody has
        /// subscribed, which is why each raise uses ?.Invoke.
        /// </summary>
        private EventRegistrationTokenTable<EventHandler> m_DatabaseChanged;

        internal event EventHandler DatabaseChanged
        {
            add { EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DatabaseChanged).AddEventHandler(value); }
            remove { EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DatabaseChanged).RemoveEventHandler(value); }
        }

        private EventRegistrationTokenTable<EventHandler> m_DataScienceCacheFieldChanged;

        internal event EventHandler DataScienceCacheFieldChanged
        {
            add { EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DataScienceCacheFieldChanged).AddEventHandler(value); }
            remove { EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DataScienceCacheFieldChanged).RemoveEventHandler(value); }
        }

        private bool m_initialized = false;
        /// <summary>
        /// Completed by Initialize, with true when database setup succeeds and false when it
        /// throws, so waiters learn that setup finished but not whether it worked unless they read
        /// the result.
        /// </summary>
        private TaskCompletionSource<bool> m_ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// Failures while building the parameters or the database are logged rather than rethrown,
        /// so construction itself does not fail.
        /// </summary>
        public SdkVisionController(string nameSpace) : base(nameSpace)
        {
            try
            {
                m_parameters = new SdkVisionParameters(nameSpace);
                m_database = new SdkVisionDatabase(nameSpace);
                Initialize();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Runs as async void because the constructor cannot await it; callers see completion
        /// through m_ready or DatabaseChanged. m_initialized is set before the event is raised so
        /// handlers that read or purge the database pass the initialization checks.
        /// </summary>
        private async void Initialize()
        {
            try
            {
                if (!m_initialized)
                {
                    try
                    {
                        await m_database.Initialize();
                        m_initialized = true;
                        EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DatabaseChanged).InvocationList?.Invoke(this, EventArgs.Empty);
                        m_ready.SetResult(true);
                    }
                    catch (Exception ex)
                    {
                        m_ready.SetResult(false);
                        m_log.Error(ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Waits only on database setup; the list holds that single task.
        /// </summary>
        public async Task WaitForCompletionOfAllTasks()
        {
            List<Task> tasks = new List<Task>();
            tasks.Add(m_ready.Task);
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Stores the value as given, including null, then raises DataScienceCacheFieldChanged so
        /// listeners can react to the new value.
        /// </summary>
        public void SetDataScienceCache(string value)
        {
            try
            {
                var newValue = value;
                m_parameters.DataScienceCache = newValue;
                EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DataScienceCacheFieldChanged).InvocationList?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }

        }

        /// <summary>
        /// Parses a comma-separated list of day counts. For example, "1, 7,x,30" yields [1, 7, 30]
        /// and logs "x". A null value installs the defaults. An empty string or a list with no
        /// valid entries leaves the window empty, and reports then read no rows.
        /// </summary>
        internal void SetAggregateTimeWindow(string value)
        {
            try
            {
                // Cleared first so new values replace the old list instead of adding to it.
                m_parameters.AggregateTimeWindow.Clear();

                if (value == null)
                {
                    m_log.Error(string.Format("Bad value for Aggregate Time Window {0}; reverting to default.", value));
                    m_parameters.AggregateTimeWindow.AddRange(SdkVisionParameters.k_defaultAggregateTimeWindow);
                }
                else
                {
                    string[] splitValue = value.Split(',');

                    foreach (string splitItem in splitValue)
                    {
                        int convertedValue;

                        if (int.TryParse(splitItem.Trim(), out convertedValue))
                        {

                            m_parameters.AggregateTimeWindow.Add(convertedValue);
                        }
                        else
                        {
                            m_log.Error(string.Format("Bad values for Aggregate Time Window {0} - {1}", splitItem, value));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                m_parameters.AggregateTimeWindow.Clear();
                // Any unexpected failure leaves the default window rather than a partly filled
                // list.
                m_parameters.AggregateTimeWindow.AddRange(SdkVisionParameters.k_defaultAggregateTimeWindow);
            }
        }

        /// <summary>
        /// ParseViewLimit passes this overload as its Action&lt;int&gt;, so numeric server values
        /// skip the string overload's fallback default.
        /// </summary>
        internal void SetDeviceViewLimit(int value)
        {
            try
            {
                m_parameters.DeviceViewLimit = value;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Convert.ToInt32 returns 0 for a null string and throws for text like "abc". In that case
        /// the limit falls back to 1000.
        /// </summary>
        internal void SetDeviceViewLimit(string text)
        {
            try
            {
                SetDeviceViewLimit(Convert.ToInt32(text));
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                SetDeviceViewLimit(1000);
            }
        }

        internal void SetWifiViewLimit(int value)
        {
            try
            {
                m_parameters.WifiViewLimit = value;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Returns null, rather than waiting, when setup has not finished. A caller can await
        /// WaitForCompletionOfAllTasks first to avoid this.
        /// </summary>
        public async Task<List<SdkVisionDataRow>> GetCurrentDatabaseData()
        {
            if (!m_initialized)
            {
                m_log.Error("Can't read Database if Sdk Vision is not Initialized.");
                return null;
            }
            return await m_database.GetAllRecords();
        }

        /// <summary>
        /// Text that does not parse makes the Wi-Fi limit fall back to 100.
        /// </summary>
        internal void SetWifiViewLimit(string text)
        {
            try
            {
                SetWifiViewLimit(Convert.ToInt32(text));
            }
            catch (Exception ex)
            {
                SetWifiViewLimit(100);
                m_log.Error(ex.ToString());
            }
        }

        internal void SetWwanViewLimit(int value)
        {
            try
            {
                m_parameters.WwanViewLimit = value;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Text that does not parse makes the mobile-data limit fall back to 50.
        /// </summary>
        internal void SetWwanViewLimit(string text)
        {
            try
            {
                SetWwanViewLimit(Convert.ToInt32(text));
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                SetWwanViewLimit(50);
            }
        }
        /// <summary>
        /// Read when the report is built to decide whether creative-level details are included. The
        /// campaign and advertiser setters below work the same way.
        /// </summary>
        internal void SetShouldSendCreativeDetails(Boolean value)
        {
            try
            {
                m_parameters.SendCreativeDetails = value;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }
        internal void SetShouldSendCampaignDetails(Boolean value)
        {
            try
            {
                m_parameters.SendCampaignDetails = value;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }
        internal void SetShouldSendAdvertiserDetails(Boolean value)
        {
            try
            {
                m_parameters.SendAdvertiserDetails = value;
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Appends the stored row count to the parameters' own text. It returns null if either part
        /// throws.
        /// </summary>
        internal string GetParametersReport()
        {
            try
            {
                var report = new StringBuilder(m_parameters.ToString());
                report.AppendLine(string.Format("Current Items in Database : {0}", m_database.GetRecordCount()));
                return report.ToString();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Loads only rows newer than the largest window. For example, windows [1, 7, 30] load the
        /// last 30 days. The full window list, the cache string, the given view limit and the
        /// detail flags then go to SdkVisionReport, which produces the key/value pairs. With no
        /// windows, an empty row list is passed.
        /// </summary>
        private async Task<Dictionary<string, string>> GetSdkVisionReportAsDictionary(int viewLimit)
        {
            var currentData = new List<SdkVisionDataRow>();

            if (m_parameters.AggregateTimeWindow.Count() > 0)
            {
                long timestampOfOldestDataRowToConsider = MiscUtils.GetTimeStampForNDaysAgo(m_parameters.AggregateTimeWindow.Max());
                currentData = await m_database.GetMostRecentRecords(timestampOfOldestDataRowToConsider);
            }

            var report = new SdkVisionReport(m_nameSpace, currentData, m_parameters.DataScienceCache, m_parameters.AggregateTimeWindow, viewLimit, m_parameters.SendCreativeDetails, m_parameters.SendCampaignDetails, m_parameters.SendAdvertiserDetails);
            var x = report.GenerateReport();
            return x;
        }

        /// <summary>
        /// Serialises the same dictionary that AddSdkVisionDataIfNeeded merges into request data,
        /// so both forms carry the same pairs.
        /// </summary>
        private async Task<string> GetSdkVisionReportAsString(int viewLimit)
        {
            var reportAsDictionary = await GetSdkVisionReportAsDictionary(viewLimit);
            string reportAsString = JsonUtils.DictionaryToJson(reportAsDictionary, false).Stringify();
            return reportAsString;
        }

        /// <summary>
        /// Uses the mobile-data limit and returns null instead of throwing on failure. The Wi-Fi
        /// variant below does the same with the Wi-Fi limit.
        /// </summary>
        internal async Task<string> GetSdkVisionReportForWwanAsString()
        {
            try
            {
                return await GetSdkVisionReportAsString(m_parameters.WwanViewLimit);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

        internal async Task<string> GetSdkVisionReportForWifiAsString()
        {
            try
            {
                return await GetSdkVisionReportAsString(m_parameters.WifiViewLimit);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Adds report pairs to the caller's dictionary in place. It does nothing when disabled and
        /// only logs if report building fails.
        /// </summary>
        public async Task AddSdkVisionDataIfNeeded(Dictionary<string, string> data)
        {
            try
            {
                var sdkVisionItems = new Dictionary<string, string>();

                if (Enabled)
                {
                    // Only Wi-Fi selects the Wi-Fi limit; every other connection type, including
                    // unknown ones, uses the mobile-data limit.
                    if (new ConnectionInfo(m_nameSpace).ConnectionType == ConfigConnectionType.WIFI)
                    {
                        sdkVisionItems = await GetSdkVisionReportAsDictionary(m_parameters.WifiViewLimit);
                    }
                    else
                    {
                        sdkVisionItems = await GetSdkVisionReportAsDictionary(m_parameters.WwanViewLimit);
                    }
                    data.Merge(sdkVisionItems);
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Fire-and-forget, so callers cannot await the save or see its errors, which are logged
        /// here. The order is save, notify, then trim to DeviceViewLimit, with a second
        /// notification only when trimming reports that it removed rows.
        /// </summary>
        public async void SaveAdView(string placement, AdBundle playingBundle)
        {
            try
            {
                if (!Enabled)
                {
                    m_log.Info("Not saving Ad Views in SDK Vision db, because SDK Vision is disabled.");
                    return;
                }

                string campaign;
                string creative;
                // Splits the bundle's single campaign string into separate campaign and creative
                // ids for the row.
                MiscUtils.ParseCampaignAndCreative(playingBundle.Campaign, out campaign, out creative, m_log);

                var dataRow = new SdkVisionDataRow
                {
                    Timestamp = MiscUtils.GetTimeStamp(),
                    AdvertiserAppId = JsonUtils.ParseAdvertiserId(playingBundle.RequestAd, m_log),
                    PlacementId = placement,
                    CampaignId = campaign,
                    CreativeId = creative,
                    EventId = playingBundle.Id
                };

                m_database.SaveRecord(dataRow);

                EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DatabaseChanged).InvocationList?.Invoke(this, EventArgs.Empty);

                if (await m_database.DeleteRecordsIfTooMany(m_parameters.DeviceViewLimit))
                {
                    EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DatabaseChanged).InvocationList?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Refuses to purge before setup has finished and logs instead. After a purge, listeners
        /// are told the contents changed.
        /// </summary>
        internal void ClearDatabase()
        {
            try
            {
                if (!m_initialized)
                {
                    m_log.Error("Can't purge Database if Sdk Vision is not Initialized.");
                    return;
                }

                m_database.DeleteAllRecords();
                EventRegistrationTokenTable<EventHandler>.GetOrCreateEventRegistrationTokenTable(ref m_DatabaseChanged).InvocationList?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// A reply without the key sets the cache to null, so a value from an earlier reply is not
        /// sent with later reports.
        /// </summary>
        public void RememberDataScienceCacheField(JsonObject reply)
        {
            try
            {
                if (!reply.Keys.Contains("data_science_cache"))
                {
                    SetDataScienceCache(null);
                    return;
                }

                string dataScienceCache = JsonUtils.GetStringValue(reply, "data_science_cache", m_log);
                SetDataScienceCache(dataScienceCache);
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Applies the "vision" section of a server reply. Each sub-setting changes only when its
        /// key is present, except the time window, which reverts to defaults when missing. A
        /// missing section or any exception disables the feature. Settings applied before an
        /// exception stay in place.
        /// </summary>
        public void GetSdkVisionSettings(JsonObject reply)
        {
            try
            {
                const String visionKey = "vision";
                JsonObject visionSection = reply.GetNamedObject(visionKey, null);
                if (visionSection != null)
                {
                    Enabled = visionSection.GetNamedValue<Boolean>("enabled");

                    List<String> visionAggregationFilters = JsonUtils.GetStringListFromJson(visionSection, "aggregation_filters", m_log);
                    if (visionAggregationFilters != null)
                    {
                        // Filters are lower-cased before matching, so "Creative_Details" and
                        // "creative_details" both turn that detail on. When the list is absent,
                        // the three detail flags keep their previous values.
                        visionAggregationFilters = visionAggregationFilters.Select(x => x.ToLower()).ToList();
                        SetShouldSendCreativeDetails(visionAggregationFilters.Contains("creative_details"));
                        SetShouldSendCampaignDetails(visionAggregationFilters.Contains("campaign_details"));
                        SetShouldSendAdvertiserDetails(visionAggregationFilters.Contains("advertiser_details"));
                    }

                    List<int> aggregate_time_windows = JsonUtils.GetIntListFromJson(visionSection, "aggregation_time_windows", m_log);
                    if (aggregate_time_windows == null)
                    {
                        SetAggregateTimeWindow(null);
                    }
                    else
                    {
                        // Re-joins the parsed integers into comma text so the string parser and
                        // its error handling are reused. For example, [1,7,30] becomes "1,7,30".
                        SetAggregateTimeWindow(string.Join(",", aggregate_time_windows));
                    }

                    const String viewLimitKey = "view_limit";
                    JsonObject viewLimit = visionSection.GetNamedObject(viewLimitKey, null);
                    // Each of the three limits is set only if its key exists in "view_limit";
                    // absent keys keep the current limit.
                    if (viewLimit != null)
                    {
                        ParseViewLimit("device", viewLimit, SetDeviceViewLimit);
                        ParseViewLimit("wifi", viewLimit, SetWifiViewLimit);
                        ParseViewLimit("mobile", viewLimit, SetWwanViewLimit);
                    }
                }
                else
                {
                    m_log.Info("Server didn't send correct 'vision' section in /config response;  SDK vision will be disabled.");
                    Enabled = false;
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
                Enabled = false;
            }

            // Checked after both the success and failure paths, so this message covers a disabled
            // flag from the server, a missing section and an exception.
            if (!Enabled)
            {
                m_log.Info("Sdk Vision has been disabled by server.");
            }
        }

        /// <summary>
        /// JSON numbers arrive as doubles, and the cast truncates toward zero, so 99.9 becomes 99.
        /// A failure on one key is logged without stopping the caller from parsing the remaining
        /// keys.
        /// </summary>
        private void ParseViewLimit(String key, JsonObject viewLimits, Action<int> SetLimit)
        {
            try
            {
                if (viewLimits.Keys.Contains(key))
                {
                    double viewLimit = viewLimits.GetNamedNumber(key);
                    SetLimit((int)viewLimit);
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }
    }
}
