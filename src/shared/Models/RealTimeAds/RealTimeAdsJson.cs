/*
 * Builds the JSON body of a real-time ad request. It merges key-value pairs from the CCPA, COPPA,
 * GDPR, device and token controllers into one flat dictionary and serializes that dictionary.
 */
using System.Collections.Generic;
using DraleRel.shared;
using DraleRel.shared.Controllers._6._7.x;
using DraleRel.shared.Controllers._6._11.x;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel.shared.Models.RealTimeAds
{
    class RealTimeAdsJson
    {
        public static string GetRealTimeJsonRequest(string nameSpace, string targetPlacement = null)
        {
            Dictionary<string, string> toSend = new Dictionary<string, string>();

            // The sources are merged in this fixed order into the same dictionary.
            MiscUtils.Merge(toSend, CcpaController.AsRealtimeAdUrlPost(nameSpace));
            MiscUtils.Merge(toSend, CoppaController.AsRealtimeAdUrlPost(nameSpace));
            MiscUtils.Merge(toSend, InstanceManager.Environemnt[nameSpace].GDPRManager.AsRealtimeAdUrlPost());
            MiscUtils.Merge(toSend, InstanceManager.Environemnt[nameSpace].DeviceInfo.AsRealtimeAdUrlPost(InstanceManager.Environemnt[nameSpace].CoppaController.PlatformDisabledMsaid));
            // A null targetPlacement is passed through to the token controller unchanged.
            MiscUtils.Merge(toSend, InstanceManager.Environemnt[nameSpace].SdkTokenApiController.AsRealtimeAdUrlPost(targetPlacement));

            JsonObject jsonObject = JsonUtils.DictionaryToJson(toSend, false);
            return jsonObject.Stringify();
        }
    }
}
