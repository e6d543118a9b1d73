/*
 * Serializable record of one ad session, stored as a database entity keyed by its Id, which
 * defaults to a fresh GUID string. It collects the placement, user, ad kind and payload, start and
 * end times, per-play start times and durations, errors, clicks and timestamped user actions.
 * Completion is not stored directly: the IsCompletedView getter derives it from the recorded plays
 * unless the explicit flag is set, and only that flag is a data member.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using DraleRel.Models;
using Windows.Storage;
using System.Runtime.Serialization;
using Windows.Storage.Streams;
using DraleRel.utils;
using Windows.System.Profile;


namespace DraleRel
{
    [DataContract]
    class AdSession : DBEntity
    {
        #region json-serializer tags
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();

        [DataMember]
        public string Placement { get; set; }

        [DataMember]
        public string User { get; set; }

        [DataMember]
        public bool Incentivized { get; set; } = false;

        /// <summary>
        /// TimeSpan.MinValue marks the length as unknown; while it holds, the derived completion
        /// check reports false unless the flag was set.
        /// </summary>
        [DataMember]
        public TimeSpan AdDuration { get; set; } = TimeSpan.MinValue;

        [DataMember]
        public double BannerAdDuration { get; set; } = -1;

        [DataMember]
        public string AdType { get; set; } = "zenteza_local";

        [DataMember]
        public string AdData { get; set; }

        [DataMember]
        public string BannerSize { get; internal set; }

        [DataMember]
        public DateTime StartTime { get; set; } = DateTime.Now;

        [DataMember]
#pragma warning disable CS0618
        public DateTime EndTime { get; set; } = DateTime.Now;
#pragma warning restore CS0618

        [DataMember]
        public List<TimeSpan> PlaysDuration { get; set; } = new List<TimeSpan>();

        [DataMember]
        public List<DateTime> PlaysStart { get; set; } = new List<DateTime>();

        [DataMember]
        public List<string> ErrorList { get; set; } = new List<string>();

        [DataMember]
        public List<string> Clicks { get; set; } = new List<string>();

        [DataMember]
        public bool InternalIsCompletedView { get; set; } = false;

        [DataMember]
        public bool IsHeaderBidding { get; set; } = false;

        /// <summary>
        /// Completed means the flag is set or the longest recorded play exceeds 80% of AdDuration;
        /// a 30 s ad with plays of 10 s and 25 s gives 25000/30000 ≈ 0.83, so true, while a 24 s
        /// longest play gives exactly 0.8 and stays false.
        /// </summary>
        public bool IsCompletedView
        {
            get
            {
                if (InternalIsCompletedView) return true;
                if (PlaysDuration.Count <= 0 || AdDuration == TimeSpan.MinValue)
                    return false;
                
                var playDuration = PlaysDuration.Max().TotalMilliseconds;
                return playDuration / AdDuration.TotalMilliseconds > 0.8f;
            }
            // Setting false only clears the flag; the getter can still return true from the play
            // durations.
            set
            {
                InternalIsCompletedView = value;
            }
        }

        [DataMember]
        [Obsolete]
        public Dictionary<string, string> ExtraInfo { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// The outer key is an int and the inner key a timestamp, each mapping to a key/value
        /// string pair; concurrent dictionaries let entries be added from several threads.
        /// </summary>
        [DataMember]
        public ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<string, string>>> UserActions { get; set; } = new ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<string, string>>>();

        [DataMember]
        public DateTime DownloadClicked { get; set; } = DateTime.Now;

        [DataMember]
        public TimeSpan ReadyIn { get; set; } = TimeSpan.FromMilliseconds(0);
        #endregion
        public AdSession(string placement = null)
        {
            if (placement != null)
                Placement = placement;
        }

        public object[] GetIndex(string name)
        {
            throw new NotImplementedException("Index is not implemented");
        }

        public object GetPrimaryKey()
        {
            return Id.ToPrimitiveType();
        }
    }
}
