/*
 * Copies feature flags and endpoint URLs from a server configuration reply into a SharedConfig.
 * Each feature sits in its own optional JSON object, read with GetNamedObject and a null default,
 * so an absent section leaves the matching settings as they were. Both methods log errors through
 * an optional logger and never throw to the caller. ReadEndpoints also returns the endpoints
 * object so other code can read further entries from it.
 */
using System;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;

namespace DraleRel.shared.Models.PlatformApi
{
    internal class ConfigResponse
    {
        internal static void GetEnabledFeatures(JsonObject reply, SharedConfig nc, IDiagnosticLog log)
        {
            try
            {
                // The will_play_ad section sets both the streaming wait and the streaming flag.
                JsonObject obj = reply.GetNamedObject("will_play_ad", null);
                if (obj != null)
                {
                    // The timeout has its own try block, so a bad request_timeout does not stop
                    // the enabled flag below from being read.
                    try
                    {    // Note:  object deepens here required wrapping TimeSpan convesion with a try
                        // The value is read as milliseconds; e.g. 1500 gives a wait of 1.5
                        // seconds.
                        nc.StreamingReplyWait = TimeSpan.FromMilliseconds(JsonUtils.GetNamedValue<double>(obj, "request_timeout"));
                    }
                    catch (Exception ex)
                    {
                        if (log != null)
                        {
                            log.Error(ex.ToString());
                        }
                    }
                    nc.EnableStreaming = JsonUtils.GetBoolValueOrDefault(obj, "enabled", false, log);
                }

                obj = reply.GetNamedObject("ri", null);
                if (obj != null)
                {
                    nc.EnableEarlyReward = JsonUtils.GetBoolValueOrDefault(obj, "enabled", false, log);
                }

                obj = reply.GetNamedObject("logging", null);
                if (obj != null)
                {
                    nc.EnableLogging = JsonUtils.GetBoolValueOrDefault(obj, "enabled", false, log);
                }

                obj = reply.GetNamedObject("cache_bust", null);
                if (obj != null)
                {
                    nc.EnableCacheBusting = JsonUtils.GetBoolValueOrDefault(obj, "enabled", false, log);
                    nc.CacheBustingInterval = JsonUtils.GetLongValueOrDefault(obj, "interval", 0L, log);
                }

                // exception_reporting is a plain flag at the top level of the reply rather than a
                // nested object, so it is set on every call that gets this far.
                nc.EnableExceptionReporting = JsonUtils.GetBoolValueOrDefault(reply, "exception_reporting", false, log);

                obj = reply.GetNamedObject("crash_report", null);
                if (obj != null)
                {
                    nc.EnableCrashReporting = JsonUtils.GetBoolValueOrDefault(obj, "enabled", false, log);
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the remaining sections; settings read before it keep
                // their new values.
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
            }
        }

        /// <summary>
        ///  Find any "endpoint" object and return it for other uses to find
        ///  endpoints in a read-safe fashion
        /// </summary>
        /// <param name="reply">config response object</param>
        /// <param name="nc">shared config we're reading for</param>
        /// <param name="log">logger</param>
        /// <returns>any endpoint object found in the object</returns>
        internal static JsonObject ReadEndpoints(JsonObject reply, SharedConfig nc, IDiagnosticLog log)
        {
            // Stays null when the reply has no endpoints object, which tells callers that none
            // were found.
            JsonObject endpointObj = null;
            try
            {
                endpointObj = reply.GetNamedObject("endpoints", null);
                // Only change values if we have any to set
                if (endpointObj != null)
                {
                    // All eight endpoints are assigned together whenever the object exists, so
                    // each one is overwritten with whatever GetStringValue returns for its key.
                    nc.EndpointWillPlayAd = JsonUtils.GetStringValue(endpointObj, "will_play_ad", log);
                    nc.EndpointNew = JsonUtils.GetStringValue(endpointObj, "new", log);
                    nc.EndpointAds = JsonUtils.GetStringValue(endpointObj, "ads", log);
                    nc.EndpointReportAd = JsonUtils.GetStringValue(endpointObj, "report_ad", log);
                    nc.EndpointEarlyReward = JsonUtils.GetStringValue(endpointObj, "ri", log);
                    nc.EndpointLogging = JsonUtils.GetStringValue(endpointObj, "log", log);
                    nc.EndpointCacheBust = JsonUtils.GetStringValue(endpointObj, "cache_bust", log);
                    nc.EndpointSdkBi = JsonUtils.GetStringValue(endpointObj, "sdk_bi", log);
                }
            }
            catch (Exception ex)
            {
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
            }
            // The object is returned even if an assignment above threw, since endpointObj is set
            // before those assignments run.
            return endpointObj;
        }
    }
}
