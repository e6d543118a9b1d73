/*
 * Holds the logging, exception-reporting and crash-reporting switches derived from shared
 * configuration. ReadConfigResponse copies the reply's crash_report section into CollectFilter and
 * MaxSendAmount. UpdateAfterConfigResponse then sets the enabled flags from SharedConfig, and
 * logging and crash reporting also need a non-blank endpoint.
 */
using DraleRel.shared.CrossCuttingConcerns;

using Windows.Data.Json;

namespace DraleRel.shared.Controllers._6._9.x
{

    internal class LoggingController : LoggableBase<LoggingController>, ILoggingController
    {
        public LoggingController(string nameSpace) : base(nameSpace)
        {
        }

        public void ReadConfigResponse(SharedConfig nc, JsonObject reply, JsonObject endpoints)
        {
            try
            {
                // If crash_report is missing, the result is null and both crash settings keep
                // their previous values.
                var crash_report = reply.GetNamedObject("crash_report", null);
                if (crash_report != null)
                {
                    CollectFilter = JsonUtils.GetStringValue(crash_report, "collect_filter", m_log);
                    // A missing max_send_amount becomes 0, and the cast truncates, so 12.7 becomes
                    // 12.
                    MaxSendAmount = (long)crash_report.GetNamedNumber("max_send_amount", 0);
                }
            }
            catch (System.Exception e)
            {
                // A parse failure is only logged, and a field set before it stays set.
                m_log.Error(e.ToString());
            }
        }

        public void UpdateAfterConfigResponse(SharedConfig nc)
        {
            IsLoggingEnabled = CheckIfEnabledAndEndpointExists(nc.EnableLogging, nc.EndpointLogging);
            IsExceptionReportingEnabled = nc.EnableExceptionReporting;
            IsCrashReportingEnabled = CheckIfEnabledAndEndpointExists(nc.EnableCrashReporting, nc.EndpointLogging);
        }

        public bool IsLoggingEnabled { get; set; } = false;
        public bool IsExceptionReportingEnabled { get; set; } = false;
        public bool IsCrashReportingEnabled { get; set; } = false;
        internal long MaxSendAmount { get; set; } = 0;
        internal string CollectFilter { get; set; } = null;


        /// <summary>
        /// Returns true only when enabled and the endpoint is non-blank. If enabled with a null,
        /// empty or whitespace endpoint, it logs an error and returns false.
        /// </summary>
        private bool CheckIfEnabledAndEndpointExists(bool enabled, string endpoint)
        {
            if (enabled && !string.IsNullOrWhiteSpace(endpoint))
                return true;
            else if (!enabled)
                return false;
            else
            {
                m_log.Error("Config enabled Logging, but had no endpoint!");
                return false;
            }
        }
    }
}
