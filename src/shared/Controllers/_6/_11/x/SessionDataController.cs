/*
 * Turns ad-kit activity into session event rows kept in a local database, and uploads them to the
 * reporting endpoint in batches. The constructor creates the database, hooks window activation and
 * the database's max-records event, and starts database setup without waiting for it. A server
 * config reply passed to UpdateAfterConfigResponse switches recording on or off and sets the batch
 * limit. While recording is off, every Remember method except the start-up and ashwid ones drops
 * its event. When the store reports its limit, SendSessionDataReport drains it into gzip POST
 * requests under a lock, then queues them on the network manager once the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Controllers._6._11.x
{
    /// <summary>
    /// Every public member that does work catches and logs its own exceptions instead of passing
    /// them to the caller, so a failure in the store, the config parsing or the network setup shows
    /// only in the log or in a false or null result.
    /// </summary>
    internal class SessionDataController : LoggableBase<SessionDataController>, ISessionDataController
    {
        #region Constants and Readonly

        /// <summary>
        /// Fallback record limit: it is the default for the config read, replaces any configured
        /// value below 1, and is returned by SessionDataLimit when no database exists.
        /// </summary>
        private const int k_defaultLimit = 40;

        #endregion

        #region Privates

        /// <summary>
        /// Ad controller handed in by UpdateAfterConfigResponse or WatchForEndOfInitialization;
        /// both writes happen under m_syncObject.
        /// </summary>
        private ZentezaAdController m_sdk;
        /// <summary>
        /// Event store that all Remember methods write to and both report methods drain; its
        /// max-records event is what starts an upload.
        /// </summary>
        internal shared.Models.SessionData.SessionDataDatabase m_sessionDataDatabase;

        /// <summary>
        /// Lock that serializes config updates, controller handoff and batch building, so two
        /// SendSessionDataReport calls cannot interleave their pulls from the store.
        /// </summary>
        private object m_syncObject;
        /// <summary>
        /// Group name set on every upload request, built from this instance's namespace plus a
        /// fixed suffix.
        /// </summary>
        private string nsReportSessionData;

        /// <summary>
        /// Once-per-instance guards for the "init" and "init_end" events; nothing in this class
        /// resets them.
        /// </summary>
        private bool m_alreadySentInit;
        private bool m_alreadySentInitEnd;

        /// <summary>
        /// Completed by Initialize with true or false, depending on whether the database set itself
        /// up.
        /// </summary>
        private TaskCompletionSource<bool> m_ready;

        #endregion

        #region Publics

        public SessionDataController(string nameSpace)
            : base(nameSpace)
        {
            m_syncObject = new object();

            m_ready = new TaskCompletionSource<bool>();

            try
            {
                nsReportSessionData = utils.MiscUtils.GetCustomNameSpaceForDb(m_nameSpace, "_sdk_report_session_data");

                m_sessionDataDatabase = new Models.SessionData.SessionDataDatabase(nameSpace);

                // Window.Current is null on a thread with no UI window, and then no foreground or
                // background events are recorded; removing the handler before adding it keeps it
                // attached only once.
                if (Window.Current != null)
                {
                    //add handler for the event
                    Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
                    Window.Current.CoreWindow.Activated += CoreWindow_Activated;
                }

                // Same remove-then-add pattern, so one store event triggers a single upload from
                // this instance.
                m_sessionDataDatabase.m_onMaxRecordsReached -= M_savedEventsModel_m_onMaxRecordsReached;
                m_sessionDataDatabase.m_onMaxRecordsReached += M_savedEventsModel_m_onMaxRecordsReached;

                // Not awaited: the constructor returns before the database is ready, and the
                // outcome arrives only through m_ready and the log.
                Initialize();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Awaits the database setup and completes m_ready with the outcome; a failure is logged
        /// and yields false instead of an exception.
        /// </summary>
        internal async Task<bool> Initialize()
        {
            try
            {
                await m_sessionDataDatabase.Initialize();
                m_ready.SetResult(true);
                return true;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                m_ready.SetResult(false);
                return false;
            }
        }

        /// <summary>
        /// Starts false, so gated Remember methods record nothing until a config reply with
        /// session.enabled set to true arrives.
        /// </summary>
        public bool IsEnabled { get; set; }
        public long Timeout { get; private set; }

        /// <summary>
        /// Raised through OnConfigReceived each time a config reply is applied.
        /// </summary>
        public event EventHandler m_onNewConfigReceivedEvent;

        public void OnConfigReceived()
        {
            try
            {
                // If a handler throws, the exception is logged here and the handlers after it in
                // the invocation list are not called.
                m_onNewConfigReceivedEvent?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// async void, so callers cannot await the clearing of records below; the try block still
        /// catches and logs anything thrown after the await.
        /// </summary>
        public async void UpdateAfterConfigResponse(SharedConfig nc, ZentezaAdController zentezaAd, Windows.Data.Json.JsonObject reply)
        {
            try
            {
                // The lock covers the controller handoff and the limit change; the clear runs
                // after the lock because await is not allowed inside a lock block.
                lock (m_syncObject)
                {
                    m_sdk = zentezaAd;

                    Windows.Data.Json.JsonObject session = reply.GetNamedObject("session", null);

                    // If the reply has no "session" object, IsEnabled and the limit keep their
                    // previous values.
                    if (session != null)
                    {
                        IsEnabled = session.GetNamedBoolean("enabled", false);

                        // Update Limit
                        int limit = CrossCuttingConcerns.JsonUtils.GetIntValueOrDefault(session, "limit", k_defaultLimit, m_log);
                        // Example: a "limit" of 0 or -5 becomes 40, while 25 is stored as 25.
                        if (limit < 1)
                        {
                            limit = k_defaultLimit;
                        }
                        m_sessionDataDatabase.SetRecordLimit(limit);
                    }

                    OnConfigReceived();
                }

                m_log.Info($"Session Data limit is {m_sessionDataDatabase.GetRecordLimit()}");

                // Switching recording off also empties the store, so events gathered before the
                // switch are never uploaded.
                if (!IsEnabled)
                {
                    await m_sessionDataDatabase.ClearAllRecords();
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        #endregion

        #region Privates

        /// <summary>
        /// Reads the store's limit as an int, or 40 when no database exists, in which case the
        /// setter does nothing. The setter passes any value through, and a value below 1 makes
        /// SendSessionDataReport return false without sending.
        /// </summary>
        internal int SessionDataLimit
        {
            get
            {
                if (null != m_sessionDataDatabase)
                {
                    return (int)m_sessionDataDatabase.GetRecordLimit();
                }

                return k_defaultLimit;
            }
            set
            {
                if (null != m_sessionDataDatabase)
                {
                    m_sessionDataDatabase.SetRecordLimit(value);
                }
            }
        }

        private void CoreWindow_Activated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            try
            {
                // Focus changes are ignored while recording is off, even with a window attached.
                if (!IsEnabled)
                {
                    return;
                }
                switch (args.WindowActivationState)
                {
                    // Losing activation is recorded as "app_background"; code or pointer
                    // activation, and any other state through the default branch, is recorded as
                    // "app_foreground".
                    case CoreWindowActivationState.Deactivated:
                        m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2()
                        {
                            Event = "app_background"
                        }, true);
                        break;

                    case CoreWindowActivationState.CodeActivated:
                    case CoreWindowActivationState.PointerActivated:
                        m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2()
                        {
                            Event = "app_foreground"
                        }, true);
                        break;

                    default:
                        m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2()
                        {
                            Event = "app_foreground"
                        }, true);
                        break;
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberInitializationStart()
        {
            try
            {
                // No IsEnabled check here, so this event is stored even while recording is off.
                // The flag is set before AddEvent, so an add that fails is not tried again.
                if (!m_alreadySentInit)
                {
                    m_alreadySentInit = true;
                    m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                    {
                        Event = "init"
                    }, true);
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberInitializationEnd(bool success)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // The flag is set only after the IsEnabled check, so a call made while recording
                // is off does not use up the single "init_end" slot.
                if (!m_alreadySentInitEnd)
                {
                    m_alreadySentInitEnd = true;
                    m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                    {
                        Event = "init_end",
                        Success = success
                    }, true);
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Only stores the controller reference under the lock; it records no event.
        /// </summary>
        public void WatchForEndOfInitialization(ZentezaAdController zentezaAd)
        {
            try
            {
                lock (m_syncObject)
                {
                    m_sdk = zentezaAd;
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberAdAvailableEvent(string eventId, string placement)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "ad_available",
                    Placement = placement,
                    EventId = eventId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// The caller supplies the timestamp in when; it is stored as given together with the play
        /// outcome.
        /// </summary>
        public void RememberPlayAdByPublisher(string eventId, long when, bool success)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "play_ad",
                    EventId = eventId,
                    Timestamp = when,
                    Success = success
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberLoadAdByPublisher(string placementId)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "load_ad",
                    Placement = placementId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Pairs with RememberLoadAdByPublisher; both carry the placement, and only this one
        /// carries the success flag.
        /// </summary>
        public void RememberLoadAdEndByPublisher(string placementId, bool success)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "load_ad_end",
                    Placement = placementId,
                    Success = success
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberOrientationByPublisher(ScreenOrientation orientation)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // The enum name is lower-cased, so ScreenOrientation.Landscape becomes "landscape"
                // and AutoRotate becomes "autorotate".
                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "orientation",
                    Orientation = orientation.ToString().ToLower()
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberMuteByPublisher(string eventId, bool muted)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }
                // Stores the mute state given by the caller for the ad identified by eventId.
                Models.SessionData.Events.SessionDataRow2 sessionDataRow = new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "mute",
                    EventId = eventId,
                    Muted = muted
                };
                m_sessionDataDatabase.AddEvent(sessionDataRow, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// The ad id goes into the EventId column, as in the dismiss and close events below, so
        /// these rows can be matched to one ad.
        /// </summary>
        public void RememberWillShowAd(string adId)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "will_show_ad",
                    EventId = adId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberPublisherDismissedAd(string adId)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "dismiss_ad",
                    EventId = adId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberCloseEvent(string adId)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "did_close",
                    EventId = adId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberAshwidEnabled(bool ashwidEnabled)
        {
            try
            {
                // Intentionally, not checking IsEnabled.  want to ensure this ALWAYS goes.
                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "ashwid",
                    Success = ashwidEnabled
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Records that a reward was given for the ad event, keyed by eventId; no extra detail is
        /// stored.
        /// </summary>
        public void RememberUserWasRewarded(string eventId)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "rewarded",
                    EventId = eventId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberAdsCachedEvent(string eventId, bool foundFileInCache, string url)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // A null or blank URL is logged and produces no event.
                if (string.IsNullOrWhiteSpace(url))
                {
                    m_log.Error($"Session Data : ad part has bad url.");
                    return;
                }


                // Only record if .mp4.
                if (url.ToLower().Contains(".mp4"))
                {
                    // The match is case-insensitive and can fall anywhere in the URL, so
                    // "clip.MP4?x=1" counts. The source is "cached" when the file was found
                    // locally and "cdn" otherwise. URLs without ".mp4" are left to
                    // RememberAdsCachedEventIfNoMp4.
                    m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                    {
                        Event = "ads_cached",
                        EventId = eventId,
                        AssetSource = foundFileInCache ? "cached" : "cdn"
                    }, true);
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Counterpart of RememberAdsCachedEvent: it writes one "ads_cached" row with source
        /// "none", and only when no part URL contains ".mp4". An empty dictionary therefore records
        /// "none", and a null one throws inside the try and is only logged.
        /// </summary>
        public void RememberAdsCachedEventIfNoMp4(string eventId, Dictionary<string, string> partsUrls)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                bool foundMp4 = false;
                // The scan stops at the first mp4 part, and blank URLs are skipped before ToLower
                // runs on them.
                foreach (var part in partsUrls.Keys)
                {
                    string partUrl = partsUrls[part];
                    if (!string.IsNullOrWhiteSpace(partUrl) && partUrl.ToLower().Contains(".mp4"))
                    {
                        foundMp4 = true;
                        break;
                    }
                }

                // Only record if no part is an .mp4.
                if (!foundMp4)
                {
                    m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                    {
                        Event = "ads_cached",
                        EventId = eventId,
                        AssetSource = "none"
                    }, true);
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Records that the ad event expired, keyed by eventId, while recording is on.
        /// </summary>
        public void RememberAdExpired(string eventId)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "ad_expired",
                    EventId = eventId
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        public void RememberTpatFailureEvent(string url, int statusCode, string reason)
        {
            try
            {
                if (!IsEnabled)
                {
                    return;
                }

                // A null or blank URL is stored as an empty string. For example, status 404 with
                // reason "Not Found" gives the Reason "Status : 404; Not Found".
                if (String.IsNullOrWhiteSpace(url))
                {
                    url = string.Empty;
                }

                m_sessionDataDatabase.AddEvent(new Models.SessionData.Events.SessionDataRow2
                {
                    Event = "tpat",
                    Success = false,
                    Url = url,
                    Reason = $"Status : {statusCode}; {reason}"
                }, true);
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Drains every stored record, ignoring the limit, and joins their ToString forms one per
        /// line; an empty store gives an empty string. On failure the exception text is returned in
        /// place of a report.
        /// </summary>
        public string GetReportAndClear()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (Models.SessionData.Events.SessionDataRow2 record in m_sessionDataDatabase.GetAllRecordsAndClear(out _))
                {
                    sb.AppendLine(record.ToString());
                }

                return sb.ToString();
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return e.ToString();
            }
        }

        // Get JSON report with up to the limit of records, removing them from the database
        public Windows.Data.Json.JsonObject GetJsonReport(out int remainingRecordCount)
        {
            try
            {
                // Builds {"session_events":[...]} with one JSON object per record taken from the
                // store. On failure it returns null with the remaining count set to 0.
                Windows.Data.Json.JsonObject report = new Windows.Data.Json.JsonObject();

                Windows.Data.Json.JsonArray records = new Windows.Data.Json.JsonArray();
                report.Add("session_events", records);

                foreach (Models.SessionData.Events.SessionDataRow2 record in m_sessionDataDatabase.GetLimitRecordsAndClear(out remainingRecordCount))
                {
                    records.Add(record.ToJsonObject());
                }
                return report;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                remainingRecordCount = 0;
            }
            return null;
        }

        /// <returns>true if successful, false otherwise.</returns>
        internal async Task<bool> SendSessionDataReport()
        {
            // Builds all upload requests first while holding m_syncObject, then sends them. The
            // result is true once every request is queued, and false for a bad limit, a missing
            // endpoint, an empty batch or an exception.
            try
            {
                List<NetworkRequest> pending = new List<NetworkRequest>();
                lock (m_syncObject)
                {
                    int remainingRecordCount = 0;
                    // A limit of 0 or less cannot size a batch, so nothing is sent.
                    if (SessionDataLimit <= 0)
                    {
                        return false;
                    }
                    // One request per batch, repeated while a full batch is still stored. Example:
                    // with a limit of 40 and 95 records, if each pull takes up to the limit, the
                    // first batch leaves 55, the second leaves 15, and the loop stops with 15 kept
                    // for the next trigger.
                    do
                    {
                        // Each pass reads its request from the environment for this namespace;
                        // gzip, the endpoint, POST JSON, the retry settings and the group are all
                        // set on it before use.
                        NetworkRequest nr = InstanceManager.Environemnt[m_nameSpace].NetworkRequest;

                        nr.UseGzip = true;

                        nr.Url = InstanceManager.Environemnt[m_nameSpace].Config.EndpointSdkBi;
                        // An empty endpoint from the config aborts the whole send, and no request
                        // is queued.
                        if (String.IsNullOrWhiteSpace(nr.Url))
                        {
                            m_log.Error("Trying to send a session data report without a Url;  something went wrong with /config");
                            return false;
                        }

                        nr.Method = NetworkRequestMethod.POSTJSON;
                        nr.RetryCount = InstanceManager.Environemnt[m_nameSpace].RetryAttemptCritical;
                        nr.RetryPeriod = InstanceManager.Environemnt[m_nameSpace].DelayForSoftError;
                        nr.Group = nsReportSessionData;

                        Windows.Data.Json.JsonObject jsonBody = null;
                        jsonBody = GetJsonReport(out remainingRecordCount);

                        Windows.Data.Json.JsonArray array = jsonBody["session_events"].GetArray();
                        int arrayCount = array.Count;
                        // An empty batch also ends the send with false.
                        if (arrayCount <= 0)
                        {
                            m_log.Error("Tried to send Session Data Report with no data.");
                            return false;
                        }

                        // The report JSON is flattened into the request dictionary with an empty
                        // key prefix, and GetStandardData then adds its fields to that same
                        // dictionary.
                        nr.Data = CrossCuttingConcerns.JsonUtils.JsonToDictionary(jsonBody, "");
                        CrossCuttingConcerns.JsonUtils.GetStandardData(m_nameSpace, nr.Data);

                        pending.Add(nr);
                    } while (remainingRecordCount >= SessionDataLimit);
                }

                //send the requests.
                NetworkManager nm = InstanceManager.Environemnt[m_nameSpace].NetworkManager;
                // Requests are queued in batch order after the lock is released, because await
                // cannot appear inside a lock. A failure while queuing is caught below and gives
                // false.
                foreach (NetworkRequest nr in pending)
                {
                    await nm.AddRequestAsync(nr, false);
                }

                return true;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Runs when the store raises its max-records event; async void, so the store does not wait
        /// for the upload to finish.
        /// </summary>
        private async void M_savedEventsModel_m_onMaxRecordsReached(object sender, EventArgs e)
        {
            try
            {
                await SendSessionDataReport();
            }
            catch (Exception ex)
            {
                m_log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Fills the store with numRows random events by calling the Remember methods, so IsEnabled
        /// and the once-only guards still apply to each row.
        /// </summary>
        internal void GenerateFakeData(int numRows)
        {
            System.Random rand = new System.Random();
            for (int x = 0; x < numRows; x++)
            {
                // Values run from 0 to 13. Value 11 has no case and falls to the default, so
                // "load_ad" is chosen 2 times in 14. Case 0 adds a row at most once per instance,
                // and case 12 adds a row only when the random URL is the mp4 one, one time in
                // three.
                int randomAction = rand.Next(14);

                switch (randomAction)
                {
                    case 0: RememberInitializationStart(); break;
                    case 1: RememberInitializationEnd(rand.Next(2) > 0); break;
                    case 2: RememberAdAvailableEvent(GetFakeEventId(), "FakePlacement"); break;
                    case 3: RememberPlayAdByPublisher(GetFakeEventId(), utils.MiscUtils.GetTimeStamp(), rand.Next(2) > 0); break;
                    case 4: RememberLoadAdByPublisher("FakePlacement"); break;
                    case 5: RememberLoadAdEndByPublisher("FakePlacement", rand.Next(2) > 0); break;
                    case 6:
                        switch (rand.Next(3))
                        {
                            case 0: RememberOrientationByPublisher(ScreenOrientation.Landscape); break;
                            case 1: RememberOrientationByPublisher(ScreenOrientation.Portrait); break;
                            default: RememberOrientationByPublisher(ScreenOrientation.AutoRotate); break;
                        }
                        break;
                    case 7: RememberMuteByPublisher(GetFakeEventId(), (rand.Next(2) == 0)); break;
                    case 8: RememberWillShowAd(GetFakeEventId()); break;
                    case 9: RememberPublisherDismissedAd(GetFakeEventId()); break;
                    case 10: RememberAshwidEnabled(rand.Next(2) == 0); break;
                    case 12: RememberAdsCachedEvent(GetFakeEventId(), rand.Next(2) == 0, rand.Next(3) == 0 ? $@"http://media.example/sample.mp4" : $@"http://media.example/sample.zip"); break;
                    case 13: RememberCloseEvent(GetFakeEventId()); break;
                    default: RememberLoadAdByPublisher("FakePlacement"); break;
                }
            }
        }

        private string GetFakeEventId()
        {
            // The "N" format gives 32 hex digits with no hyphens.
            return System.Guid.NewGuid().ToString("N");
        }

        #endregion
    }
}
