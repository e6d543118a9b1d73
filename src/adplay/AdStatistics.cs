/*
 * Records statistics for one ad session into an AdSession object, saves it to a per-namespace
 * database table, and fires third-party tracking (TPAT) URLs taken from the ad's JSON. The
 * constructor parses the "tpat" object of the ad request into a map from key to URL list. It also
 * builds a matching flag map so that each key fires at most once. SetSession must come before any
 * recording method, since they all change that session object directly. Play, click and banner
 * writes fetch the database lazily, then change and save the session inside BulkWriteAsync while
 * holding the shared static lock. TPAT requests are queued on the namespace's NetworkManager under
 * a group name, and its RequestComplete event records failed requests in that group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using DraleRel.shared;
using Windows.Storage;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;
using System.Collections.Concurrent;

namespace DraleRel.adplay
{
    internal class AdStatistics : IDisposable
    {
        /// <summary>
        /// Static, so it orders session and TPAT updates across every AdStatistics instance, not
        /// only within one.
        /// </summary>
        private static object s_lock = new object();

        /// <summary>
        /// Strings appended to AdSession.Clicks by doReportAction. Back has no entry here, so a
        /// Back action is logged only as a user action and never as a click.
        /// </summary>
        private static readonly Dictionary<ClickEvent.Action, String> clickMap = new Dictionary<ClickEvent.Action, String>
        {
            { ClickEvent.Action.Close, "close" },
            { ClickEvent.Action.Download, "download" },
            { ClickEvent.Action.Replay, "replay" },
            { ClickEvent.Action.CTA, "cta" },
            { ClickEvent.Action.Mute, "muted" },
            { ClickEvent.Action.UnMute, "unmuted" }
        };

        /// <summary>
        /// Strings stored as user actions by doReportAction. This is the same set as clickMap plus
        /// Back.
        /// </summary>
        private static readonly Dictionary<ClickEvent.Action, String> userActionMap = new Dictionary<ClickEvent.Action, String>
        {
            { ClickEvent.Action.Close, "close" },
            { ClickEvent.Action.Download, "download" },
            { ClickEvent.Action.Replay, "replay" },
            { ClickEvent.Action.CTA, "cta" },
            { ClickEvent.Action.Back, "back" },
            { ClickEvent.Action.Mute, "muted" },
            { ClickEvent.Action.UnMute, "unmuted" }
        };

        /// <summary>
        /// Key is a TPAT event name such as "mute" or "play_percentage_25", and the value holds
        /// every URL fired for it.
        /// </summary>
        private ConcurrentDictionary<string, List< String>> tpatUrls;
        /// <summary>
        /// Holds exactly the keys present in tpatUrls at construction. A value turns from false to
        /// true the first time DoReportTPAT accepts that key.
        /// </summary>
        private ConcurrentDictionary<string,bool> tpatDedupMap; //we have a dictionary and there are keys

        private string id, nameSpace;
        /// <summary>
        /// Group tag put on every TPAT request. NetManager_RequestComplete compares against it to
        /// pick tracking results out of all network traffic.
        /// </summary>
        internal string nsTPAT;
        private AdSession adSession;
        private NetworkManager netManager;
        private IDiagnosticLog Log;

        private DbInstance db;
        private TypedDbTable<AdSession> sessions;

        public AdStatistics(AdBundle ad, string ns)
        {

            tpatUrls = new ConcurrentDictionary<string, List<string>>();
            id = ad.Id;
            nameSpace = ns;
            nsTPAT = ns + Constants.SdkTpat;
            netManager = InstanceManager.Environemnt[ns].NetworkManager;
            // The subscription lets failed TPAT requests queued later by DoReportTPAT be recorded
            // as failures.
            netManager.RequestComplete += NetManager_RequestComplete;

            Log = InstanceManager.Environemnt[nameSpace].GetLogger<AdStatistics>();

            makeTpatUrlsMap( ad);

            // Has to run after makeTpatUrlsMap, because it copies that map's keys. A key with no
            // flag is refused by DoReportTPAT as having no URL.
            makeTaptDedupMap();
        }

        private void makeTpatUrlsMap(AdBundle ad)
        {
            tpatUrls = new ConcurrentDictionary<string, List<String>>();

            // When the ad JSON has no "tpat" object, the map stays empty and every ReportTPAT call
            // returns false.
            var jsonAd = JsonValue.Parse(ad.RequestAd);
            JsonObject tpatJson = jsonAd.GetObject().GetNamedObject("tpat", null);

            if (tpatJson != null)
            {
                // A null AdType or either of the two listed types uses the legacy fixed-key
                // layout. Any other type uses the flat layout, where each key is read as given.
                if (ad.AdType == null || ad.AdType == "zenteza_local" || ad.AdType == "zenteza_streaming")
                {
                    makeLegacyTpatUrlsMap(tpatJson);
                }
                else
                {
                    makeFlatTpatUrlsMap(tpatJson);
                }
            }
        }

        private void makeTaptDedupMap()
        {
            tpatDedupMap = new ConcurrentDictionary<string, bool>();
            foreach (string tpatKey in tpatUrls.Keys)
            {
                tpatDedupMap[tpatKey] = false;
            }

        }

        private void makeFlatTpatUrlsMap(JsonObject tpat)
        {
            // Only keys whose value is a JSON array become entries. Keys holding any other value
            // type are skipped.
            foreach (string key in tpat.Keys)
            {
                if (tpat[key].ValueType == JsonValueType.Array)
                {
                    tpatUrls[key] = JsonUtils.ExtractUrlsFromJsonArrayIntoList(tpat[key]);
                }
            }
        }

        private void makeLegacyTpatUrlsMap(JsonObject tpat)
        {

            // Only the listed legacy keys are read. Any other key in a legacy tpat object is
            // ignored, and a key that is absent simply gets no entry.
            if (tpat.ContainsKey("play_percentage"))
            {
                extractPlayPercentage(tpat["play_percentage"].GetArray());
            }

            extractUrlsByKey(tpat, "mute");
            extractUrlsByKey(tpat, "unmute");

            extractUrlsByKey(tpat, "postroll_click");
            extractUrlsByKey(tpat, "postroll_view");
            extractUrlsByKey(tpat, "video_close");
        }

        private void extractUrlsByKey(JsonObject tpat, String key)
        {
            if (tpat.ContainsKey(key))
            {
                tpatUrls[key] = JsonUtils.ExtractUrlsFromJsonArrayIntoList(tpat[key]);
            }
        }

        private void extractPlayPercentage(JsonArray jsonValue)
        {
            if (jsonValue != null)
            {
                foreach (IJsonValue pp in jsonValue)
                {
                    var obj = pp.GetObject();
                    // The checkpoint arrives as a string fraction and is scaled to a whole
                    // percent. For example, "0.25" gives 25, so the key becomes
                    // "play_percentage_25"; "0.5" gives 50. The cast truncates toward zero. Two
                    // entries with the same checkpoint end up with the later entry's URLs.
                    var checkpoint = (int)(Convert.ToDouble(JsonUtils.GetNamedValue<string>(obj, "checkpoint")) * 100);
                    var key = String.Format("play_percentage_{0}", checkpoint);
                    tpatUrls[key] = JsonUtils.ExtractUrlsFromJsonArrayIntoList( obj.GetNamedArray("urls"));
                }
            }
        }

        public void SetSession(AdSession session)
        {
            // Only the reference is stored, so every later update lands on the caller's session
            // object.
            adSession = session;

            CheckDisposed();
        }

        public void SetAdType(string adType)
        {
            // Always lock on same lock object for atomic opertaion, it would
            // be nice if we could force a threading check.
            lock (s_lock)
            {
                doSetAdType(adType);

                CheckDisposed();
            }
        }

        private void doSetAdType(string adType)
        {
            adSession.AdType = adType;
        }

        public void SetAdDuration(TimeSpan duration)
        {
            // Always lock on same lock object for atomic opertaion, it would
            // be nice if we could force a threading check.
            lock (s_lock)
            {
                doSetAdDuration(duration);

                CheckDisposed();
            }
        }

        /// <summary>
        /// A negative duration is logged and clamped to zero. For example, -5 ms is stored as 0.
        /// </summary>
        private void doSetAdDuration(TimeSpan duration)
        {
            if (duration.TotalMilliseconds < 0)
            {
                Log.Warn(String.Format("Bad Set Ad Duration {0}", duration));
                duration = TimeSpan.FromMilliseconds(0);
            }

            adSession.AdDuration = duration;
        }

        public void MarkAdViewCompleted()
        {
            // Always lock on same lock object for atomic opertaion, it would
            // be nice if we could force a threading check.
            lock (s_lock)
            {
                doMarkAdViewCompleted();

                CheckDisposed();
            }
        }

        private void doMarkAdViewCompleted()
        {
            adSession.IsCompletedView = true;
        }

        public void ReportError(string error)
        {
            // Always lock on same lock object for atomic opertaion, it would
            // be nice if we could force a threading check.
            lock (s_lock)
            {
                if (CheckDisposed())
                    return;

                doReportError(error);
            }
        }

        /// <summary>
        /// Appends to ErrorList and saves inside a bulk write that is not awaited. If no earlier
        /// call has loaded db, the null-conditional skips the write and the error is not recorded.
        /// </summary>
        public void doReportError(string error)
        {
            if (CheckDisposed())
                return;

            db?.BulkWriteAsync(() =>
            {
                adSession.ErrorList.Add(error);
                sessions.Save(adSession);
            });
        }

        /// <summary>
        /// Returns early when disposed. This saves and flushes directly instead of going through
        /// BulkWriteAsync.
        /// </summary>
        public async Task SaveBannerAdDuration(double duration)
        {
            if (CheckDisposed("SaveBannerAdDuration"))
                return;

            await getDbInstance();

            // A non-positive value never overwrites a stored positive one. A stored 12.5 stays
            // when 0 arrives, but a stored 0 is overwritten by 0.
            if (duration <= 0 && adSession.BannerAdDuration > 0)
            {
                return;
            }

            this.adSession.BannerAdDuration = duration;
            this.sessions?.Save(this.adSession);
            this.db?.Flush();
        }

        /// <summary>
        /// Only exceptions thrown synchronously by BulkWriteAsync are caught here. The returned
        /// task is not awaited, so a later failure of the flush is not seen.
        /// </summary>
        public void FlushSessionToDisk()
        {
            try
            {
                db?.BulkWriteAsync(() =>
                {
                    sessions?.Flush();
                });
            }
            catch (System.Exception e)
            {
                Log?.Error(new object[] { e.ToString() });
            }
        }

        public async Task<bool> ReportTPAT(string tpatKey)
        {
            CheckDisposed();

            return await DoReportTPAT(tpatKey);
        }

        /// <summary>
        /// Checks and marks the key under the lock and builds the requests there. It queues them
        /// only after the lock is released, because C# does not allow await inside a lock
        /// statement.
        /// </summary>
        private async Task<bool> DoReportTPAT(string tpatKey)
        {
            List<NetworkRequest> list = new List<NetworkRequest>();
            try
            {
                lock (s_lock)
                {
                    // A lowercase "clickurl" request is redirected to the "clickUrl" key when the
                    // ad supplied that spelling.
                    if( "clickurl".Equals(tpatKey) && tpatDedupMap.ContainsKey("clickUrl") )
                    {
                        tpatKey = "clickUrl"; 
                    }

                    if (!tpatDedupMap.ContainsKey(tpatKey))
                    {
                        Log?.Error(String.Format("Can't fire TPAT {0} because we didn't get a url for it.", tpatKey));
                        return false;
                    }

                    if(tpatDedupMap[tpatKey] == true)
                    {
                        Log?.Error(String.Format("Not firing TPAT {0} because we already fired it.", tpatKey));
                        return false;
                    }

                    // The flag is set before any URL is checked or queued. So the key never fires
                    // again, even if every URL is invalid or queuing throws. In those cases the
                    // method still returns true.
                    tpatDedupMap[tpatKey] = true;

                    foreach (string urlTPAT in this.tpatUrls[tpatKey])
                    {
                        if (!utils.MiscUtils.IsValidUrl(urlTPAT))
                        {

                            // An invalid URL is recorded as a failure with status 400 and skipped.
                            // The key's other URLs are still sent.
                            InstanceManager.Environemnt[nameSpace].SessionDataController.RememberTpatFailureEvent(urlTPAT, 400, "Url is not valid.");
                            Log?.Error(String.Format("Tpat url is not valid, skipping...{0}", urlTPAT));
                            continue;
                        }

                        IEnvironment env = InstanceManager.Environemnt[nameSpace];
                        var request = env.SetDefaultUserAgent(env.NetworkRequest);
                        // Each "%timestamp%" is replaced with local time as 17 digits: year,
                        // month, day, hour, minute, second and milliseconds.
                        request.Url = urlTPAT.Replace("%timestamp%", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                        // The group tag is what lets NetManager_RequestComplete recognise this
                        // request's result. Retry count and period come from the environment's
                        // critical-request settings.
                        request.Group = nsTPAT;
                        request.RetryCount = InstanceManager.Environemnt[nameSpace].RetryAttemptCritical;
                        request.RetryPeriod = InstanceManager.Environemnt[nameSpace].DelayForSoftError;
                        list.Add(request);
                    }
                }

                if (list.Count > 0)
                {
                    foreach (var request in list)
                    {
                        await netManager.AddRequestAsync(request);
                    }
                }
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
            }

            return true;
        }

        public async Task<bool> ReportUserInteraction(string actionEvent, string actionValue, bool registerToClicks)
        {
            CheckDisposed();

            return await DoReportUserInteraction(actionEvent, actionValue, registerToClicks);
        }

        /// <summary>
        /// Returns false only when an exception is caught. A successful write returns true.
        /// </summary>
        private async Task<bool> DoReportUserInteraction(string actionEvent, string actionValue, bool registerToClicks)
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        // 10x compatibility
                        var isMraid = "zenteza_mraid".Equals(this.adSession.AdType) && "download".Equals(actionEvent);
                        if (registerToClicks)
                        {
                            // The event is added to Clicks only when registerToClicks is set. It
                            // is always logged as a user action.
                            this.adSession.Clicks.Add(actionEvent);
                            if (isMraid)
                            {
                                this.adSession.Clicks.Add("mraidOpen");
                            }
                        }

                        // User actions are grouped by play index, which is the number of StartPlay
                        // calls minus one. After two StartPlay calls the key is 1. Before any
                        // StartPlay the key is -1.
                        int key = adSession.PlaysStart.Count - 1;
                        if (!adSession.UserActions.ContainsKey(key))
                        {
                            adSession.UserActions.TryAdd(key,
                                new ConcurrentDictionary<DateTime, KeyValuePair<string, string>>());
                        }

                        DateTime time = DateTime.Now;
                        // Entries are keyed by timestamp, so a second action with an identical
                        // DateTime.Now is dropped by TryAdd.
                        adSession.UserActions[key].TryAdd(time, new KeyValuePair<string, string>(actionEvent, actionValue));
                        // 10x compatibility
                        if (isMraid)
                        {
                            // Shifting by 1 ms keeps the extra "mraidOpen" entry from colliding
                            // with the action just added.
                            adSession.UserActions[key].TryAdd(time.AddMilliseconds(1),
                                new KeyValuePair<string, string>("mraidOpen", String.Empty));
                        }

                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
                return false;
            }

            return true;
        }

        public async Task<bool> ReportAction(ClickEvent.Action action)
        {
            CheckDisposed("ReportAction");

            return await doReportAction(action);
        }

        /// <summary>
        /// Logs the action as a click and/or user action according to the two maps. An action in
        /// neither map only triggers a save. Exceptions are logged and true is still returned.
        /// </summary>
        private async Task<bool> doReportAction(ClickEvent.Action action)
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        if (clickMap.ContainsKey(action))
                        {
                            this.adSession.Clicks.Add(clickMap[action]);
                        }

                        if (userActionMap.ContainsKey(action))
                        {
                            int key = this.adSession.PlaysStart.Count - 1;
                            if (!adSession.UserActions.ContainsKey(key))
                            {
                                adSession.UserActions.TryAdd(key,
                                    new ConcurrentDictionary<DateTime, KeyValuePair<string, string>>());
                            }

                            this.adSession.UserActions[key].TryAdd(DateTime.Now,
                                new KeyValuePair<string, string>(userActionMap[action], string.Empty));
                        }

                        // Download and CTA both stamp DownloadClicked with the current time. A
                        // repeat click overwrites the earlier stamp.
                        if (action == ClickEvent.Action.Download || action == ClickEvent.Action.CTA)
                        {
                            this.adSession.DownloadClicked = DateTime.Now;
                        }

                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
            }

            return true;
        }

        /// <summary>
        /// Once db is set this returns at once, so the database and table are fetched at most once
        /// per successful call sequence.
        /// </summary>
        private async Task getDbInstance()
        {
            if (db != null)
            {
                return;
            }

            db = await InstanceManager.Environemnt[nameSpace].GetDbSafeAsync();
            sessions = InstanceManager.Environemnt[nameSpace].GetTableSafe<AdSession>();
        }

        /// <summary>
        /// Function to signal that ad started
        /// </summary>
        /// <returns>Task</returns>
        public async Task<bool> StartPlay()
        {
            CheckDisposed();

            return await doStartPlay();
        }

        /// <summary>
        /// Each call appends one start time. The count of PlaysStart sets the play index used for
        /// user actions and is checked by both EndPlay paths.
        /// </summary>
        private async Task<bool> doStartPlay()
        {
            try
            {
                CheckDisposed("doStartPlay");

                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        adSession.PlaysStart.Add(DateTime.Now);
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
                return false;
            }

            return true;
        }

        /// <summary>
        /// Function to signal that ad continued within the same session but without restarting the video
        /// </summary>
        /// <returns>Task</returns>
        public async Task<bool> ContinuePlay()
        {
            CheckDisposed("ContinuePlay");

            return await doContinuePlay();
        }

        /// <summary>
        /// Extends the session by updating only EndTime. No new start or duration is added, so the
        /// current play index stays the same.
        /// </summary>
        private async Task<bool> doContinuePlay()
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        adSession.EndTime = DateTime.Now;
                        sessions?.Save(adSession);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
            }

            return true;
        }

        /// <summary>
        /// Function to signal that ad ended
        /// </summary>
        /// <param name="endTime">End time</param>
        /// <returns>Task</returns>
        public async Task<bool> EndPlay(DateTime endTime)
        {
            CheckDisposed("EndPlay");

            return await doEndPlay(endTime);
        }

        /// <summary>
        /// Function to signal that ad ended
        /// </summary>
        /// <param name="videoDuration">Time frame for Ad</param>
        /// <returns>Task</returns>
        public async Task<bool> EndPlay(TimeSpan videoDuration)
        {
            CheckDisposed("EndPlay");

            return await doEndPlay(videoDuration);
        }

        /// <summary>
        /// Appends one duration per call, and a negative duration is clamped to zero.
        /// </summary>
        private async Task<bool> doEndPlay(TimeSpan videoDuration)
        {
            try
            {
                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        // The mismatch is only logged, and the duration is still appended. For
                        // example, with one start and one duration already stored, a second
                        // EndPlay logs an error and PlaysDuration grows to 2.
                        if (adSession.PlaysDuration.Count >= adSession.PlaysStart.Count)
                        {
                            Log.Error("Call to EndPlay Count {0} > StartPlay {1}", adSession.PlaysDuration.Count, adSession.PlaysStart.Count);
                        }

                        if (videoDuration.TotalMilliseconds < 0)
                        {
                            Log.Warn(String.Format("doEndPlay Bad videoDuration {0}", videoDuration));
                            videoDuration = TimeSpan.FromMilliseconds(0);
                        }

                        adSession.PlaysDuration.Add(videoDuration);
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
            }

            return true;
        }

        /// <summary>
        /// Used only for the two MRAID ad types; any other type returns false without writing.
        /// AdType is read before the lock is taken.
        /// </summary>
        private async Task<bool> doEndPlay(DateTime timeEnd)
        {
            try
            {
                var adType = this.adSession.AdType;
                if (adType != "zenteza_mraid" && adType != "third_party_mraid")
                {
                    return false;
                }

                await getDbInstance();
                await db.BulkWriteAsync(() =>
                {
                    lock (s_lock)
                    {
                        if (adSession.PlaysDuration.Count >= adSession.PlaysStart.Count)
                        {
                            Log.Error("Call to EndPlay Count {0} > StartPlay {1}", adSession.PlaysDuration.Count, adSession.PlaysStart.Count);
                        }

                        // The duration runs from the most recent start to timeEnd. For example, a
                        // start at 10:00:00.000 and an end at 10:00:30.500 store 30.5 seconds.
                        TimeSpan videoLength = TimeSpan.FromMilliseconds((timeEnd - adSession.PlaysStart.Last()).TotalMilliseconds);

                        adSession.PlaysDuration.Add(videoLength);
                        sessions.Save(adSession);
                    }
                });
            }
            catch (Exception ex)
            {
                Log?.Error(new object[] { ex.ToString() });
            }

            return true;
        }

        /// <summary>
        /// Only results tagged with this namespace's TPAT group and marked ERROR are recorded,
        /// using the URL, status and reason. Successful results are ignored.
        /// </summary>
        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            try
            {
                if (e.Group == nsTPAT)
                {
                    if (e.Result == NetworkResultStatus.ERROR)
                    {
                        Log.Warn(string.Format("TPAT Request fails: Group {0}; Status {1}; Reason {2}; Url {3}", e.Group, e.Status, e.Data, e.Url));
                        InstanceManager.Environemnt[nameSpace].SessionDataController.RememberTpatFailureEvent(e.Url, e.Status, e.Data);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught here so they do not leave the event handler.
                Log?.Error(new object[] { ex.ToString() });
            }
            return;
        }

        private bool m_disposed = false;

        /// <summary>
        /// Logs the calling member's name through CallerMemberName and returns the flag.
        /// ReportError, doReportError and SaveBannerAdDuration stop when it is true. The other
        /// callers log and then carry on.
        /// </summary>
        private bool CheckDisposed([CallerMemberName] string callerName = null)
        {
            if (m_disposed)
            {
                Log?.Error(String.Format("Calling AdStatistics from {0} when already disposed.", callerName));
            }

            return m_disposed;
        }

        public void Dispose()
        {
            // Only sets the flag. The RequestComplete subscription made in the constructor and the
            // cached db stay in place.
            m_disposed = true;
        }
    }
}
