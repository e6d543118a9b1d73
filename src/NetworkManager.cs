/*
 * Keeps a persistent queue of outgoing HTTP requests in a local table, sends the due ones when the
 * device has a connection, and reports each final outcome through the RequestComplete event.
 * Startup runs on a background task that opens the table, returns interrupted SENT entries to NEW,
 * sets the clean and expire timers and completes the ready task; every public method waits on that
 * task first. ping is the single scheduling pass: it cleans, expires, starts due requests up to
 * Concurrency and then re-arms itself with delayed calls. Each request goes through
 * ExecuteRequest, and a continuation inside a write batch either reschedules it with backoff or
 * marks it DONE. DONE entries stay in the table until their When time and are then deleted,
 * together with any cached download folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Text;

using System.Collections.Concurrent;

using static DraleRel.shared.CrossCuttingConcerns.LocalStorage;
using static DraleRel.shared.CrossCuttingConcerns.JsonUtils;
using static DraleRel.utils.MiscUtils;
using DraleRel.utils;
using Windows.Data.Json;
using DraleRel.shared.Controllers._6._7.x;
using Windows.Networking.Connectivity;
using DraleRel.shared.Controllers._6._11.x;
using DraleRel.shared.Models.Storage;
using static System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeMarshal;

namespace DraleRel
{
    /// <summary>
    /// Shared state such as nextClean, nextExpire and reqRunning is read and written both by ping
    /// and by request continuations that run on thread-pool threads.
    /// </summary>
    class NetworkManager
    {
        private IDiagnosticLog Log;
        /// <summary>
        /// Completed by the startup task with true once the table is usable, or with false if
        /// startup threw; callers that await it either go ahead or throw InvalidOperationException.
        /// </summary>
        private TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();

        // This represents the maximum number of network operations
        // we'll keep running.
        public int Concurrency { get; set; } = 1;

        /// <summary>
        /// How long a finished or expired entry stays in the table: on completion its When is set
        /// to now plus this span, and Clean deletes DONE entries whose When has passed.
        /// </summary>
        public TimeSpan Expiration { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Number of requests started by ping whose continuation has not yet run; ping starts at
        /// most Concurrency minus this value new requests.
        /// </summary>
        private int reqRunning = 0;

        /// <summary>
        /// DateTime.MaxValue means no timer is pending; ping runs Clean or expire only once the
        /// current time reaches these values.
        /// </summary>
        private DateTime nextClean = DateTime.MaxValue;
        private DateTime nextExpire = DateTime.MaxValue;

        /// <summary>
        /// Caps the backoff exponent, so the largest multiplier on RetryPeriod is 2^5 = 32.
        /// </summary>
        private readonly int MAX_DELAY_EXP = 5;

        /// <summary>
        /// While true, ping returns at once; requests that are already running still finish and
        /// update the table.
        /// </summary>
        private bool paused = false;

        /// <summary>
        /// Both stay null until the startup task assigns them, which is why every public entry
        /// point awaits ready before touching them.
        /// </summary>
        private DbInstance db = null;

        private TypedDbTable<NetworkRequest> table = null;

        /// <summary>
        /// Name of the table index that is keyed by the request group.
        /// </summary>
        private const string k_cid1 = "cid1";

        /// <summary>
        /// Raised with the final result of a request, and also from ExecuteRequest on each failed
        /// attempt, so listeners can see more than one result for a request that is retried.
        /// </summary>
        public event EventHandler<NetworkResult> RequestComplete;

        /// <summary>
        /// Namespace key used to look up the environment, logger, database and local storage
        /// folder.
        /// </summary>
        private readonly string ns;

        // The network manager should manage the network status and pause and resume requests 
        // based on the network status. Additionally, it should manage timing out and
        // retrying any failed requests.
        public NetworkManager(string ns, bool isPaused = false)
        {
            // The logger is set synchronously, so errors raised during the background startup can
            // still be logged.
            paused = isPaused;
            Log = InstanceManager.Environemnt[ns].GetLogger<NetworkManager>();
            this.ns = ns;

            // The database open and the recovery pass run off the calling thread, so the
            // constructor returns before the queue is usable.
            Task.Run(async () =>
            {
                try
                {
                    db = await InstanceManager.Environemnt[ns].GetDbSafeAsync();
                    table = InstanceManager.Environemnt[ns].GetTableSafe<NetworkRequest>();

                    // Make sure nothing is marked as "running"
                    db.BulkWrite(() =>
                    {
                        // Selects entries in the SENT state; any that survive from an earlier run
                        // were interrupted mid-flight, so they go back to NEW and become eligible
                        // to be sent again.
                        foreach (var item in table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.SENT, DateTime.Now)
                            .GreaterThan(NetworkRequestState.SENT, DateTime.MinValue).ToList())
                        {
                            item.State = NetworkRequestState.NEW;
                            table.Save(item);
                        }
                    }
                    );

                    // Both timers are set from the stored rows before ready completes, so the
                    // first ping already knows when cleaning and expiry are due.
                    AdjustNextClean();
                    AdjustNextEpire(null, DateTime.Now);

                    // ready has to be completed before ping is called, because ping awaits it and
                    // would otherwise never proceed.
                    ready.SetResult(true);

                    ping();

                    // The handler is attached only after a successful start, so a change in
                    // connectivity triggers a new scheduling pass.
                    NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
                }
                catch (Exception startupError)
                {
                    // Completing with false makes every waiting and future caller throw instead of
                    // blocking forever.
                    ready.SetResult(false);
                    Log.Fatal("NetworkManager startup", startupError);
                }
            });
        }

        // Allow requests to be run synchronously.
        public async Task AddRequestAsync(NetworkRequest request, bool sendSynchronously = false)
        {
            // Blocks until startup has finished; if startup failed, the caller gets
            // InvalidOperationException rather than a silent drop.
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }
            else
            {
                try
                {
                    // A null request or one with a blank Url is logged and ignored, with no
                    // exception thrown to the caller.
                    if (request == null)
                    {
                        Log?.Error("Can't add a request if its null!");
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(request.Url))
                    {
                        Log?.Error("Can't add a request if it's Url is null!");
                        return;
                    }

                    // Debug headers are merged into the request before it is saved, so they are
                    // stored with it and sent on every retry.
                    AddAnyTestHeaders(request);

                    // The request is persisted before any send attempt, so it survives a restart
                    // even if the app stops straight after this call.
                    await table.SaveAsync(request);

                    // Passing BestBefore lets the expiry timer move earlier when this request
                    // expires sooner than the current next expiry; a null BestBefore makes
                    // AdjustNextEpire look the earliest one up in the table.
                    AdjustNextEpire(request.BestBefore, DateTime.Now);

                    // Awaiting ping only waits for the scheduling pass that starts the request,
                    // not for the HTTP exchange, because ping does not await ExecuteRequest.
                    if (sendSynchronously)
                    {
                        await ping();
                    }
                    else
                    {
                        ping();
                    }
                }
                catch (Exception e)
                {
                    Log?.Error(e.ToString());
                }
            }
        }

        /// <summary>
        /// Copies each key and value from the static s_extraTestHeaders dictionary into the request
        /// headers; any failure is logged and the request is still queued.
        /// </summary>
        private void AddAnyTestHeaders(NetworkRequest request)
        {
            try
            {
                if (s_extraTestHeaders.Keys.Count > 0)
                {
                    foreach (var key in s_extraTestHeaders.Keys)
                    {
                        request.Headers.Add(key, s_extraTestHeaders[key]);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Has no effect on requests already sent; it only stops later ping calls from starting new
        /// ones.
        /// </summary>
        public void Pause()
        {
            paused = true;
        }


        /// <summary>
        /// Pings only when startup finished successfully; if startup is still running it will ping
        /// by itself once ready.
        /// </summary>
        public void Resume()
        {
            if (paused)
            {
                paused = false;
                if (ready.Task.IsCompleted && ready.Task.Result) { ping(); }
            }
        }


        /// <summary>
        /// Prevents the network manager from deleting the file associated with the request id,
        /// allowing it to be recovered. File is automatically deleted if KeepFile value is not changed.
        /// </summary>
        /// <param name="requestId">Request id to mark file as persistent</param>
        /// <returns>Task which is completed when the operation is done</returns>
        /// <exception cref="System.ArgumentException">Thrown when provided an invalid request id</exception>
        /// <exception cref="System.InvalidOperationException">Thrown when a request to prevent file deletion 
        /// is applied to a request before it is executed</exception>
        public async Task RetainFileAsync(string requestId)
        {
            // Marks a downloaded file as kept so that Clean deletes the table row but leaves the
            // cache folder in place.
            bool initialized = await ready.Task;
            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }
            else
            {
                await db.BulkWriteAsync(() =>
                {
                    // The load, the checks and the save all run inside one write batch; the
                    // exceptions thrown below leave the row unchanged.
                    var req = table.LoadByKey<string>(requestId);

                    if (req == null)
                    {
                        throw new ArgumentException("Invalid request id provided", "requestId");
                    }

                    if (!req.AsFile)
                    {
                        throw new ArgumentException("Cannot retain non file based request");
                    }

                    // Only a DONE request has a finished file; an earlier state would still be
                    // writing or retrying the download.
                    if (req.State != NetworkRequestState.DONE)
                    {
                        throw new InvalidOperationException("Cannot be applied for not completed request");
                    }

                    req.KeepFile = true;

                    table.Save(req);
                });
            }
        }


        /// <summary>
        /// Finds all the request IDs in a specific group
        /// </summary>
        /// <param name="group">The group to sweep</param>
        /// <returns>The list of IDs that are not DONE</returns>
        public async Task<List<string>> FindActiveRequestsByCidsAsync(string group, string cid = null, string cid2 = null)
        {
            // Returns the ids of requests in the group that are not DONE, narrowed further by cid
            // and cid2 when they are given.
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }

            var rtn = new List<string>();

            // Read errors are logged and the ids gathered so far are returned, so callers cannot
            // tell a failed lookup from an empty group.
            try
            {
                // "cid1_cid2" index to follow index specification
                var groupRqs = await table.IndexQueryByKey<string>(k_cid1, group).ToListAsync();

                foreach (var x in groupRqs)
                {
                    if (x == null)
                    {
                        Log.Error("Bad Network Request Queued");
                    }
                    else if (x.State != NetworkRequestState.DONE)
                    {
                        // A null cid matches every request, but an empty cid only matches an empty
                        // Cid; cid2, by contrast, matches everything when null or whitespace.
                        // Example: cid "a" with cid2 "" returns every active id whose Cid is "a".
                        if (cid == null || x.Cid == cid)
                        {
                            if (string.IsNullOrWhiteSpace(cid2) || x.Cid2 == cid2)
                            {
                                rtn.Add(x.Id);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error($"FindActiveRequestsByCidsAsync {e}");
            }

            return rtn;
        }


        /// <summary>
        /// Get all the scheduled times for the requests keyed under the group
        /// </summary>
        /// <param name="group">The group to sweep</param>
        /// <returns>The list of times that are waiting to be sent</returns>
        public async Task<List<DateTime>> FindActiveRequestScheduleByGroup(string group)
        {
            // Lists the When values of the group's non-DONE requests; for a SENT request this is
            // the time it was scheduled for, not a future retry time.
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error in FindActiveRequestScheduleByGroup");
            }

            var sch = new List<DateTime>();

            try
            {
                // "cid1_cid2" index to follow index specification
                var groupRqs = await table.IndexQueryByKey<string>(k_cid1, group).ToListAsync();

                foreach (var x in groupRqs)
                {
                    if (x == null)
                    {
                        Log.Error("Bad Network Request Queued");
                    }
                    else if (x.State != NetworkRequestState.DONE)
                    {
                        // DONE entries are skipped because their When holds the cleanup time, not
                        // a send time.
                        sch.Add(x.When);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }

            return sch;
        }


        /// <summary>
        /// Method to cancel all the network requests
        /// </summary>
        /// <returns></returns>
        public async Task<int> CancelAllRequests()
        {
            // Deletes every matching row in one write batch and returns how many were removed;
            // cached download folders are not deleted here, unlike in Clean.
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }

            int res = 0;

            await db.BulkWriteAsync(() =>
            {
                // The lower bound is the enum's default value with DateTime.MinValue, so the range
                // covers the entries in the StateWhen index from that point up.
                foreach (var request in table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(default(NetworkRequestState), DateTime.MinValue).ToList())
                {
                    res++;
                    table.DeleteByKey(request.Id);
                }

                // Compacting after the bulk delete reclaims the space the removed rows used.
                table.Compact();
            }
            );

            return res;
        }


        public async Task<int> CancelNewRequestByGroup(string group, DateTime now)
        {
            // Removes only the group's NEW requests scheduled after now. Example: with now 12:00,
            // a NEW request due at 12:05 is deleted, while one due at 11:59, or any SENT or DONE
            // request, is kept.
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }

            int res = 0;

            await db.BulkWriteAsync(() =>
            {
                foreach (var request in table.IndexQueryByKey<string>(k_cid1, group).ToList())
                {
                    if (request.State == NetworkRequestState.NEW && request.When > now)
                    {
                        res++;
                        table.DeleteByKey(request.Id);
                    }
                }
            }
            );

            return res;
        }


        /// <summary>
        /// Builds a diagnostic snapshot of the stored requests plus Expiration, Concurrency and
        /// both timer values; it does not wait for the ready task.
        /// </summary>
        public JsonObject DumpContent()
        {
            var rtn = new JsonObject();
            List<NetworkRequest> reqs = null;
            db.BulkRead(() =>
            {
                reqs = table
                    .IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                    .GreaterThan(NetworkRequestState.NEW, DateTime.MinValue).ToList();
            });

            var arr = new JsonArray();
            // Each request is turned into JSON by its own ToJsonObject method, outside the read
            // batch.
            foreach (var r in reqs)
            {
                arr.Add(r.ToJsonObject());
            }

            rtn.Add("Requests", arr);
            rtn.Add("ExpirationSpan", JsonValue.CreateStringValue(Expiration.ToString()));
            rtn.Add("Concurrency", JsonValue.CreateNumberValue(Concurrency));
            rtn.Add("nextClean", JsonValue.CreateStringValue(nextClean.ToString()));
            rtn.Add("nextExpire", JsonValue.CreateStringValue(nextExpire.ToString()));
            return rtn;
        }


        public async Task<NetworkRequest> GetRequestAsync(string requestId)
        {
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }
            else
            {
                // An unknown id causes an ArgumentException instead of a null return.
                NetworkRequest res = await table.LoadByKeyAsync<string>(requestId);

                if (res == null)
                {
                    throw new ArgumentException("Invalid request id provided", "requestId");
                }

                return res;
            }
        }


        /// <summary>
        /// Reschedules an existing network request
        /// </summary>
        /// <param name="requestId">Request id to reschedule</param>
        /// <param name="newWhen">A new date when the request should run</param>
        public async Task RescheduleRequestAsync(string requestId, DateTime newWhen)
        {
            // Changes only When, leaving State alone; an unknown id is ignored without an error.
            bool initialized = await ready.Task;

            if (!initialized)
            {
                throw new InvalidOperationException("Network Manager startup error");
            }
            else
            {
                await db.BulkWriteAsync(() =>
                {
                    var req = table.LoadByKey<string>(requestId);

                    // For a DONE request When is its cleanup time, so rescheduling one moves when
                    // Clean removes it.
                    if (req != null)
                    {
                        req.When = newWhen;
                        table.SaveAsync(req).GetAwaiter().GetResult();
                    }
                });

                // The extra pass makes a newly earlier time take effect at once instead of waiting
                // for the previously armed delay.
                ping();
            }
        }

        /// <summary>
        /// Invoked by the platform when connectivity changes; a new pass starts requests that were
        /// skipped while offline.
        /// </summary>
        private void NetworkInformation_NetworkStatusChanged(object sender)
        {
            try
            {
                Log.Info("Network Status Changed");
                ping();
            }
            catch (Exception error)
            {
                Log?.Error(error.ToString());
            }
        }


        /// <summary>
        /// Each pass runs in order: clean overdue DONE rows, expire rows past BestBefore, then
        /// either start due NEW requests or arm a delayed pass for the next future one. Passes are
        /// started again by request completions, timers, network changes, Resume and new requests.
        /// </summary>
        private async Task ping()
        {
            // Awaiting ready means a pass that starts during startup waits for it, and it stops if
            // startup failed.
            if (paused || !await ready.Task || NetworkManager.s_dontPingDuringUnitTests)
            {
                return;
            }

            try
            {
                // A single timestamp is used so that cleaning, expiry and the runnable query all
                // agree on what has passed.
                var now = DateTime.Now;

                // Clean first, because that's the most expensive.
                if (nextClean <= now)
                {
                    await Clean();
                }

                // Runs after Clean, so rows expired in this pass get a new When and are only
                // deleted in a later pass.
                if (nextExpire <= now)
                {
                    await expire(now);
                }

                // Selecting and marking requests as SENT happens in one write batch, so
                // overlapping passes do not pick the same NEW row twice.
                await db.BulkWriteAsync(() =>
                {
                    // Anything in the past is runnable
                    var runnable = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now);

                    // The count decides between starting work now and only arming a timer for the
                    // next future request.
                    var runnableCount = runnable.Count();

                    if (runnableCount == 0)
                    {
                        try
                        {
                            // We would use StateWhen index, but we don't have the ability "to get" from 1 index and use it on the next index (yet)
                            // we instead use LessThan which would limit the query to a maximum of KeyMakers.MAX_MILLISECONDS_FROM_EPOCH
                            var future = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now).LessThan(NetworkRequestState.NEW, now + TimeSpan.FromDays(365));

                            // This should cover the case when unixtime integer in ms becomes overflown by adding a negative (or too big positive) TimeSpan
                            if (future.Count() > 0)
                            {
                                // The first entry in the future range is the soonest NEW request.
                                // Example: due at 12:00:30 with now 12:00:00 gives a 30 second
                                // delay before the next pass.
                                var nextPossibleTime = future.Take(1).ToList()[0].When - now;

                                // Task.Delay accepts at most Int32.MaxValue milliseconds, about
                                // 24.8 days, and rejects negative spans, so either case falls back
                                // to checking again in 24 hours.
                                if (nextPossibleTime.TotalMilliseconds < 0 || nextPossibleTime.TotalMilliseconds >= Int32.MaxValue)
                                {
                                    nextPossibleTime = TimeSpan.FromHours(24);
                                }

                                // Check again when the next request would be fired up
                                Task.Delay(nextPossibleTime).ContinueWith((task) => ping());
                            }
                        }
                        catch (Exception e)
                        {
                            Log.Error("Network Manager Ping Futures", e);
                        }
                    }
                    else
                    {
                        // Let's check that we are connected so we don't try anything (otherwise we'll get an error).
                        try
                        {
                            // A null profile means there is no internet connection profile, which
                            // is treated the same as NetworkConnectivityLevel.None.
                            ConnectionProfile cp = NetworkInformation.GetInternetConnectionProfile();
                            NetworkConnectivityLevel lev = NetworkConnectivityLevel.None;
                            if (cp != null)
                            {
                                lev = cp.GetNetworkConnectivityLevel();
                            }

                            // Returning here only leaves the write-batch callback; nothing was
                            // marked SENT, and the next pass comes from the network change handler
                            // or another trigger.
                            if (lev == NetworkConnectivityLevel.None)
                            {
                                Log.Trace("No connection, skipping network tick");
                                return;
                            }
                        }
                        catch (Exception e)
                        {
                            // If the status cannot be read, the pass goes on and tries to send
                            // anyway.
                            Log.Error("Can't get network status", e);
                        }

                        // Otherwise, start up to concurrency units and run them a crazy concurrently.
                        foreach (var req1 in runnable.Take(Math.Min(runnableCount, Concurrency - reqRunning)).ToList())
                        {
                            // Take is given the number of free slots. Example: Concurrency 3 with
                            // 1 running and 5 due starts 2; with no free slots it gets zero and
                            // starts nothing.
                            Log.Trace("Pinging => {0}", req1.Url);

                            //Update CCPA flags in the request just right before it's going to be executed
                            CcpaController.UpdateCcpaStatusInCaseItChanged(req1, ns, Log);

                            //Update COPPA flags in the request just right before it's going to be executed
                            CoppaController.UpdateCoppaStatusInCaseItChanged(req1, ns, Log);

                            // Saving SENT before the send keeps the next pass from picking it
                            // again and lets startup recover it if the app stops mid-flight.
                            req1.State = NetworkRequestState.SENT;
                            table.Save(req1);

                            // Handle cold boot
                            if (!string.IsNullOrWhiteSpace(req1.Group) && req1.Group.Contains("_sdk_config"))
                            {
                                // A request whose group contains "_sdk_config" records the start
                                // of initialization in the session data.
                                InstanceManager.Environemnt[ns].SessionDataController.RememberInitializationStart();
                            }

                            // The continuation is not awaited, so the pass returns while the HTTP
                            // exchange is still going; the result is applied to the table later.
                            ExecuteRequest(req1).ContinueWith(async t =>
                            {
                                // A faulted task returns early, so reqRunning is not decremented
                                // and the row stays SENT.
                                if (t.IsFaulted)
                                {
                                    Log.Error("Unexpected faulted ExecutedRequest");
                                    return;
                                }

                                // Results to report are collected inside the write batch and fired
                                // after it, so listeners do not run while the batch is held.
                                var completed = new List<NetworkResult>();

                                await db.BulkWriteAsync(() =>
                                {
                                    Log.Trace("Continuing after Execute Request of <= " + req1.Url);

                                    // Get the object out of the DB (to avoid any deleted object writes)
                                    var refreshedReq = table.LoadByKey<string>(req1.Id);
                                    // Reloading guards against rows deleted or finished while the
                                    // request was in flight; in that case nothing is written back,
                                    // but the running count is still decremented.
                                    if (refreshedReq != null && refreshedReq.State != NetworkRequestState.DONE)
                                    {
                                        // A server-supplied Retry-After does not use up an
                                        // attempt, so RetryPass only counts attempts that ended
                                        // without one.
                                        if (t.Result.RetryAfter == 0)
                                        {
                                            // Only "touch" the sync time if we have no value for it.
                                            refreshedReq.RetryPass++;
                                        }

                                        // Example with RetryCount 3 and three errors in a row:
                                        // passes 1 and 2 go back to NEW and are rescheduled, and
                                        // pass 3 matches RetryCount, so the request becomes DONE
                                        // and is reported.
                                        if (t.Result.Result == NetworkResultStatus.ERROR &&
                                            refreshedReq.RetryCount != refreshedReq.RetryPass)
                                        {
                                            // If we have an error, reset us to NEW. Until we run out of tries
                                            // then we'll finalize the status (and fire callbacks) below.
                                            refreshedReq.State = NetworkRequestState.NEW;

                                            // If there was a server response, schedule us to retry.
                                            if (t.Result.RetryAfter > 0)
                                            {
                                                // RetryAfter has already been clamped to between 0
                                                // and 3600 seconds in ExecuteRequest.
                                                refreshedReq.When = DateTime.Now + TimeSpan.FromSeconds(t.Result.RetryAfter);
                                            }
                                            else
                                            {
                                                // If progressive backoff is enabled, calculate and schedule 
                                                // next retry deterministically based on the current retry pass. 
                                                if (refreshedReq.ProgressiveBackoffEnabled)
                                                {
                                                    // Example with RetryPeriod 10 s: pass 1 waits 10 s,
                                                    // pass 3 waits 40 s, and pass 10 waits 10 x 2^5 =
                                                    // 320 s because the exponent is capped.
                                                    var delay = TimeSpan.FromSeconds(refreshedReq.RetryPeriod.TotalSeconds * Math.Pow(2, Math.Min(refreshedReq.RetryPass - 1, MAX_DELAY_EXP)));

                                                    // Ensures a max retry period that we will tolerate
                                                    if (delay > refreshedReq.MaxBackoffPeriod)
                                                    {
                                                        // MaxBackoffPeriod is the final cap. Example: a 320
                                                        // s delay with a 120 s maximum waits 120 s.
                                                        delay = refreshedReq.MaxBackoffPeriod;
                                                    }

                                                    refreshedReq.When = DateTime.Now + delay;
                                                }
                                                else // Schedule next retry after the retry period.
                                                {
                                                    refreshedReq.When = DateTime.Now + refreshedReq.RetryPeriod;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Success, a final failure and a response classed as
                                            // DONE all end here; When becomes the time after which
                                            // Clean may delete the row.
                                            refreshedReq.State = NetworkRequestState.DONE;
                                            refreshedReq.When = DateTime.Now + Expiration;
                                            // Moves the clean timer earlier when this row becomes
                                            // deletable before the currently scheduled time.
                                            if (nextClean > refreshedReq.When)
                                            {
                                                nextClean = refreshedReq.When;
                                            }
                                        }

                                        table.Save(refreshedReq);

                                        // We notify after the DB is in control.
                                        if (t.Result.Result == NetworkResultStatus.DONE || refreshedReq.RetryCount ==
                                            refreshedReq.RetryPass)
                                        {
                                            // Listeners receive the final result only once: on
                                            // success, or when the last allowed attempt is used
                                            // up.
                                            completed.Add(t.Result);
                                        }
                                    }

                                    // Decremented inside the batch, before the ping below, so that
                                    // pass sees the freed slot.
                                    reqRunning -= 1;
                                }
                                );

                                foreach (var completedResult in completed)
                                {
                                    FireNetworkResult(completedResult);
                                }

                                // Chaining a new pass after each completion keeps the queue
                                // draining without an external timer.
                                ping();
                            });

                            // Incremented only after the continuation is attached, and inside the
                            // write batch that the continuation also needs before it can
                            // decrement.
                            reqRunning += 1;

                            Log.Trace("Pinged => {0}", req1.Url);
                        }
                    }
                }
                );
            }
            catch (Exception e)
            {
                Log.Error("Network Manager Ping", e);
            }
        }


        /// <summary>
        /// Marks every non-DONE request whose BestBefore has passed as DONE and reports each as an
        /// ERROR result, then re-arms the expiry timer.
        /// </summary>
        private async Task expire(DateTime now)
        {
            IEnumerable<NetworkRequest> expiredReqs = null;

            await db.BulkWriteAsync(() =>
            {
                // Selects rows through the BestBefore index, with the current time as the upper
                // bound.
                var expiredq = table.IndexQuery<DateTime>("BestBefore").LessThan(now, true);

                expiredReqs = expiredq.ToList().Where(request => request.State != NetworkRequestState.DONE).ToList();

                foreach (var expired in expiredReqs)
                {
                    if (expired.State != NetworkRequestState.DONE)
                    {
                        expired.State = NetworkRequestState.DONE;
                        // Expired rows get the same Expiration grace period as completed ones
                        // before Clean may delete them.
                        expired.When = DateTime.Now + Expiration;

                        if (nextClean > expired.When)
                        {
                            nextClean = expired.When;
                        }

                        table.Save(expired);
                    }
                }
            }
            );

            // Fire Network results after DB has moved along.
            foreach (var expiredReq in expiredReqs.ToList())
            {
                // Results are built from the copies loaded in the batch, so they carry no response
                // data or status code.
                var netResult = new NetworkResult();
                netResult.Id = expiredReq.Id;
                netResult.Cid = expiredReq.Cid;
                netResult.Cid2 = expiredReq.Cid2;
                netResult.Group = expiredReq.Group;
                netResult.Result = NetworkResultStatus.ERROR;

                // Each notification runs on its own task after a one second delay, so listeners
                // run outside the write batch and after this method returns.
                Task.Run(async () =>
                {
                    try
                    {
                        // We wait one second to make sure other threads are not deadlocked, this could be much higher, but we don't need more and this allows
                        // tests to not have to wait more than one second or so
                        await Task.Delay(TimeSpan.FromSeconds(1));

                        FireNetworkResult(netResult);
                    }
                    catch (Exception e)
                    {
                        Log.Error(e.ToString());
                    }
                }
                );
            }

            // A null argument makes AdjustNextEpire search the table for the next BestBefore after
            // now.
            AdjustNextEpire(null, now);
        }


        /// <summary>
        /// With onlyTheOld true, deletes DONE rows whose When has passed; with false, deletes every
        /// row in the StateWhen index, whatever its state. Files on disk are removed afterwards on
        /// a background task.
        /// </summary>
        public async Task Clean(bool onlyTheOld = true)
        {
            List<NetworkRequest> reqs = null;

            await db.BulkWriteAsync(() =>
            {
                if (onlyTheOld)
                {
                    // Clean only old and Clean everything whole cleaning
                    reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen")
                        .GreaterThan(NetworkRequestState.DONE, DateTime.MinValue).LessThan(NetworkRequestState.DONE, DateTime.Now)
                        .ToList();
                }
                else
                {
                    // Clean all stuff, not only old
                    reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").ToList();
                }

                // We make a copy of this when we delete them so that we can delete things without breaking our current
                // requests Index.
                foreach (var req in reqs.ToList())
                {
                    // Deleting from a ToList copy avoids changing the collection while it is being
                    // enumerated.
                    table.DeleteByKey(req.Id);
                }
            }
            );

            // Runs after the batch has finished, so the rows are already gone before their folders
            // are deleted.
            DeleteRequestsOnDisk(reqs);
        }

        /// <summary>
        /// Deletes the cache folder of each file request that was not retained, on a background
        /// task; a failure on one request is logged and the rest go on.
        /// </summary>
        private void DeleteRequestsOnDisk(List<NetworkRequest> reqs)
        {
            // NOTE 80 -- we want to delete even if the request is active because we are cleaning old ones from before the app crash
            if (reqs.Count > 0)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        foreach (var req in reqs)
                        {
                            try
                            {
                                // KeepFile is set only through RetainFileAsync; retained folders
                                // are left on disk even though their rows were deleted.
                                if (req.AsFile == true && req.KeepFile == false)
                                {
                                    if (!string.IsNullOrWhiteSpace(req.LocalCacheFileFolderName))
                                    {
                                        // Delete associated request cache folder
                                        await DeleteNetworkFolder(req.LocalCacheFileFolderName, ns, Log);
                                    }
                                }
                            }
                            catch (FileNotFoundException error)
                            {
                                // A missing file is only a warning, since the goal of removing it
                                // is already met.
                                Log.Warn("Missing file to delete", error);
                            }
                            catch (Exception error)
                            {
                                Log.Error("Error deleting file", error);
                            }
                        }
                    }
                    catch (Exception) { }
                });
            }
        }

        // We find when the next DONE entry in our DB should be cleaned.
        private void AdjustNextClean()
        {
            // Sets nextClean to the When of the first DONE entry after the current time, or to
            // DateTime.MaxValue when there is none.
            db.BulkRead(() =>
            {
                // For DONE rows When holds the cleanup time, so the first entry in this range is
                // the next row that becomes deletable.
                var done = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.DONE, DateTime.Now);

                var doneCount = done.Count();

                if (doneCount == 0)
                {
                    // Nothing to clean, so move it way out.
                    nextClean = DateTime.MaxValue;
                }
                else
                {
                    // We have something to clean.
                    nextClean = done.Take(1).ToList()[0].When;
                }
            }
            );
        }

        // We set a timer on the next thing to expire in the system. When that timer occurs
        // we'll expire all items currently visible (if they haven't already been expired previously).
        private void AdjustNextEpire(Nullable<DateTime> newExpire, DateTime now)
        {
            // Callers pass a known BestBefore, or null to look up the soonest future BestBefore in
            // the table.
            if (newExpire == null)
            {
                db.BulkRead(() =>
                {
                    // The first entry after now is the soonest expiry; later ones are picked up
                    // when this method runs again at the end of expire.
                    var allUnexpired = table.IndexQuery<DateTime>("BestBefore").GreaterThan(now);

                    if (allUnexpired.Count() > 0)
                    {
                        // Set the next expire time to the soonest one (don't worry about the _next_ next timeout).
                        newExpire = allUnexpired.Take(1).ToList()[0].BestBefore;
                    }
                }
                );
            }

            // We also can't expire things that we've already expired. A nextExpire that has
            // passed (the end of expire) is no longer pending, so any candidate replaces it.
            if (newExpire.HasValue && (newExpire < nextExpire || nextExpire <= now))
            {
                // The timer is re-armed only when the new time is earlier than the one already
                // scheduled, or when none is pending.
                nextExpire = (DateTime)newExpire;

                // To deal with floating point issues (i.e., less than), we're going to add
                // a 50 ms pad here, this allows us to round it up.
                TimeSpan delta = nextExpire - now + TimeSpan.FromMilliseconds(50);

                // Check overflow, mostly to avoid Assert failures
                if (delta.TotalMilliseconds < 0)
                {
                    delta = TimeSpan.FromMilliseconds(0);
                }

                // Example: an expiry 2 s away gives a 2.05 s delay; one already past is clamped to
                // 0 and pings straight away.
                Task.Delay(delta).ContinueWith(task => ping());
            }
            else if (nextExpire <= now)
            {
                // Reached when there is no future BestBefore and the last expiry has passed; a
                // pending expiry that is earlier than the candidate stays armed.
                nextExpire = DateTime.MaxValue;
            }
        }


        /// <summary>
        /// Performs one HTTP attempt and always returns a NetworkResult instead of throwing: DONE
        /// on success, and DONE or ERROR on failure depending on the status code. File requests
        /// stream into the cache folder and resume from partial downloads.
        /// </summary>
        private async Task<NetworkResult> ExecuteRequest(NetworkRequest request)
        {
            string fullUrl = request.Url;
            NetworkResult respEvent = new NetworkResult();
            respEvent.Id = request.Id;
            respEvent.Cid = request.Cid;
            respEvent.Cid2 = request.Cid2;
            respEvent.Group = request.Group;
            respEvent.Url = fullUrl;

            int statusCode = 0;
            HttpResponseMessage response = null;

            // The literal Url "loopback" completes as DONE without any network call.
            if (fullUrl == "loopback")
            {
                respEvent.Result = NetworkResultStatus.DONE;
                return respEvent;
            }


            try
            {
                // We can probably use string templates from Windows 10
                foreach (var key in request.Query.Keys)
                {
                    fullUrl += ((fullUrl.IndexOf("?") != -1) ? "&" : "?") + String.Format("{0}={1}",
                        Uri.EscapeDataString(key),
                        Uri.EscapeDataString(request.Query[key])
                    );
                }

                // The client comes from a shared model; only the per-call request message is
                // disposed here.
                var httpClient = shared.Models.HttpClientModel.GetHttpClient();
                using (var httpRequest = new HttpRequestMessage())
                {
                    httpRequest.RequestUri = new Uri(fullUrl);
                    httpRequest.Method = HttpMethod.Get;

                    // TryAddWithoutValidation lets header values through even if
                    // HttpRequestMessage would reject their format.
                    foreach (var key in request.Headers.Keys)
                    {
                        httpRequest.Headers.TryAddWithoutValidation(key, request.Headers[key]);
                    }

                    // If this is a file specific request, we're going to perform the request
                    // N times, until it's done or until we reach our retry limit.
                    UInt64 existingOrganicSize = 0;
                    // localFolder stays null and destFilename empty when no cache folder name is
                    // given.
                    ZentezaFolderHandle localFolder = null;
                    string destFilename = string.Empty;
                    if (request.AsFile)
                    {
                        if (request.LocalCacheFileFolderName != string.Empty)
                        {
                            localFolder = await CreateOrOpenFolderInFolder(request.LocalCacheFileFolderName, ns);
                            // Example: id "r1" with a URL ending in "/img.png" gives "r1.png".
                            destFilename = request.Id + Path.GetExtension(fullUrl);
                            // We check for duplicate file names on the cache input side, so no dup checks should be needed here.
                            destFilename = FixBadFilenameChars(destFilename);
                        }

                        // See how much we've already downloaded for this file.
                        existingOrganicSize = await GetFileSize(localFolder, destFilename);

                        // Example: 1000 bytes already on disk gives a Range header of
                        // "bytes=1000-", asking only for the rest.
                        if (existingOrganicSize > 0)
                        {
                            // Request that what we have so far, plus all the rest.
                            httpRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue((long)existingOrganicSize, null);
                        }
                    }

                    // The body stays empty for GET requests, and for POSTJSON requests with no
                    // data.
                    string dataAsString = "";
                    if (request.Method == NetworkRequestMethod.POST)
                    {
                        foreach (var key in request.Data.Keys)
                        {
                            // Builds a form body such as "k1=v1&k2=v2", with keys and values
                            // escaped.
                            dataAsString = dataAsString + ((dataAsString.Length > 0) ? "&" : "") + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(request.Data[key]);
                        }
                    }
                    else if (request.Method == NetworkRequestMethod.POSTJSON)
                    {
                        if (request.Data.Count > 0)
                        {
                            dataAsString = DraleRel.shared.CrossCuttingConcerns.JsonUtils.DictionaryToJson(request.Data).Stringify();
                        }
                    }


                    // Check if there's any body to send.
                    if (dataAsString.Length > 0)
                    {
                        // The body is UTF-8 encoded first, so any gzip is applied to the bytes.
                        byte[] dataAsBytes = Encoding.UTF8.GetBytes(dataAsString);
                        if (request.UseGzip && !NetworkManager.s_dontGzipDuringUnitTests)
                        {
                            using (var ms = new MemoryStream())
                            {
                                // The GZipStream has to be disposed before ms.ToArray so its final
                                // block is flushed; leaveOpen true keeps ms usable afterwards.
                                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                                {
                                    gz.Write(dataAsBytes, 0, dataAsBytes.Length);
                                }
                                httpRequest.Content = new ByteArrayContent(ms.ToArray());
                            }
                            httpRequest.Content.Headers.Add("Content-Encoding", "gzip");
                        }
                        else
                        {
                            httpRequest.Content = new ByteArrayContent(dataAsBytes);
                        }
                    }

                    if (request.Method == NetworkRequestMethod.POST)
                    {
                        // An empty body is created when none exists, so the form Content-Type
                        // header can still be set.
                        httpRequest.Content = (httpRequest.Content != null) ? httpRequest.Content : new ByteArrayContent(new byte[0]);
                        httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded");

                        httpRequest.Method = HttpMethod.Post;
                    }
                    else if (request.Method == NetworkRequestMethod.POSTJSON)
                    {
                        httpRequest.Content = (httpRequest.Content != null) ? httpRequest.Content : new ByteArrayContent(new byte[0]);
                        httpRequest.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json");

                        httpRequest.Method = HttpMethod.Post;
                    }

                    Log.Trace(string.Format("Sending request {0}", request.Url));

                    int actualRead;
                    // The token cancels the send when the time limit is reached; the resulting
                    // cancellation exception falls to the general catch and gives an ERROR result.
                    using (var source = new CancellationTokenSource(TimeSpan.FromSeconds(Constants.DefaultWebRequestCancellationInSeconds)))
                    {
                        // ResponseHeadersRead returns as soon as headers arrive, so the body is
                        // streamed below instead of buffered.
                        using (response = await httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, source.Token))
                        {
                            statusCode = (int)response.StatusCode;

                            // Retry-After is read before the status check, so it is recorded for
                            // error responses too and affects the classification in the
                            // WebException catch.
                            if (response.Headers.TryGetValues("Retry-After", out IEnumerable<string> retryAfterHeaderValues))
                            {
                                // HTTP 1.0+ Specifies that Retry-After may be an expiration (busy storage) date or seconds to wait on retry
                                string retryAfterHeaderValue = retryAfterHeaderValues.First();
                                int retryAfterValueInSeconds = 0;

                                // The value may be a date or a number of seconds; a date becomes
                                // the seconds left until that moment.
                                if (DateTime.TryParse(retryAfterHeaderValue, out DateTime expirationDate))
                                {
                                    TimeSpan delta = expirationDate - DateTime.UtcNow;
                                    retryAfterValueInSeconds = (int)delta.TotalSeconds;
                                }
                                else
                                {
                                    // A value that is not a number leaves the result at 0.
                                    int.TryParse(retryAfterHeaderValue, out retryAfterValueInSeconds);
                                }


                                // Clamped to 0 to 3600 seconds. Example: "7200" becomes 3600 and a
                                // date already in the past becomes 0.
                                respEvent.RetryAfter = (UInt64)Math.Min(3600, Math.Max(0, retryAfterValueInSeconds));
                            }

                            // If we is not 2xx or 3xx, throw a WebException
                            if (!response.IsSuccessStatusCode)
                            {
                                throw new WebException(String.Format("Server returned wrong status code: {0}", response.StatusCode.ToString()));
                            }

                            // Any exception while reading the body falls to the general catch and
                            // gives an ERROR result.
                            using (var responseStream = await response.Content.ReadAsStreamAsync())
                            {
                                Log.Trace(string.Format("Reading request {0}", request.Url));

                                if (request.AsFile)
                                {
                                    // Returns the bytes written for this response only, which is
                                    // what the length check below needs.
                                    actualRead = await WriteHttpResponseToFile(localFolder, destFilename, response, responseStream);

                                    // We store the local_url "ms-appdata:///local/<namespace>\\<folder_name>\\<file_name>.  We need this info to retrieve the 
                                    // file on a future launch since the id will be different on a relaunch.

                                    respEvent.Data = "ms-appdata:///local/" + ns;
                                    respEvent.Data = respEvent.Data + "\\" + localFolder.Name;
                                    respEvent.Data = respEvent.Data + "\\" + destFilename;
                                    respEvent.IsFile = true;
                                }
                                else
                                {
                                    // The body text is appended to respEvent.Data, and the byte
                                    // count is returned.
                                    actualRead = await SafelyReadResponseStream(responseStream, respEvent);
                                }
                                Log.Trace($"Done reading request {request.Url}");
                            }

                            // The debug dump happens only after the body has been read, so the
                            // response text is available.
                            DebugOutputRequestAndResponse(request, httpRequest, response, dataAsString, respEvent.Data);

                            // Verify that our organic data is the right size for request.
                            if (response.Content.Headers.ContentLength > 0)
                            {
                                // ContentLength describes only this response, which for a 206 is
                                // the remaining part; a short read, for example after a read
                                // timeout, throws, and the attempt is counted as ERROR.
                                if (actualRead != response.Content.Headers.ContentLength)
                                {
                                    throw new Exception("Incomplete request received");
                                }
                            }

                            // If the request is JSON, verify JSON
                            if (request.ExpectedContentType == NetworkResultContentType.JSON)
                            {
                                JsonObject outval = null;
                                // Invalid JSON turns an HTTP success into an ERROR result, so the
                                // request is retried.
                                if (!TryToParseJson(respEvent.Data, out outval, Log)) { throw new Exception("Request contains invalid JSON"); }
                            }

                            // Status and DONE are set only after every check has passed.
                            respEvent.Status = (int)response.StatusCode;
                            respEvent.Result = NetworkResultStatus.DONE;
                            respEvent.LastModifiedHeader = GetLastModifiedHeader(response);
                        }
                    }
                }
            }
            // Note: WebExceptions mean non-200 response was returned. If this happened, we want to record the data that the server responded w/ (not the exception text).
            catch (WebException e)
            {
                // Client errors other than 429 with no Retry-After are final. Example: 404 becomes
                // DONE and is not retried; 429, 503, or a 400 with Retry-After becomes ERROR.
                respEvent.Result = ((statusCode != 429 && statusCode >= 400 && statusCode < 500) &&
                                    (respEvent.RetryAfter == 0)) ? NetworkResultStatus.DONE : NetworkResultStatus.ERROR;
                respEvent.Data = e.Message;
                respEvent.Status = statusCode;

                Log.Error(String.Format("Url: {0}. Error: {1} {2}", request.Url, e.Message, e.Status.ToString()));
                Log.Error(response?.ToString());

                ShowInnerLog(e);

                // Listeners are told about this attempt here; ping's continuation reports again
                // later when the request reaches its final state.
                FireNetworkResult(respEvent);

                // Failures in the namespaced "_sdk_tpat" group are also recorded in the session
                // data; a failure there is logged, so the attempt still returns its result.
                try
                {
                    if (request.Group == GetCustomNameSpaceForDb(ns, "_sdk_tpat"))
                    {
                        InstanceManager.Environemnt[ns].SessionDataController.RememberTpatFailureEvent(request.Url, respEvent.Status, respEvent.Data);
                    }
                }
                catch (Exception error)
                {
                    Log.Error(error.ToString());
                }
            }
            // All others are unexpected.
            catch (Exception e)
            {
                // Timeouts, network failures, length mismatches and invalid JSON all end up here
                // as ERROR, with the status code captured so far, or 0 if no response arrived.
                respEvent.Result = NetworkResultStatus.ERROR;
                respEvent.Data = e.Message;
                respEvent.Status = statusCode;

                Log.Error(String.Format("Url: {0}. ExecuteRequest Exception {1}", request.Url, e.ToString()), e);
                Log.Error(response?.ToString());

                ShowInnerLog(e);

                // As in the WebException branch, every failed attempt is reported to listeners at
                // once.
                FireNetworkResult(respEvent);

                try
                {
                    if (request.Group == GetCustomNameSpaceForDb(ns, "_sdk_tpat"))
                    {
                        InstanceManager.Environemnt[ns].SessionDataController.RememberTpatFailureEvent(request.Url, respEvent.Status, respEvent.Data);
                    }
                }
                catch (Exception error)
                {
                    Log.Error(error.ToString());
                }
            }

            return respEvent;
        }

        /// <summary>
        /// Copies the body to the file in 4096-byte chunks and returns the number of bytes written.
        /// </summary>
        private async Task<int> WriteHttpResponseToFile(ZentezaFolderHandle parentFolder, string fileName, HttpResponseMessage httpResponse, Stream responseStream)
        {
            byte[] buffer = new byte[4096];
            int theData;
            int actualData = 0;

            // OpenIfExists keeps an earlier partial download so that a 206 response can be
            // appended to it.
            var newFile = await parentFolder.UwpStorageFolder.CreateFileAsync(fileName, Windows.Storage.CreationCollisionOption.OpenIfExists);
            using (var textStream = await newFile.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite))
            {
                using (Stream foutput = textStream.AsStreamForWrite())
                {
                    // Only a 206 response appends at the end; any other status writes from the
                    // start of the file.
                    if (httpResponse.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    {
                        // seek to the end
                        foutput.Seek(0, SeekOrigin.End);
                    }

                    while ((theData = await responseStream.ReadAsync(buffer, 0, 4096)) != 0)
                    {
                        foutput.Write(buffer, 0, theData);
                        actualData += theData;
                    }
                }
            }
            return actualData;
        }

        /// <summary>
        /// Walks the InnerException chain and logs each message; a failure while logging is itself
        /// logged.
        /// </summary>
        private void ShowInnerLog(Exception webError)
        {
            try
            {
                Exception innerEx = webError.InnerException;
                while (innerEx != null)
                {
                    Log.Error(String.Format("Inner Exception: {0}", innerEx.Message, innerEx.ToString()), innerEx);
                    innerEx = innerEx.InnerException;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Reads the body as text into netResult.Data, with a time limit: whichever finishes first,
        /// the reading task or the timeout, decides when this returns. The byte count is returned
        /// when the whole body was read; a failed read or a timeout throws.
        /// </summary>
        private async Task<int> SafelyReadResponseStream(Stream responseStream, NetworkResult netResult)
        {
            var taskCompletionSource = new TaskCompletionSource<decimal>();

            var source = new CancellationTokenSource(Constants.DefaultWebRequestCancellationInSeconds * 1000);
            // When the timeout fires, the completion source is cancelled, which ends the wait
            // below even if the read is still blocked.
            source.Token.Register(() =>
            {
                try
                {
                    taskCompletionSource.TrySetCanceled();
                }
                catch(Exception error)
                {
                    Log.Error(error.ToString());
                }
            }
            );

            byte[] buffer = new byte[4096];
            int theData = 0;
            int actualData = 0;

            var task = Task.Run(async () =>
            {
                try
                {
                    while ((theData = await responseStream.ReadAsync(buffer, 0, 4096)) > 0)
                    {
                        // Each chunk is decoded and appended to Data as it arrives.
                        netResult.Data += Encoding.UTF8.GetString(buffer, 0, theData);
                        actualData += theData;
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                    throw;
                }
            }
            );

            // WhenAny does not stop the loser; after a timeout the read task keeps running in the
            // background.
            var result = await Task.WhenAny(taskCompletionSource.Task, task);

            if (result == task)
            {
                // A read that failed part way rethrows here, so a cut-off body is an ERROR.
                await task;
                return actualData;
            }

            // A timeout throws too, so a partial body is never taken for the whole one, with or
            // without a Content-Length.
            Log.Error("Couldn't read network response -- possible Task memory leak.");
            throw new TimeoutException("Couldn't read network response");
        }


        /// <summary>
        /// Returns the Last-Modified content header, or null if it is absent or reading it throws.
        /// </summary>
        private DateTimeOffset? GetLastModifiedHeader(HttpResponseMessage httpResponse)
        {
            try
            {
                return httpResponse.Content.Headers.LastModified;
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
                return null;
            }
        }


        /// <summary>
        /// Subscribers to this static event receive a text dump of each successful exchange,
        /// flagged true for the request and false for the response.
        /// </summary>
        internal delegate void DebugJsonDelegate(string message, bool isRequest);
        internal static event DebugJsonDelegate s_sendJsonDebugInfo;
        private void DebugOutputRequestAndResponse(NetworkRequest request, HttpRequestMessage httpRequest, HttpResponseMessage httpResponse, string requestData, string responseData)
        {
            try
            {
                // The text is only built when someone is subscribed.
                if (s_sendJsonDebugInfo != null)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("****Begin Request****");
                    sb.AppendLine(httpRequest.ToString());

                    if (!string.IsNullOrWhiteSpace(requestData))
                    {
                        sb.AppendLine("***Begin Body***");
                        sb.AppendLine(requestData);
                        sb.AppendLine("***End Body***");
                    }



                    sb.AppendLine("****End Request****");

                    s_sendJsonDebugInfo(sb.ToString(), true);


                    sb = new StringBuilder();
                    sb.AppendLine("****Begin Response****");
                    sb.AppendLine(httpResponse.ToString());

                    if (!string.IsNullOrWhiteSpace(responseData))
                    {
                        sb.AppendLine("***Begin Body***");
                        sb.AppendLine(responseData);
                        sb.AppendLine("***End Body***");
                    }



                    sb.AppendLine("****End Response****");

                    s_sendJsonDebugInfo(sb.ToString(), false);
                }
            }
            catch (Exception e)
            {
                Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// When set, every ping returns at once, so queued requests are never sent.
        /// </summary>
        internal static bool s_dontPingDuringUnitTests = false;


        /// <summary>
        /// When set, request bodies are sent uncompressed even if UseGzip is set.
        /// </summary>
        internal static bool s_dontGzipDuringUnitTests = false;


        // ... Basically a debug piece of info that a QE could set up ahead of time to be added to headers
        internal static ConcurrentDictionary<string, string> s_extraTestHeaders = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Copying the event to a local means a listener unsubscribing between the null check and
        /// the call cannot cause a null invocation.
        /// </summary>
        private void FireNetworkResult(NetworkResult netResult)
        {
            var singleEvent = RequestComplete;
            if (singleEvent != null)
            {
                try
                {
                    // If one handler throws, the remaining handlers in the multicast list are
                    // skipped and the exception is logged.
                    singleEvent(this, netResult);
                }
                catch (Exception e)
                {
                    Log.Error("RequestComplete Exception", e);
                }
            }
        }


        /// <summary>
        /// Awaits only the startup task; requests already in flight and pending delayed pings are
        /// not included.
        /// </summary>
        internal async Task WaitForCompletionOfAllTasks()
        {
            List<Task> tasksToWaitFor = new List<Task>() { ready.Task };

            await Task.WhenAll(tasksToWaitFor);
        }
    }
}
