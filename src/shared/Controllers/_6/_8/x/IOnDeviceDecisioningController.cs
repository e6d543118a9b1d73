/*
 * Loads a decisioning model from a JSON string, returning success as a bool, and holds it as
 * MeisterData. It produces reports asynchronously as strings. The shared config and the raw reply
 * with its endpoints are passed in through ReadConfigResponse.
 */
using Windows.Data.Json;

namespace DraleRel.shared.Controllers._6._8.x
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Threading.Tasks;
    using Models.OnDeviceDecisioning;

    internal interface IOnDeviceDecisioningController
    {
        bool IsEnabled { get; set; }

        bool InitializeMeisterModelFromJson(string input);
        MeisterResponseData MeisterData { get; set; }
        Task<string> GenerateReport();

        Task<string> GetReportOfKnownSdkVisionIds();

        void ReadConfigResponse(SharedConfig nc, JsonObject reply, JsonObject endpoints);
    }
}
