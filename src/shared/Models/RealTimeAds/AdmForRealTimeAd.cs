/*
 * Unpacks version 2 ad markup, whose ad unit is base64-encoded gzip, to read the ad body, its
 * expiry and its event id. Each helper decodes the ad unit with GzipUtils and hands the text to
 * JsonUtils. The two helpers that take an AdMarkupModel turn failures into a logged default value
 * instead of throwing.
 */
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.shared.Models.SdkTokenApi;
using Windows.Data.Json;

namespace DraleRel.shared.Models.RealTimeAds
{
    class AdmForRealTimeAd
    {
        const string k_adunit = "adunit";

        /// <summary>
        /// Only Pull the Ad out from the Json!
        /// NO Headers!  NO meta-data!
        /// </summary>
        public static string GetStringFromAdmRealTime(string admString)
        {
            string ad = string.Empty;
            JsonValue jsonValue = null;
            // Text that is not JSON, or has no adunit key, yields an empty string rather than an
            // error; a JSON value that is not an object makes GetObject throw.
            if (!JsonValue.TryParse(admString, out jsonValue))
            {
                return string.Empty;
            }
            JsonObject markupJsonObject = jsonValue.GetObject();
            markupJsonObject["version"].GetNumber();
            if (!markupJsonObject.ContainsKey(k_adunit))
            {
                return string.Empty;
            }
            ad = GzipUtils.UnEncodeAndUnGzipString(markupJsonObject[k_adunit].GetString());
            //Ensure we don't have a null ad
            if (ad == null)
            {
                ad = string.Empty;
            }
            // Null becomes empty before trimming, so the caller always gets a string with no outer
            // whitespace.
            ad = ad.Trim();
            return ad;
        }

        internal static bool IsAdmV2AdExpired(AdMarkupModel markup, IDiagnosticLog log)
        {
            try
            {
                System.DateTime expiry = JsonUtils.GetExpiry(GzipUtils.UnEncodeAndUnGzipString(markup.AdUnit));
                // Returns true only once the current local time is later than the decoded expiry.
                return (System.DateTime.Now > expiry);
            }
            catch (System.Exception ex)
            {
                if (log != null)
                {
                    log.Error("Can't read expiry from AdmV2.");
                }
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
                // A failure to read the expiry counts as not expired.
                return false;
            }
        }

        internal static string GetAdmV2EventId(AdMarkupModel markup, IDiagnosticLog log)
        {
            try
            {
                return JsonUtils.GetEventId(GzipUtils.UnEncodeAndUnGzipString(markup.AdUnit));
            }
            catch (System.Exception ex)
            {
                if (log != null)
                {
                    log.Error("Can't read eventId from AdmV2.");
                }
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
                // A failure yields an empty event id, which callers can test with
                // IsNullOrWhiteSpace.
                return string.Empty;
            }
        }
    }
}
