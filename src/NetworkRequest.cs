/*
 * Describes one queued HTTP request as a data-contract entity stored through DBEntity. It holds
 * the target, method, headers, query and body fields, grouping ids, retry and backoff settings,
 * and an expiry time. Each new instance gets a fresh GUID as its primary key, the NEW state, and
 * the current local time as When. GetIndex supplies key values for named secondary indexes, and
 * ToJsonObject builds a JSON snapshot of the request.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DraleRel.shared.CrossCuttingConcerns;
using DraleRel.utils;
using Windows.Data.Json;

namespace DraleRel
{
    [DataContract]
    class NetworkRequest : DBEntity
    {
        [DataMember]
        public String Id { get; set; } = Guid.NewGuid().ToString();

        [DataMember]
        public String Url { get; set; }

        [DataMember]
        public NetworkRequestMethod Method { get; set; } = NetworkRequestMethod.GET;

        [DataMember]
        public NetworkRequestState State { get; set; } = NetworkRequestState.NEW;

        [DataMember]
        public Dictionary<String, String> Headers { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<String, String> Query { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<String, String> Data { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public String Group { get; set; }

        [DataMember]
        public String Cid { get; set; } = String.Empty;

        [DataMember]
        public String Cid2 { get; set; } = String.Empty;

        [DataMember]
        public String LocalCacheFileFolderName { get; set; } = String.Empty;

        [DataMember]
        public bool AsFile { get; set; }

        [DataMember]
        public bool KeepFile { get; set; }

        [DataMember]
        public DateTime When { get; set; } = DateTime.Now;

        [DataMember]
        public int RetryCount { get; set; } = 1;

        [DataMember]
        public TimeSpan RetryPeriod { get; set; } = TimeSpan.FromSeconds(30);

        [DataMember]
        public TimeSpan MaxBackoffPeriod { get; set; } = TimeSpan.FromSeconds(30);

        [DataMember]
        public int RetryPass { get; set; } = 0;

        [DataMember]
        public bool ProgressiveBackoffEnabled { get; set; } = false;

        [DataMember]
        public bool UseGzip { get; set; } = false;

        /// <summary>
        /// A request is stamped to expire seven days after it is created. The same value is exposed
        /// through the "BestBefore" index.
        /// </summary>
        [DataMember]
        public DateTime BestBefore { get; set; } = DateTime.Now + TimeSpan.FromDays(7);

        [DataMember]
        public NetworkResultContentType ExpectedContentType { get; set; } = NetworkResultContentType.ANY;

        /// <summary>
        /// Returns the key values for a named index, each converted with ToPrimitiveType.
        /// "StateWhen" is a two-part key, state first and then timestamp. "cid1" is built from
        /// Group, not from Cid. Any other name throws NotImplementedException.
        /// </summary>
        public Object[] GetIndex(String name)
        {
            switch (name)
            {
                case "StateWhen":
                    {
                        return new Object[2] { State.ToPrimitiveType(), When.ToPrimitiveType() };
                    }
                case "BestBefore":
                    {
                        return new Object[1] { BestBefore.ToPrimitiveType() };
                    }
                case "cid1":
                    {
                        return new Object[1] { Group.ToPrimitiveType() };
                    }
                default:
                    {
                        throw new NotImplementedException("Index is not implemented");
                    }
            }
        }

        /// <summary>
        /// Adds fields in a fixed order and leaves out Id, AsFile, KeepFile, UseGzip,
        /// LocalCacheFileFolderName and ExpectedContentType. DateTimes are written as strings in
        /// the current culture's format, and enums as their names. TimeSpans use their default text
        /// form, so 30 seconds becomes "00:00:30". Dictionaries are converted through
        /// JsonUtils.DictionaryToJson.
        /// </summary>
        public JsonObject ToJsonObject()
        {
            var ret = new JsonObject();
            // Any exception while adding fields is swallowed. The caller then gets the fields
            // added up to that point, with no error reported.
            try
            {
                ret.Add("Url", JsonValue.CreateStringValue(Url));
                ret.Add("Group", JsonValue.CreateStringValue(Group));
                ret.Add("Cid", JsonValue.CreateStringValue(Cid));
                ret.Add("Cid2", JsonValue.CreateStringValue(Cid2));
                ret.Add("When", JsonValue.CreateStringValue(When.ToString()));
                ret.Add("RetryCount", JsonValue.CreateNumberValue(RetryCount));
                ret.Add("RetryPass", JsonValue.CreateNumberValue(RetryPass));
                ret.Add("RetryPeriod", JsonValue.CreateStringValue(RetryPeriod.ToString()));
                ret.Add("MaxBackoffPeriod", JsonValue.CreateStringValue(MaxBackoffPeriod.ToString()));
                ret.Add("ProgressiveBackoffEnabled", JsonValue.CreateBooleanValue(ProgressiveBackoffEnabled));
                ret.Add("BestBefore", JsonValue.CreateStringValue(BestBefore.ToString()));
                ret.Add("State", JsonValue.CreateStringValue(State.ToString()));
                ret.Add("Method", JsonValue.CreateStringValue(Method.ToString()));
                ret.Add("Headers", JsonUtils.DictionaryToJson(Headers, false));
                ret.Add("Query", JsonUtils.DictionaryToJson(Query, false));
                ret.Add("Data", JsonUtils.DictionaryToJson(Data, false));

            }
            catch (Exception)
            {

            }
            return ret;
        }

        public object GetPrimaryKey()
        {
            return Id.ToPrimitiveType();
        }
    }
}
