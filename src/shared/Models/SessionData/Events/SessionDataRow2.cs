/*
 * Defines one stored analytics event, where the Event string decides which of the other properties
 * matter. The same switch over Event values produces the ToString text and the extra JSON fields
 * that ToJsonObject adds after the common event and timestamp keys, and an Event value with no
 * case makes either of them throw. GetIndex and GetPrimaryKey give the table the timestamp index
 * and the Id key it uses for ordered queries and deletes, and the DataMember attributes mark which
 * properties are serialised.
 */
using System;
using Windows.Data.Json;
using static DraleRel.utils.MiscUtils;
using System.Runtime.Serialization;

namespace DraleRel.shared.Models.SessionData.Events
{
    [DataContract]
    internal class SessionDataRow2 : DBEntity
    {
        /// <summary>
        /// Accepted Event values; each of them has a case in AddEventSpecificJsonFields, and
        /// k_orientation also serves as the JSON key for the orientation value.
        /// </summary>
        public const string k_init = "init";
        public const string k_init_end = "init_end";
        public const string k_app_background = "app_background";
        public const string k_app_foreground = "app_foreground";
        public const string k_ashwid = "ashwid";
        public const string k_will_show_ad = "will_show_ad";
        public const string k_dismiss_ad = "dismiss_ad";
        public const string k_did_close = "did_close";
        public const string k_rewarded = "rewarded";
        public const string k_ad_expired = "ad_expired";
        public const string k_play_ad = "play_ad";
        public const string k_load_ad = "load_ad";
        public const string k_load_ad_end = "load_ad_end";
        public const string k_ad_available = "ad_available";
        public const string k_orientation = "orientation";
        public const string k_mute = "mute";
        public const string k_ads_cached = "ads_cached";
        public const string k_tpat = "tpat";

        /// <summary>
        /// JSON key names for event-specific fields; the keys for muted, video_cached and the tpat
        /// fields are written as literal strings instead.
        /// </summary>
        protected const string k_success = "success";
        protected const string k_used = "used";
        protected const string k_eventid = "event_id";
        protected const string k_placement_id = "placement_id";

        /// <summary>
        /// The two keys every JSON object carries; k_timestamp is also the only index name GetIndex
        /// accepts.
        /// </summary>
        internal const string k_event = "event";
        internal const string k_timestamp = "timestamp";

        /// <summary>
        /// A new GUID string for every instance; GetPrimaryKey returns it, and SessionDataDatabase
        /// deletes rows by this key.
        /// </summary>
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        [DataMember]
        public string Event { get; set; } // event
        /// <summary>
        /// Filled from GetTimeStamp at construction; SessionDataDatabase rejects rows whose value
        /// is 0 and drains rows ordered by it.
        /// </summary>
        [DataMember]
        public long Timestamp { get; set; } = GetTimeStamp();
        /// <summary>
        /// Also written as the "used" flag for ashwid events.
        /// </summary>
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string EventId { get; set; }
        [DataMember]
        public string Placement { get; set; }
        [DataMember]
        public string Orientation { get; set; }
        [DataMember]
        public bool Muted { get; set; }
        /// <summary>
        /// Defaults to "none" and is written as video_cached for ads_cached events.
        /// </summary>
        [DataMember]
        public string AssetSource { get; set; } = "none";
        [DataMember]
        public string Reason { get; set; } = string.Empty;
        [DataMember]
        public string Url { get; set; } = string.Empty;


        /// <summary>
        /// Property initialisers run before this body, and EventId has none, so it is null here and
        /// always ends up as an empty string.
        /// </summary>
        public SessionDataRow2()
        {
            if (string.IsNullOrWhiteSpace(EventId))
            {
                EventId = string.Empty;
            }
        }

        /// <summary>
        /// Text form for each event type, chosen by Event; ashwid prints Success under the label
        /// Used.
        /// </summary>
        public override string ToString()
        {
            switch (Event)
            {
                case k_init:
                case k_app_background:
                case k_app_foreground:
                    {
                        return $"Event : {Event}; Timestamp {Timestamp}";
                    }
                case k_init_end:
                    {
                        return $"Event : {Event}; Success : {Success}; Timestamp {Timestamp};";
                    }
                case k_ashwid:
                    {
                        return $"Event : {Event}; Used : {Success}; Timestamp {Timestamp};";
                    }
                case k_will_show_ad:
                case k_dismiss_ad:
                case k_did_close:
                case k_rewarded:
                case k_ad_expired:
                    {
                        return $"Event : {Event}; Timestamp {Timestamp}; Event ID : {EventId}";
                    }
                case k_play_ad:
                    {
                        return $"Event : {Event}; Timestamp {Timestamp}; Event ID : {EventId}; Success {Success};";
                    }
                case k_load_ad:
                    {
                        return $"Event : {Event}; Timestamp {Timestamp}; Placement : {Placement};";
                    }
                case k_load_ad_end:
                    {
                        return $"Event : {Event}; Timestamp {Timestamp}; Placement : {Placement}; Success {Success}";
                    }
                case k_ad_available:
                    {
                        return $"Event : {Event}; Timestamp {Timestamp}; Placement : {Placement}; Event ID : {EventId}; ";
                    }
                case k_orientation:
                    {
                        return $"Event : {Event}; Orientation : {Orientation}; Timestamp {Timestamp};";
                    }
                case k_mute:
                    {
                        return $"Event : {Event}; Mute : {Muted}; Timestamp {Timestamp};";
                    }
                case k_ads_cached:
                    {
                        return $"Event : {Event}; video_cached : {AssetSource}; Timestamp {Timestamp};";
                    }
                case k_tpat:
                    {
                        return $"Event : {Event}; Success : {Success}; Reason : {Reason}; Url {Url}; Timestamp {Timestamp};";
                    }
                default:
                    {
                        // Any Event value without a case above ends here.
                        throw new Exception("Bad Event!");
                    }
            }
        }

