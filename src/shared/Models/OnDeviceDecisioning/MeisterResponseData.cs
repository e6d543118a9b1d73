/*
 * Holds a parsed on-device scoring response: a platform version and a list of candidates. Each
 * candidate carries its ids, a partial score computed by the server, a final score filled in
 * later, and five weight tables keyed by view-count tiers. The response parser builds these
 * objects, and the dot-product calculation writes each candidate's final score before a report is
 * produced. The ToString overrides only render the data as indented text for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DraleRel.shared.Models.OnDeviceDecisioning
{
    /// <summary>
    /// This class holds all the real candidates that have eligable creatives for the session.
    /// </summary>
    class MeisterResponseData : ModelBase
    {
        /// <summary>
        /// Read from the response's platform_version field and printed first by ToString.
        /// </summary>
        public string PlatformVersion { get; set; }

        /// <summary>
        /// Filled in response order by the parser; an empty list renders as just the version line.
        /// </summary>
        public List<MeisterCandidate> Candidates = new List<MeisterCandidate>();

        public MeisterResponseData(string nameSpace) : base(nameSpace)
        {
        }

        protected override void SetupLog()
        {
            // Takes the logger from the environment entry for the namespace passed to the
            // constructor.
            m_log = InstanceManager.Environemnt[m_nameSpace].GetLogger<MeisterResponseData>();
        }

        public override string ToString()
        {
            var sbuilder = new StringBuilder();
            sbuilder.AppendFormat("Platform Version : {0}", PlatformVersion);
            sbuilder.AppendLine();
            foreach (var candidate in Candidates)
            {
                sbuilder.AppendLine(candidate.ToString());
                sbuilder.AppendLine();
            }
            
            return sbuilder.ToString();
        }
    }

    /// <summary>
    /// Holds one candidate. Each candidate holds a list of creatives that are available for that one run
    /// </summary>
    class MeisterCandidate
    {
        public string creative_id { get; set; }
        public string campaign_id { get; set; }
        public string advertiser_app_id { get; set; }
        /// <summary>
        /// Server-side part of the score; the on-device terms are added to it to produce
        /// final_dot_product.
        /// </summary>
        public double partial_dot_product { get; set; }
        /// <summary>
        /// Stays 0 until the dot-product calculation runs, and ToString does not print it.
        /// </summary>
        public double final_dot_product { get; set; }
        /// <summary>
        /// Each table maps a tier key to a weight: numeric keys act as upper bounds on a view
        /// count, and a non-numeric key serves counts past every bound.
        /// </summary>
        public Dictionary<string, double> n_advertiser_views_weights { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> n_total_views_weights { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> advertiser_app_id_and_n_advertiser_views_weights { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> advertiser_app_id_and_n_total_views_weights { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, double> publisher_app_id_and_advertiser_app_id_and_n_advertiser_views_weights { get; set; } = new Dictionary<string, double>();

        public override string ToString()
        {
            var sbuilder = new StringBuilder();
            sbuilder.AppendFormat("\tcreative_id : {0}", creative_id);
            sbuilder.AppendLine();

            sbuilder.AppendFormat("\tcampaign_id : {0}", campaign_id);
            sbuilder.AppendLine();

            sbuilder.AppendFormat("\tadvertiser_app_id : {0}", advertiser_app_id);
            sbuilder.AppendLine();

            sbuilder.AppendFormat("\tpartial_dot_product : {0}", partial_dot_product);
            sbuilder.AppendLine();

            StringifyDictionary(sbuilder, "n_advertiser_views_weights", n_advertiser_views_weights);
            // These labels drop the _weights suffix, so they match the JSON property names rather
            // than the field names.
            StringifyDictionary(sbuilder, "n_total_views", n_total_views_weights);
            StringifyDictionary(sbuilder, "advertiser_app_id_and_n_advertiser_views", advertiser_app_id_and_n_advertiser_views_weights);
            StringifyDictionary(sbuilder, "advertiser_app_id_and_n_total_views", advertiser_app_id_and_n_total_views_weights);
            StringifyDictionary(sbuilder, "publisher_app_id_and_advertiser_app_id_and_n_advertiser_views", publisher_app_id_and_advertiser_app_id_and_n_advertiser_views_weights);

            return sbuilder.ToString();
        }

        private static void StringifyDictionary(StringBuilder sb, string name, Dictionary<string, double> dict)
        {
            sb.AppendFormat("\t{0}", name);
            sb.AppendLine();
            // Entries print one per line under the table name, in the dictionary's enumeration
            // order; an empty table prints only its name.
            foreach (var key in dict.Keys)
            {
                sb.AppendFormat("\t\t : {0} : {1}", key, dict[key]);
                sb.AppendLine();
            }
        }
    }
}
