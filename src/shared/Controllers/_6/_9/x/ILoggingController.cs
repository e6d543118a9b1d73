/*
 * Holds three switches, for logging, exception reporting and crash reporting. It takes the shared
 * config, and the raw reply with its endpoints, after a config response.
 */
using Windows.Data.Json;

namespace DraleRel.shared.Controllers._6._9.x
{
    internal interface ILoggingController
    {
        bool IsLoggingEnabled { get; set; }

        bool IsExceptionReportingEnabled { get; set; }
        
        bool IsCrashReportingEnabled { get; set; }

        void UpdateAfterConfigResponse(SharedConfig nc);

        void ReadConfigResponse(SharedConfig nc, JsonObject reply, JsonObject endpoints);
    }
}
