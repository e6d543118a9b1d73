/*
 * Parses an ad request's JSON response and reads its template type, with checks for the flexview
 * and mrec templates.
 */
using System;
using Windows.Data.Json;
using DraleRel.utils;

namespace DraleRel.shared.server
{
    internal class RequestAdResponse
    {
        private JsonObject m_jsonObject;

        private IDiagnosticLog m_log;
        
      
        public RequestAdResponse(string jsonString, IDiagnosticLog log)
        {
            m_log = log;

            // Starting from an empty object means a failed parse, which is only logged, leaves
            // GetTemplateType returning an empty string.
            m_jsonObject = new JsonObject();

            try
            {
                m_jsonObject = JsonObject.Parse(jsonString);
            }
            catch (Exception e)
            {
                MiscUtils.SafelyWriteErrorToLog(m_log, e);
            }
        }

        internal string GetTemplateType()
        {
            if (!m_jsonObject.ContainsKey("template_type"))
            {
               return string.Empty;
            }

            return m_jsonObject.GetNamedString("template_type", string.Empty);
        }

        internal bool IsFlexViewTemplate()
        {
            // The comparison is ordinal and case-sensitive, so "FlexView" does not match.
            return "flexview".Equals(GetTemplateType());
        }

        internal bool IsMrecTemplate()
        {
            return "mrec".Equals(GetTemplateType());
        }
    }
}