        // ToJSON Serialization Functions.
        public JsonObject ToJsonObject()
        {
            // The common keys are added first, so a row with an unknown Event fails only inside
            // AddEventSpecificJsonFields. CreateNumberValue stores Timestamp as a double, which
            // holds whole numbers exactly only up to 2^53.
            JsonObject returnObj = new JsonObject();
            returnObj.Add(k_event, JsonValue.CreateStringValue(Event));
            returnObj.Add(k_timestamp, JsonValue.CreateNumberValue(Timestamp));
            AddEventSpecificJsonFields(returnObj);
            return returnObj;
        }
        /// <summary>
        /// Declared virtual so a derived row can change the extra fields. A null EventId is set to
        /// empty before any case writes it.
        /// </summary>
        public virtual void AddEventSpecificJsonFields(JsonObject jsObj)
        {
            if (EventId == null)
            {
                EventId = string.Empty;
            }
            switch (Event)
            {
                case k_init:
                case k_app_background:
                case k_app_foreground:
                    {
                        // Returning here has the same effect as break: these events carry no extra
                        // fields.
                        return;
                    }
                case k_init_end:
                    {
                        jsObj.Add(SessionDataRow2.k_success, JsonValue.CreateBooleanValue(Success));
                        break;
                    }
                case k_ashwid:
                    {
                        // The ashwid flag reuses Success but goes out under the "used" key.
                        jsObj.Add(SessionDataRow2.k_used, JsonValue.CreateBooleanValue(Success));
                        break;
                    }
                case k_will_show_ad:
                case k_dismiss_ad:
                case k_did_close:
                case k_rewarded:
                case k_ad_expired:
                    {
                        jsObj.Add(SessionDataRow2.k_eventid, JsonValue.CreateStringValue(EventId));
                        break;
                    }
                case k_play_ad:
                    {
                        jsObj.Add(SessionDataRow2.k_eventid, JsonValue.CreateStringValue(EventId));
                        jsObj.Add(SessionDataRow2.k_success, JsonValue.CreateBooleanValue(Success));
                        break;
                    }
                case k_load_ad:
                    {
                        jsObj.Add(SessionDataRow2.k_placement_id, JsonValue.CreateStringValue(Placement));
                        break;
                    }
                case k_load_ad_end:
                    {
                        jsObj.Add(SessionDataRow2.k_placement_id, JsonValue.CreateStringValue(Placement));
                        jsObj.Add(SessionDataRow2.k_success, JsonValue.CreateBooleanValue(Success));
                        break;
                    }
                case k_ad_available:
                    {
                        jsObj.Add(SessionDataRow2.k_eventid, JsonValue.CreateStringValue(EventId));
                        jsObj.Add(SessionDataRow2.k_placement_id, JsonValue.CreateStringValue(Placement));
                        break;
                    }
                case k_orientation:
                    {
                        jsObj.Add(SessionDataRow2.k_orientation, JsonValue.CreateStringValue(Orientation));
                        break;
                    }
                case k_mute:
                    {
                        // Mute events carry event_id as well as the muted flag.
                        jsObj.Add(SessionDataRow2.k_eventid, JsonValue.CreateStringValue(EventId));
                        jsObj.Add("muted", JsonValue.CreateBooleanValue(Muted));
                        break;
                    }
                case k_ads_cached:
                    {
                        jsObj.Add(SessionDataRow2.k_eventid, JsonValue.CreateStringValue(EventId));
                        jsObj.Add("video_cached", JsonValue.CreateStringValue(AssetSource));
                        break;
                    }
                case k_tpat:
                    {
                        // Success
                        jsObj.Add("success", JsonValue.CreateBooleanValue(Success));
                        // Reason
                        jsObj.Add("reason", JsonValue.CreateStringValue(Reason));
                        // Url
                        jsObj.Add("url", JsonValue.CreateStringValue(Url));
                        break;
                    }
                default:
                    {
                        // Any Event value without a case above ends here, after ToJsonObject has
                        // already added the event and timestamp keys.
                        throw new Exception("Bad Event 2!");
                    }
            }
        }

        public object[] GetIndex(string name)
        {
            // "timestamp" is the only index this row provides; any other name throws, and the key
            // is returned as a one-element array.
            if (name == k_timestamp)
            {
                return new object[] { Timestamp.ToPrimitiveType() };
            }
            throw new NotImplementedException("Index is not implemented");
        }

        public object GetPrimaryKey()
        {
            // Id is the primary key the table uses for DeleteByKey.
            return Id.ToPrimitiveType();
        }
    }
}
