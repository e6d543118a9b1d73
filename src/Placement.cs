/*
 * Describes one ad placement: its identifiers, caching and reward switches, refresh timing,
 * header-bidding options and the ad formats and template types it accepts.
 */
using System.Collections.Generic;

namespace DraleRel
{
    class Placement
    {
        public string id { get; set; }
        public string referenceId { get; set; }
        public bool isAutoCached { get; set; }
        public bool isIncentivized { get; set; }
        /// <summary>
        /// Nullable, so a placement can leave the refresh duration unset.
        /// </summary>
        public int? AdRefreshDurationInSeconds { get; set; }
        /// <summary>
        /// Internal setter: only code in this assembly can change it.
        /// </summary>
        public bool IsHeaderBidding { get; internal set; }
        public int MaxHbCache { get; internal set; }
        public List<string> SupportedAdFormats { get; set; } = new List<string>();
        public List<string> SupportedTemplateTypes { get; set; } = new List<string>();
    }
}
