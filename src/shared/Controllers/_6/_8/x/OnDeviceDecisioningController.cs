/*
 * Turns locally collected SdkVision identifier counts into on-device decisioning reports for the
 * namespace the controller was built with. InitializeMeisterModelFromJson must first load a model
 * into MeisterData. GenerateReport then reads the current SdkVision database rows, reduces them to
 * nested count dictionaries, runs a dot product for each candidate in the model and serializes the
 * model as formatted JSON. GetReportOfKnownSdkVisionIds reports the raw counts instead.
 * ReadConfigResponse copies the endpoint and the enabled flag from a config reply into
 * SharedConfig.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.OnDeviceDecisioning;
using DraleRel.shared.Models.SdkVision;

namespace DraleRel.shared.Controllers._6._8.x
{
    internal class OnDeviceDecisioningController : LoggableBase<OnDeviceDecisioningController>, IOnDeviceDecisioningController
    {
        public OnDeviceDecisioningController(string nameSpace) : base(nameSpace) { }

        public MeisterResponseData MeisterData { get; set; }

        private bool m_enabled;
        public bool IsEnabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                try
                {
                    m_enabled = value;
                    // Enabling also switches on SdkVision collection so that there are counts to
                    // score, while setting false leaves SdkVision as it is. A missing namespace
                    // entry or controller is caught and logged, and m_enabled has already been
                    // updated by then.
                    if (m_enabled && !InstanceManager.Environemnt[m_nameSpace].SdkVisionController.Enabled)
                    {
                        InstanceManager.Environemnt[m_nameSpace].SdkVisionController.Enabled = true;
                    }
                }
                catch (Exception e)
                {
                    m_log.Error(e.ToString());
                }
            }
        }

        public async Task<Dictionary<string, Dictionary<string, int>>> GetDictionarysOfSdkVisionCounts()
        {
            var sdkVisionRows = await InstanceManager.Environemnt[m_nameSpace].SdkVisionController.GetCurrentDatabaseData();
            return NostradamusCalculations.GetCountsOfSdkVisionData(sdkVisionRows, m_log);
        }

        public async Task<string> GetReportOfKnownSdkVisionIds()
        {
            var counts = await GetDictionarysOfSdkVisionCounts();
            var reportData = new Windows.Data.Json.JsonObject();

            // The report is written into reportData in place, and the call returns nothing.
            NostradamusCalculations.GetJsonReportForCurrentSdkVisionCounts(counts, reportData);

            return JsonUtils.FormatJson(reportData.ToString());
        }

        public async Task<string> GenerateReport()
        {
            try
            {
                var countDictionary = await GetDictionarysOfSdkVisionCounts();
                // Scores the candidates in place inside MeisterData before it is serialized, so
                // the report reflects the current counts. If no model is loaded, the access
                // throws, and the catch turns that into a null result.
                CalculateDotProducts(countDictionary);
                return JsonUtils.FormatJson(NostradamusMeisterJson.GenerateNostradamusReport(MeisterData));
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return null;
            }
        }

        private void CalculateDotProducts(Dictionary<string, Dictionary<string, int>> sdkVisionData)
        {
            foreach (var candidate in MeisterData.Candidates)
            {
                NostradamusCalculations.CalculateDotProduct(candidate, sdkVisionData, m_log);
            }
        }

        public bool InitializeMeisterModelFromJson(string input)
        {
            try
            {
                MeisterData = NostradamusMeisterJson.ParseMeisterResponseData(input, m_nameSpace, m_log);
                // Returns false when parsing throws, leaving MeisterData unchanged. It also
                // returns false when the parser returns null, and MeisterData is then null.
                return MeisterData != null;
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
                return false;
            }
        }

        public void ReadConfigResponse(SharedConfig nc, Windows.Data.Json.JsonObject reply, Windows.Data.Json.JsonObject endpoints)
        {
            try
            {
                nc.EndpointNostradamusODD = NostradamusMeisterJson.GetOddNostradamusEndpoint(endpoints);
                nc.OnDeviceDecisioningEnabled = NostradamusMeisterJson.GetOnDeviceDecisioningEnabled(reply);

                // The enabled flag is kept only with a non-blank endpoint. For example, enabled
                // true with an endpoint of only spaces ends up false and is logged.
                if(string.IsNullOrWhiteSpace(nc.EndpointNostradamusODD) && nc.OnDeviceDecisioningEnabled)
                {
                    nc.OnDeviceDecisioningEnabled = false;
                    m_log.Error("/config had ODD enabled, but Nostradamus endpoint was blank.");
                }
            }
            catch (Exception e)
            {
                m_log.Error(e.ToString());
            }
        }
    }
}
