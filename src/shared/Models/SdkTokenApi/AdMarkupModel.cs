/*
 * Parses ad markup JSON into a version, a list of impression URLs, an ad unit and an event id, and
 * judges whether the result is usable. ParseAdMarkup fills the properties and returns the same
 * instance, so the call is followed by VerifyMarkupIsGood on that instance. For version 2 the
 * event id is read from the decoded ad unit; for other versions it is read straight from the
 * event_id field. Input that is not JSON, or not a JSON object, leaves the properties at their
 * reset values with version 0, which VerifyMarkupIsGood rejects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using DraleRel.shared.CrossCuttingConcerns;
using Windows.Data.Json;

namespace DraleRel.shared.Models.SdkTokenApi
{
    /// <summary>
    /// This class is a wrapper around the raw ADM markup we need to parse out from the Preload / Play JSON replies from the API.
    /// THIS CLASS TRANSLATES BOTH ADM V1 AND V2
    /// </summary>
    class AdMarkupModel : ModelBase
    {
        public string EventId { get; private set; }

        public List<string> TrackingURLs { get; private set; }

        /// <summary>
        /// 0=Init Version of Markup
        /// 1=Advanced Viewability Version of Markup
        /// 2=AdmV2
        /// </summary>
        public int Version { get; private set; }

        public string AdUnit { get; private set; }

        public AdMarkupModel(string nameSpace)
            : base(nameSpace)
        {

        }

        protected override void SetupLog()
        {
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<AdMarkupModel>();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification="Must protect parsing attempt")]
        internal AdMarkupModel ParseAdMarkup(string markupText)
        {
            try
            {
                // Reset locals
                EventId = null;
                TrackingURLs = null;
                Version = 0;
                AdUnit = null;

                JsonValue parsedValue;
                string markup = markupText;
                if (JsonValue.TryParse(markup, out parsedValue) == false)
                {
                    m_log.Error(string.Format("Ad Markup Text is not in JSON format: {0}", markup));
                    return this;
                }

                if (parsedValue.ValueType != JsonValueType.Object)
                {
                    m_log.Error("Received Bad Markup!");
                    return this;
                }

                JsonObject markObj = parsedValue.GetObject();
                // A missing version defaults to 0, which VerifyMarkupIsGood treats as bad.
                Version = JsonUtils.GetIntValueOrDefault(markObj, "version", 0, m_log);

                TrackingURLs = JsonUtils.GetStringListFromJson(markObj, "impression", m_log);

                AdUnit = JsonUtils.GetStringValue(markObj, "adunit", m_log);
                if (Version == 2)
                {
                    // Version 2 carries its event id inside the encoded, gzipped ad unit, so the
                    // unit is decoded here only to read that id; AdUnit itself stays encoded.
                    var str = GzipUtils.UnEncodeAndUnGzipString(AdUnit);
                    EventId = JsonUtils.GetEventId(str);
                }
                else
                {
                    EventId = JsonUtils.GetStringValue(markObj, "event_id", m_log);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and properties set before the failure keep
                // their values; e.g. a version 2 markup whose ad unit cannot be decoded keeps
                // Version and AdUnit but has no EventId.
                m_log.Error(ex.ToString());
            }
            return this;
        }

        /// <summary>
        /// Accepts only versions 1 and 2. Version 1 needs an event id and version 2 needs an ad
        /// unit; the event id is not checked for version 2.
        /// </summary>
        public bool VerifyMarkupIsGood()
        {
            if ((Version != 1) && (Version != 2))
            {
                return false;
            }

            //REMEMBER: the AdMarkup actually still has an adunit.  The only real difference between an AdMV1 and AdMv2 is that
            //AdMv2 is GZip64 encoded and has an expiry in it.
            if (Version == 1 && String.IsNullOrWhiteSpace(EventId))
            {
                return false;
            }

            if (Version == 2 && String.IsNullOrWhiteSpace(AdUnit))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Version 1 output lists the event id before the version. Other versions list the version
        /// first and show the ad unit instead of the event id. Null or blank sections are left out.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            if (Version == 1)
            {
                if (EventId != null)
                {
                    sb.AppendFormat("EventId : {0}", EventId);
                    sb.AppendLine();
                }

                if (TrackingURLs != null)
                {
                    sb.AppendLine("TrackingUrls :");
                    sb.Append(String.Join(Environment.NewLine, TrackingURLs));
                    sb.AppendLine();
                }

                sb.AppendFormat("Version: {0}", Version);
                sb.AppendLine();
            }
            else
            {
                sb.AppendFormat("Version: {0}", Version);
                sb.AppendLine();

                if (String.IsNullOrWhiteSpace(AdUnit) == false)
                {
                    sb.AppendLine("AdUnit :");
                    sb.AppendLine(AdUnit);
                }

                if (TrackingURLs != null)
                {
                    sb.AppendLine("TrackingUrls :");
                    sb.Append(String.Join(Environment.NewLine, TrackingURLs));
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }
    }
}
