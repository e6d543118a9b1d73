/*
 * Holds cache-bust data parsed from a reply: a last-updated number and two lists of rows, one for
 * campaigns and one for creatives, each row pairing an id with a bust-end timestamp. CacheBustJson
 * fills the lists directly. ToString prints the header, then for each list either a title followed
 * by every row and a blank line after each, or one placeholder line when the list is empty.
 */
using System.Collections.Generic;
using System.Text;

namespace DraleRel.shared.Models.CacheBust
{
    class CacheBustData
    {
        internal long LastUpdated { get; set; }

        /// <summary>
        /// Starts empty, so a failed parse still leaves both lists usable and ToString prints its
        /// placeholder lines.
        /// </summary>
        internal List<CacheBustDataRow> m_campaigns = new List<CacheBustDataRow>();

        internal List<CacheBustDataRow> m_creatives = new List<CacheBustDataRow>();

        public override string ToString()
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Last Updated: {LastUpdated}");
            sb.AppendLine();

            if (m_campaigns.Count > 0)
            {
                sb.AppendLine("Campaigns:");

                foreach (var rec in m_campaigns)
                {
                    sb.AppendLine(rec.ToString());
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("No campaign data.");
            }

            if (m_creatives.Count > 0)
            {
                sb.AppendLine("Creatives:");

                foreach (var rec in m_creatives)
                {
                    sb.AppendLine(rec.ToString());
                    sb.AppendLine();
                }
            }
            else
            {
                sb.AppendLine("No creative data.");
            }

            return sb.ToString();
        }
    }

    class CacheBustDataRow
    {
        internal string Id { get; set; } = string.Empty;

        public CacheBustDataRow(string id, long timeStampBustEnd)
        {
            Id = id;
            TimeStampBustEnd = timeStampBustEnd;
        }

        internal long TimeStampBustEnd { get; set; }

        public override string ToString()
        {
            return $"id: {Id}, timestamp_bust_end: {TimeStampBustEnd}";
        }
    }
}
