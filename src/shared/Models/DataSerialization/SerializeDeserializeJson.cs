/*
 * Converts six kinds of stored ad-library records to JSON text encoded as UTF-8, and back again.
 * Serialize picks a record-specific writer from the object's runtime type name. The writer builds
 * a Windows.Data.Json JsonObject keyed by the constants in the nested classes, and Serialize
 * appends its UTF-8 bytes to the caller's stream. Deserialize decodes the bytes and picks a reader
 * from the requested type's name; each reader starts from a freshly constructed record, copies the
 * keys it knows through the JsonSerializationUtils helpers, and returns null when the text does
 * not parse. A record's writer and reader share one constants class, so a key's spelling must stay
 * the same on both sides and in data already saved.
 */
using System.IO;
using System;
using System.Text;
using Windows.Data.Json;
using DraleRel.shared.Models.CleverCache;
using DraleRel.shared.Models.SdkVision;
using DraleRel.shared.Models.SessionData.Events;
using DraleRel.shared.CrossCuttingConcerns;

namespace DraleRel.shared.Models.DataSerialization
{
    /// <summary>
    /// Holds only static methods and nested key classes and keeps no state between calls, so
    /// concurrent callers share nothing but the constant key names.
    /// </summary>
    internal class SerializeDeserializeJson
    {
        /// <summary>
        /// JSON property names for SdkVisionDataRow records, used only by the two SdkVisionDataRow
        /// methods below. Changing a value here changes both the key written and the key looked up,
        /// so rows already saved under the old spelling would no longer supply that property when
        /// read.
        /// </summary>
        private class JsonConstantsSdkVisionDataRow
        {
            internal const string k_Timestamp = "Timestamp";
            internal const string k_AdvertiserAppId = "AdvertiserAppId";
            internal const string k_PlacementId = "PlacementId";
            internal const string k_CampaignId = "CampaignId";
            internal const string k_CreativeId = "CreativeId";
            internal const string k_EventId = "EventId";
        }

        /// <summary>
        /// Key names for CleverCacheDataRow records: ten keys, each written by
        /// SerializeCleverCacheDataRow and read by DeserializeCleverCacheDataRow under the same
        /// constant.
        /// </summary>
        internal class JsonConstantsCleverCacheDataRow
        {
            internal const string k_CacheFileName = "CacheFileName";
            internal const string k_DateCreated = "DateCreated";
            internal const string k_HashOfFile = "HashOfFile";
            internal const string k_ETag = "ETag";
            internal const string k_HashOfUrl = "HashOfUrl";
            internal const string k_LastModified = "LastModified";
            internal const string k_LastUsed = "LastUsed";
            internal const string k_LocalFileName = "LocalFileName";
            internal const string k_ReadyForDeletion = "ReadyForDeletion";
            internal const string k_Url = "Url";
        }

        /// <summary>
        /// Key names for SessionDataRow2 records. Despite the class name, only the
        /// SessionDataRecord methods use these keys, and they use every one of the eleven.
        /// </summary>
        internal class JsonConstantsSessionDataDataRow
        {
            internal const string k_Id = "Id";
            internal const string k_Event = "Event";
            internal const string k_Timestamp = "Timestamp";
            internal const string k_Success = "Success";
            internal const string k_EventId = "EventId";
            internal const string k_Placement = "Placement";
            internal const string k_Orientation = "Orientation";
            internal const string k_Muted = "Muted";
            internal const string k_AssetSource = "AssetSource";
            internal const string k_Reason = "Reason";
            internal const string k_Url = "Url";
        }

        /// <summary>
        /// Key names for queued NetworkRequest records. Method, State and ExpectedContentType are
        /// stored under these keys as integer enum values, and Cid2 may hold either a plain string
        /// or a nested JSON object.
        /// </summary>
        internal class JsonConstantsNetworkRequest
        {
            internal const string k_Id = "Id";
            internal const string k_Method = "Method";
            internal const string k_State = "State";
            internal const string k_Url = "Url";
            internal const string k_Headers = "Headers";
            internal const string k_Query = "Query";
            internal const string k_Data = "Data";
            internal const string k_Group = "Group";
            internal const string k_Cid = "Cid";
            internal const string k_Cid2 = "Cid2";
            internal const string k_AsFile = "AsFile";
            internal const string k_KeepFile = "KeepFile";
            internal const string k_LocalCacheFileFolderName = "LocalCacheFileFolderName";
            internal const string k_When = "When";
            internal const string k_RetryCount = "RetryCount";
            internal const string k_RetryPass = "RetryPass";
            internal const string k_RetryPeriod = "RetryPeriod";
            internal const string k_MaxBackoffPeriod = "MaxBackoffPeriod";
            internal const string k_ProgressiveBackoffEnabled = "ProgressiveBackoffEnabled";
            internal const string k_BestBefore = "BestBefore";
            internal const string k_ExpectedContentType = "ExpectedContentType";
            internal const string k_UseGzip = "UseGzip";
        }

        /// <summary>
        /// Key names for AdSession records. The stored key is the string value, not the constant's
        /// name, and the two do not always match in case: k_isHeaderBidding stores
        /// "IsHeaderBidding".
        /// </summary>
        internal class JsonConstantsAdSession
        {
            internal const string k_AdData = "AdData";
            internal const string k_AdDuration = "AdDuration";
            internal const string k_AdType = "AdType";
            internal const string k_BannerSize = "BannerSize";
            internal const string k_Clicks = "Clicks";
            internal const string k_DownloadClicked = "DownloadClicked";
            internal const string k_EndTime = "EndTime";
            internal const string k_ErrorList = "ErrorList";
            internal const string k_ExtraInfo = "ExtraInfo";
            internal const string k_Id = "Id";
            internal const string k_Incentivized = "Incentivized";
            internal const string k_Placement = "Placement";
            internal const string k_PlaysDuration = "PlaysDuration";
            internal const string k_PlaysStart = "PlaysStart";
            internal const string k_ReadyIn = "ReadyIn";
            internal const string k_StartTime = "StartTime";
            internal const string k_User = "User";
            internal const string k_UserActions = "UserActions";
            internal const string k_BannerAdDuration = "BannerAdDuration";
            internal const string k_isHeaderBidding = "IsHeaderBidding";
            /// <summary>
            /// Starts with a lower-case letter, unlike the other AdSession keys. Both the writer
            /// and the reader use it for InternalIsCompletedView, so they agree with each other and
            /// with rows saved before.
            /// </summary>
            internal const string k_isCompletedView = "isCompletedView";
        }

        /// <summary>
        /// Key names for AdBundle records. The last three are static string fields rather than
        /// const, but the serializer and deserializer read the same fields, so they keep agreeing
        /// as long as nothing assigns new values to them.
        /// </summary>
        internal class JsonConstantsAdBundle
        {
            internal const string k_Id = "Id";
            internal const string k_AdType = "AdType";
            internal const string k_AdToken = "AdToken";
            internal const string k_Campaign = "Campaign";
            internal const string k_PartsUrls = "PartsUrls";
            internal const string k_PartsReady = "PartsReady";
            internal const string k_PartsMD5 = "PartsMD5";
            internal const string k_TemplateSettingMap = "TemplateSettingMap";
            internal const string k_MraidContent = "MraidContent";
            internal const string k_PartsDate = "PartsDate";
            internal const string k_RequestAd = "RequestAd";
            internal const string k_Status = "Status";
            internal const string k_BestBefore = "BestBefore";
            internal const string k_ReceivedAt = "ReceivedAt";
            internal const string k_ReadyIn = "ReadyIn";
            internal const string k_BannerSize = "BannerSize";
            internal static string k_BidToken = "BidToken";
            internal static string k_TimestampDelivered = "TimestampDelivered";
            internal static string k_UniqueBundleIdentifier = "UniqueBundleIdentifier";
        }

        #region shared code
        /// <summary>
        /// Writes one record's JSON as UTF-8 bytes into ms at its current position and leaves the
        /// position just after them, with no length prefix or separator. The writer is chosen by
        /// the runtime type's simple name, not by T. An AdBundle passed as a DBEntity therefore
        /// still reaches the "AdBundle" case. A null obj throws at GetType before anything is
        /// written.
        /// </summary>
        internal static void Serialize<T>(T obj, MemoryStream ms) where T : DBEntity
        {
            // Stays empty when no case matches; the check further down uses that to skip the
            // write.
            string strValue = string.Empty;
            // Only the simple type name is matched. A subclass with a different name matches no
            // case and writes nothing. A type from another namespace that shares one of these
            // names makes the as-cast yield null, and the chosen writer then throws when it reads
            // the first property.
            switch (obj.GetType().Name)
            {
                case "SdkVisionDataRow":
                    strValue = SerializeSdkVisionDataRow(obj as SdkVisionDataRow);
                    break;
                case "CleverCacheDataRow":
                    strValue = SerializeCleverCacheDataRow(obj as CleverCacheDataRow);
                    break;
                case "NetworkRequest":
                    strValue = SerializeNetworkRequest(obj as NetworkRequest);
                    break;
                case "AdSession":
                    strValue = SerializeAdSession(obj as AdSession);
                    break;
                case "AdBundle":
                    strValue = SerializeAdBundle(obj as AdBundle);
                    break;
                case "SessionDataRow2":
                    strValue = SerializeSessionDataRecord(obj as SessionDataRow2);
                    break;
            }

            // An empty strValue means the type was not recognised, so ms is left untouched rather
            // than receiving zero-length or partial data.
            if (!string.IsNullOrWhiteSpace(strValue))
            {
                // ConvertStringToBytes is the exact reverse of ConvertBytesToString, which
                // Deserialize uses, so a buffer holding exactly these bytes decodes back to the
                // same JSON text.
                byte[] value = ConvertStringToBytes(strValue);
                ms.Write(value, 0, value.Length);
            }
        }

        /// <summary>
        /// Decodes the whole buffer as UTF-8 and chooses the reader by typeof(T).Name, the
        /// compile-time type argument. Callers must therefore ask for the exact record type: asking
        /// for DBEntity falls to the default case and returns null. A null buffer throws inside
        /// ConvertBytesToString. A reader whose parse fails returns null, and an unknown name
        /// returns default(T), which is also null for these reference types.
        /// </summary>
        internal static T Deserialize<T>(byte[] buffer)
        {
            string text = ConvertBytesToString(buffer);
            switch (typeof (T).Name)
            {
                // Putting default first does not change matching: C# checks every case label and
                // uses default only when none of them fits.
                default:
                    return default(T);
                case "SdkVisionDataRow":
                    // The detour through object is needed because C# will not convert a concrete
                    // class straight to an unconstrained T. If T were a different type that
                    // happens to share this simple name, the cast would throw
                    // InvalidCastException.
                    return (T) (object) DeserializeSdkVisionDataRow(text);
                case "CleverCacheDataRow":
                    return (T) (object) DeserializeCleverCacheDataRow(text);
                case "NetworkRequest":
                    return (T) (object) DeserializeNetworkRequest(text);
                case "AdSession":
                    return (T) (object) DeserializeAdSession(text);
                case "AdBundle":
                    return (T) (object) DeserializeAdBundle(text);
                case "SessionDataRow2":
                    return (T) (object) DeserializeSessionDataRecord(text);
            }
        }
        #endregion
        #region methods specific to this class

        #region SdkVisionDataRow

        //Serialize json
        public static string SerializeSdkVisionDataRow(SdkVisionDataRow data)
        {
            // Builds a JSON object with six keys. Timestamp goes in as a JSON number, which
            // Windows.Data.Json holds as a double, so integer timestamps above 2^53
            // (9,007,199,254,740,992) could lose precision before ParseJsonLongValue reads them
            // back. The five identifiers go through the shared SerializeString helper.
            JsonObject jsonObject = new JsonObject();
            jsonObject.SetNamedValue(JsonConstantsSdkVisionDataRow.k_Timestamp, JsonValue.CreateNumberValue(data.Timestamp));
            jsonObject.SetNamedValue(JsonConstantsSdkVisionDataRow.k_AdvertiserAppId, JsonSerializationUtils.SerializeString(data.AdvertiserAppId));
            jsonObject.SetNamedValue(JsonConstantsSdkVisionDataRow.k_PlacementId, JsonSerializationUtils.SerializeString(data.PlacementId));
            jsonObject.SetNamedValue(JsonConstantsSdkVisionDataRow.k_CampaignId, JsonSerializationUtils.SerializeString(data.CampaignId));
            jsonObject.SetNamedValue(JsonConstantsSdkVisionDataRow.k_CreativeId, JsonSerializationUtils.SerializeString(data.CreativeId));
            jsonObject.SetNamedValue(JsonConstantsSdkVisionDataRow.k_EventId, JsonSerializationUtils.SerializeString(data.EventId));
            return jsonObject.Stringify();
        }

        //Deserialize json
        internal static SdkVisionDataRow DeserializeSdkVisionDataRow(string text)
        {
            // The new row is built before parsing because each read below hands the helper the
            // property's current value as its third argument. Those constructor values are what
            // the helper has to fall back on. When TryToParseJson reports failure, this row is
            // dropped and null is returned, so callers see null rather than a default-filled row.
            var obj = new SdkVisionDataRow();
            JsonObject jsonData;
            var isJsonOK = JsonUtils.TryToParseJson(text, out jsonData);
            if (isJsonOK)
            {
                // Timestamp is read as a long to match the numeric value written by
                // SerializeSdkVisionDataRow; the other five keys are read as strings.
                obj.Timestamp = JsonSerializationUtils.ParseJsonLongValue(jsonData, JsonConstantsSdkVisionDataRow.k_Timestamp, obj.Timestamp);
                obj.AdvertiserAppId = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSdkVisionDataRow.k_AdvertiserAppId, obj.AdvertiserAppId);
                obj.PlacementId = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSdkVisionDataRow.k_PlacementId, obj.PlacementId);
                obj.CampaignId = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSdkVisionDataRow.k_CampaignId, obj.CampaignId);
                obj.CreativeId = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSdkVisionDataRow.k_CreativeId, obj.CreativeId);
                obj.EventId = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSdkVisionDataRow.k_EventId, obj.EventId);
                return obj;
            }
            else
                return null;
        }
        #endregion


        #region CleverCacheRow

        //Serialize json
        internal static string SerializeCleverCacheDataRow(CleverCacheDataRow data)
        {
            // Writes ten keys. DateCreated and LastUsed go through SerializeDateTime, while
            // LastModified goes through SerializeDateTimeOffset. The reader pairs them with
            // ParseJsonDateValue and ParseJsonTimeOffsetNullable, so changing a property's type
            // means changing the helper on both sides.
            JsonObject jsonObject = new JsonObject();
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_CacheFileName, JsonSerializationUtils.SerializeString(data.CacheFileName));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_DateCreated, JsonSerializationUtils.SerializeDateTime(data.DateCreated));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_HashOfFile, JsonSerializationUtils.SerializeString(data.HashOfFile));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_ETag, JsonSerializationUtils.SerializeString(data.ETag));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_HashOfUrl, JsonSerializationUtils.SerializeString(data.HashOfUrl));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_LastModified, JsonSerializationUtils.SerializeDateTimeOffset(data.LastModified));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_LastUsed, JsonSerializationUtils.SerializeDateTime(data.LastUsed));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_LocalFileName, JsonSerializationUtils.SerializeString(data.LocalFileName));
            // ReadyForDeletion is the only boolean here and is written directly as a JSON true or
            // false.
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_ReadyForDeletion, JsonValue.CreateBooleanValue(data.ReadyForDeletion));
            jsonObject.SetNamedValue(JsonConstantsCleverCacheDataRow.k_Url, JsonSerializationUtils.SerializeString(data.Url));
            return jsonObject.Stringify();
        }

        //Deserialize json
        internal static CleverCacheDataRow DeserializeCleverCacheDataRow(string text)
        {
            // Unlike the NetworkRequest, AdSession and AdBundle readers, this reader assigns the
            // parsed dates as they come back, with no ToLocalTime conversion.
            var obj = new CleverCacheDataRow();
            JsonObject jsonData;
            var isJsonOK = JsonUtils.TryToParseJson(text, out jsonData);
            if (isJsonOK)
            {
                obj.CacheFileName = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsCleverCacheDataRow.k_CacheFileName, obj.CacheFileName);
                obj.DateCreated = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsCleverCacheDataRow.k_DateCreated, obj.DateCreated);
                obj.HashOfFile = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsCleverCacheDataRow.k_HashOfFile, obj.HashOfFile);
                obj.ETag = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsCleverCacheDataRow.k_ETag, obj.ETag);
                obj.HashOfUrl = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsCleverCacheDataRow.k_HashOfUrl, obj.HashOfUrl);
                // LastModified is read through the nullable-offset helper, which matches
                // SerializeDateTimeOffset on the writing side.
                obj.LastModified = JsonSerializationUtils.ParseJsonTimeOffsetNullable(jsonData, JsonConstantsCleverCacheDataRow.k_LastModified, obj.LastModified);
                obj.LastUsed = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsCleverCacheDataRow.k_LastUsed, obj.LastUsed);
                obj.LocalFileName = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsCleverCacheDataRow.k_LocalFileName, obj.LocalFileName);
                obj.ReadyForDeletion = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsCleverCacheDataRow.k_ReadyForDeletion, obj.ReadyForDeletion);
                obj.Url = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsCleverCacheDataRow.k_Url, obj.Url);
                return obj;
            }
            else
                return null;
        }
        #endregion

        #region SessionDataRecord2 
        //Serialize json
        internal static string SerializeSessionDataRecord(SessionDataRow2 data)
        {
            // Writes eleven keys: Success and Muted as JSON booleans, Timestamp as a JSON number
            // and the rest as strings. Both dispatch switches reach this method through the type
            // name "SessionDataRow2".
            JsonObject jsonObject = new JsonObject();
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Id, JsonSerializationUtils.SerializeString(data.Id));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Event, JsonSerializationUtils.SerializeString(data.Event));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Timestamp, JsonValue.CreateNumberValue(data.Timestamp));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Success, JsonValue.CreateBooleanValue(data.Success));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_EventId, JsonSerializationUtils.SerializeString(data.EventId));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Placement, JsonSerializationUtils.SerializeString(data.Placement));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Orientation, JsonSerializationUtils.SerializeString(data.Orientation));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Muted, JsonValue.CreateBooleanValue(data.Muted));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_AssetSource, JsonSerializationUtils.SerializeString(data.AssetSource));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Reason, JsonSerializationUtils.SerializeString(data.Reason));
            jsonObject.SetNamedValue(JsonConstantsSessionDataDataRow.k_Url, JsonSerializationUtils.SerializeString(data.Url));
            return jsonObject.Stringify();
        }

        //Deserialize json
        internal static SessionDataRow2 DeserializeSessionDataRecord(string text)
        {
            // Mirrors the writer key for key. Adding a property therefore needs a line here, a
            // line in SerializeSessionDataRecord and a constant in
            // JsonConstantsSessionDataDataRow. If any one is missing, the value is either never
            // stored or never restored.
            var obj = new SessionDataRow2();
            JsonObject jsonData;
            var isJsonOK = JsonUtils.TryToParseJson(text, out jsonData);
            if (isJsonOK)
            {
                obj.Id = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_Id, obj.Id);
                obj.Event = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_Event, obj.Event);
                obj.Timestamp = JsonSerializationUtils.ParseJsonLongValue(jsonData, JsonConstantsSessionDataDataRow.k_Timestamp, obj.Timestamp);
                obj.Success = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsSessionDataDataRow.k_Success, obj.Success);
                obj.EventId = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_EventId, obj.EventId);
                obj.Placement = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_Placement, obj.Placement);
                obj.Orientation = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_Orientation, obj.Orientation);
                obj.Muted = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsSessionDataDataRow.k_Muted, obj.Muted);
                obj.AssetSource = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_AssetSource, obj.AssetSource);
                obj.Reason = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_Reason, obj.Reason);
                obj.Url = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsSessionDataDataRow.k_Url, obj.Url);
                return obj;
            }
            else
                return null;
        }

        #endregion

        #region NetworkRequest
        //Serialize json
        internal static string SerializeNetworkRequest(NetworkRequest data)
        {
            // Writes 22 keys, one for each constant in JsonConstantsNetworkRequest. The enum
            // fields are stored as their integer values through the small helpers below.
            // Renumbering or reordering NetworkRequestMethod, NetworkRequestState or
            // NetworkResultContentType would therefore change what rows already saved mean when
            // they are read back.
            JsonObject jsonObject = new JsonObject();
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Id, JsonSerializationUtils.SerializeString(data.Id));
            // Overload resolution picks the SerializeNetworkRequestState overload that takes a
            // NetworkRequestMethod, because Method has that type; the next line picks the
            // NetworkRequestState overload.
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Method, SerializeNetworkRequestState(data.Method));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_State, SerializeNetworkRequestState(data.State));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Url, JsonSerializationUtils.SerializeString(data.Url));
            // Headers, Query and Data all go through the same string-to-string dictionary helper;
            // the reader restores each with ParseJsonDictionaryStringString.
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Headers, JsonSerializationUtils.SerializeDictionaryStringString(data.Headers));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Query, JsonSerializationUtils.SerializeDictionaryStringString(data.Query));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Data, JsonSerializationUtils.SerializeDictionaryStringString(data.Data));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Group, JsonSerializationUtils.SerializeString(data.Group));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Cid, JsonSerializationUtils.SerializeString(data.Cid));

            // attempt to see if the value of Cid2 is a json, if so, serialize it as a Json object
            JsonObject jsonCid2;
            // If Cid2 holds {"a":1}, the stored value is that nested object rather than the
            // escaped string "{\"a\":1}". Any text for which TryToParseJson reports failure is
            // stored as an ordinary string.
            var isJsonCid2Valid = JsonUtils.TryToParseJson(data.Cid2, out jsonCid2);
            if (isJsonCid2Valid)
                jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Cid2, jsonCid2);
            else
                jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_Cid2, JsonSerializationUtils.SerializeString(data.Cid2));
            
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_AsFile, JsonValue.CreateBooleanValue(data.AsFile));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_KeepFile, JsonValue.CreateBooleanValue(data.KeepFile));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_LocalCacheFileFolderName, JsonSerializationUtils.SerializeString(data.LocalCacheFileFolderName));
            // When and BestBefore go through SerializeDateTime; the reader converts both with
            // ToLocalTime after parsing them.
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_When, JsonSerializationUtils.SerializeDateTime(data.When));
            // RetryCount and RetryPass are ints. A double holds every int value exactly, so these
            // two numbers round-trip without loss.
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_RetryCount, JsonValue.CreateNumberValue(data.RetryCount));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_RetryPass, JsonValue.CreateNumberValue(data.RetryPass));
            // RetryPeriod and MaxBackoffPeriod use the shared TimeSpan helper, and
            // ParseJsonTimeSpanValue reads them back.
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_RetryPeriod, JsonSerializationUtils.SerializeTimeSpan(data.RetryPeriod));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_MaxBackoffPeriod, JsonSerializationUtils.SerializeTimeSpan(data.MaxBackoffPeriod));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_ProgressiveBackoffEnabled, JsonValue.CreateBooleanValue(data.ProgressiveBackoffEnabled));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_BestBefore, JsonSerializationUtils.SerializeDateTime(data.BestBefore));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_ExpectedContentType, SerializeNetworkResultContentType(data.ExpectedContentType));
            jsonObject.SetNamedValue(JsonConstantsNetworkRequest.k_UseGzip, JsonValue.CreateBooleanValue(data.UseGzip));

            return jsonObject.Stringify();
        }

        /// <summary>
        /// Writes the enum's underlying integer, so a member whose value is 2 is stored as the JSON
        /// number 2.
        /// </summary>
        private static IJsonValue SerializeNetworkResultContentType(NetworkResultContentType expectedContentType)
        {
            return JsonValue.CreateNumberValue((int) expectedContentType);
        }

        /// <summary>
        /// Takes the request method. The serializer calls it for the Method key, and calls the
        /// overload below, which differs only in parameter type, for the State key.
        /// </summary>
        private static IJsonValue SerializeNetworkRequestState(NetworkRequestMethod state)
        {
            return JsonValue.CreateNumberValue((int) state);
        }

        private static IJsonValue SerializeNetworkRequestState(NetworkRequestState state)
        {
            return JsonValue.CreateNumberValue((int) state);
        }

        //Deserialize json
        internal static NetworkRequest DeserializeNetworkRequest(string text)
        {
            // Enum keys are read as integers, using the new request's current enum value cast to
            // int as the fallback argument, and then turned back into enums by the Deserialize
            // helpers below. Every one of the 22 keys the writer stores is read here.
            var obj = new NetworkRequest();
            JsonObject jsonData;
            var isJsonOK = JsonUtils.TryToParseJson(text, out jsonData);
            if (isJsonOK)
            {
                obj.Id = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsNetworkRequest.k_Id, obj.Id);
                obj.Method = DeserializeNetworkRequestMethod(JsonSerializationUtils.ParseJsonIntegerValue(jsonData, JsonConstantsNetworkRequest.k_Method, (int)obj.Method));
                obj.State = DeserializeNetworkRequestState(JsonSerializationUtils.ParseJsonIntegerValue(jsonData, JsonConstantsNetworkRequest.k_State, (int)obj.State));
                obj.Url = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsNetworkRequest.k_Url, obj.Url);
                obj.Headers = JsonSerializationUtils.ParseJsonDictionaryStringString(jsonData, JsonConstantsNetworkRequest.k_Headers, obj.Headers);
                obj.Query = JsonSerializationUtils.ParseJsonDictionaryStringString(jsonData, JsonConstantsNetworkRequest.k_Query, obj.Query);
                obj.Data = JsonSerializationUtils.ParseJsonDictionaryStringString(jsonData, JsonConstantsNetworkRequest.k_Data, obj.Data);
                obj.Group = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsNetworkRequest.k_Group, obj.Group);
                obj.Cid = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsNetworkRequest.k_Cid, obj.Cid);
                obj.Cid2 = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsNetworkRequest.k_Cid2, obj.Cid2);
                obj.AsFile = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsNetworkRequest.k_AsFile, obj.AsFile);
                obj.KeepFile = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsNetworkRequest.k_KeepFile, obj.KeepFile);
                obj.LocalCacheFileFolderName = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsNetworkRequest.k_LocalCacheFileFolderName, obj.LocalCacheFileFolderName);
                // ToLocalTime leaves a value of Local kind unchanged and treats Utc or Unspecified
                // values as UTC, converting them. Whether When and BestBefore shift therefore
                // depends on the DateTimeKind that ParseJsonDateValue returns.
                obj.When = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsNetworkRequest.k_When, obj.When).ToLocalTime();
                obj.RetryCount = JsonSerializationUtils.ParseJsonIntegerValue(jsonData, JsonConstantsNetworkRequest.k_RetryCount, obj.RetryCount);
                obj.RetryPass = JsonSerializationUtils.ParseJsonIntegerValue(jsonData, JsonConstantsNetworkRequest.k_RetryPass, obj.RetryPass);
                obj.RetryPeriod = JsonSerializationUtils.ParseJsonTimeSpanValue(jsonData, JsonConstantsNetworkRequest.k_RetryPeriod, obj.RetryPeriod);
                obj.MaxBackoffPeriod = JsonSerializationUtils.ParseJsonTimeSpanValue(jsonData, JsonConstantsNetworkRequest.k_MaxBackoffPeriod, obj.MaxBackoffPeriod);
                obj.ProgressiveBackoffEnabled = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsNetworkRequest.k_ProgressiveBackoffEnabled, obj.ProgressiveBackoffEnabled);
                obj.BestBefore = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsNetworkRequest.k_BestBefore, obj.BestBefore).ToLocalTime();
                obj.ExpectedContentType = DeserializeExpectedContentType(JsonSerializationUtils.ParseJsonIntegerValue(jsonData, JsonConstantsNetworkRequest.k_ExpectedContentType, (int)obj.ExpectedContentType));
                obj.UseGzip = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsNetworkRequest.k_UseGzip, obj.UseGzip);
                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Reverses SerializeNetworkRequestState for the State key, turning the stored integer back
        /// into a NetworkRequestState.
        /// </summary>
        private static NetworkRequestState DeserializeNetworkRequestState(int state)
        {
            try
            {
                return (NetworkRequestState) state;
            }
            catch (Exception)
            {
                return NetworkRequestState.NEW;
            }
        }

        /// <summary>
        /// Reverses SerializeNetworkResultContentType for the ExpectedContentType key.
        /// </summary>
        private static NetworkResultContentType DeserializeExpectedContentType(int state)
        {
            try
            {
                return (NetworkResultContentType)state;
            }
            catch (Exception)
            {
                return NetworkResultContentType.JSON;
            }
        }

        /// <summary>
        /// Reverses the NetworkRequestMethod overload of SerializeNetworkRequestState for the
        /// Method key.
        /// </summary>
        private static NetworkRequestMethod DeserializeNetworkRequestMethod(int state)
        {
            try
            {
                return (NetworkRequestMethod)state;
            }
            catch (Exception)
            {
                return NetworkRequestMethod.GET;
            }
        }

        #endregion

        #region AdSession

        //Serialize json
        internal static string SerializeAdSession(AdSession data)
        {
            // Writes 21 keys, one for each constant in JsonConstantsAdSession. Each collection
            // uses the helper that matches its element type: lists of strings, TimeSpans and
            // DateTimes each have their own helper, UserActions uses the concurrent-dictionary
            // helper, AdData uses SerializeStringDictionary and ExtraInfo uses
            // SerializeDictionaryStringString.
            JsonObject jsonObject = new JsonObject();
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_AdData, JsonSerializationUtils.SerializeStringDictionary(data.AdData));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_AdDuration, JsonSerializationUtils.SerializeTimeSpan(data.AdDuration));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_AdType, JsonSerializationUtils.SerializeString(data.AdType));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_BannerSize, JsonSerializationUtils.SerializeString(data.BannerSize));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_Clicks, JsonSerializationUtils.SerializeListOfStrings(data.Clicks));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_DownloadClicked, JsonSerializationUtils.SerializeDateTime(data.DownloadClicked));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_EndTime, JsonSerializationUtils.SerializeDateTime(data.EndTime));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_ErrorList, JsonSerializationUtils.SerializeListOfStrings(data.ErrorList));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_ExtraInfo, JsonSerializationUtils.SerializeDictionaryStringString(data.ExtraInfo));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_Id, JsonSerializationUtils.SerializeString(data.Id));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_Incentivized, JsonValue.CreateBooleanValue(data.Incentivized));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_Placement, JsonSerializationUtils.SerializeString(data.Placement));
            // PlaysDuration and PlaysStart are separate lists, one of TimeSpans and one of
            // DateTimes. The reader restores them with ParseJsonListOfTimeSpans and
            // ParseJsonListOfDates, which keep each list's own element order.
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_PlaysDuration, JsonSerializationUtils.SerializeListOfTimeSpans(data.PlaysDuration));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_PlaysStart, JsonSerializationUtils.SerializeListOfDateTimes(data.PlaysStart));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_ReadyIn, JsonSerializationUtils.SerializeTimeSpan(data.ReadyIn));
            // Stores InternalIsCompletedView under the lower-case key "isCompletedView"; the
            // reader uses the same key and the same property.
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_isCompletedView, JsonValue.CreateBooleanValue(data.InternalIsCompletedView));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_StartTime, JsonSerializationUtils.SerializeDateTime(data.StartTime));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_User, JsonSerializationUtils.SerializeString(data.User));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_UserActions, JsonSerializationUtils.SerializeConcurrentDictionaryOfIntsAndKeyValuePairs(data.UserActions));
            // BannerAdDuration is written as a JSON number and read back with
            // ParseJsonDoubleValue, so the double value comes back unchanged.
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_BannerAdDuration, JsonValue.CreateNumberValue(data.BannerAdDuration));
            jsonObject.SetNamedValue(JsonConstantsAdSession.k_isHeaderBidding, JsonValue.CreateBooleanValue(data.IsHeaderBidding));
            return jsonObject.Stringify();
        }

        //Deserialize json
        internal static AdSession DeserializeAdSession(string text)
        {
            // The constructor is given null here. The values it sets on the new session are the
            // fallback arguments passed to each read below.
            var obj = new AdSession(null);
            JsonObject jsonData;
            var isJsonOK = JsonUtils.TryToParseJson(text, out jsonData);
            if (isJsonOK)
            {
                obj.Id = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdSession.k_Id, obj.Id);
                obj.AdDuration = JsonSerializationUtils.ParseJsonTimeSpanValue(jsonData, JsonConstantsAdSession.k_AdDuration, obj.AdDuration);
                obj.AdType = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdSession.k_AdType, obj.AdType);
                // StartTime, EndTime and DownloadClicked are converted with ToLocalTime after
                // parsing. PlaysStart entries are assigned exactly as the list helper returns
                // them.
                obj.StartTime = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsAdSession.k_StartTime, obj.StartTime).ToLocalTime();
                obj.EndTime = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsAdSession.k_EndTime, obj.EndTime).ToLocalTime();
                obj.PlaysDuration = JsonSerializationUtils.ParseJsonListOfTimeSpans(jsonData, JsonConstantsAdSession.k_PlaysDuration, obj.PlaysDuration);
                obj.PlaysStart = JsonSerializationUtils.ParseJsonListOfDates(jsonData, JsonConstantsAdSession.k_PlaysStart, obj.PlaysStart);
                obj.ErrorList = JsonSerializationUtils.ParseJsonListOfStrings(jsonData, JsonConstantsAdSession.k_ErrorList, obj.ErrorList);
                obj.Clicks = JsonSerializationUtils.ParseJsonListOfStrings(jsonData, JsonConstantsAdSession.k_Clicks, obj.Clicks);
                obj.Placement = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdSession.k_Placement, obj.Placement);
                obj.User = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdSession.k_User, obj.User);
                // ExtraInfo is written with SerializeDictionaryStringString and read with
                // ParseJsonDictionaryStringTimestamp. The AdBundle reader uses the same pairing
                // for its Parts maps and TemplateSettingMap.
                obj.ExtraInfo = JsonSerializationUtils.ParseJsonDictionaryStringTimestamp(jsonData, JsonConstantsAdSession.k_ExtraInfo, obj.ExtraInfo);
                obj.UserActions = JsonSerializationUtils.ParseJsonConcurrentDictionaryOfIntsAndKeyValuePairs(jsonData, JsonConstantsAdSession.k_UserActions, obj.UserActions, true);
                obj.Incentivized = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsAdSession.k_Incentivized, obj.Incentivized);
                obj.AdData = JsonSerializationUtils.ParseJsonStringDictionary(jsonData, JsonConstantsAdSession.k_AdData, obj.AdData);
                obj.DownloadClicked = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsAdSession.k_DownloadClicked, obj.DownloadClicked).ToLocalTime();
                obj.ReadyIn = JsonSerializationUtils.ParseJsonTimeSpanValue(jsonData, JsonConstantsAdSession.k_ReadyIn, obj.ReadyIn);
                obj.InternalIsCompletedView = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsAdSession.k_isCompletedView, obj.InternalIsCompletedView);
                obj.BannerSize = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdSession.k_BannerSize, obj.BannerSize);
                obj.BannerAdDuration = JsonSerializationUtils.ParseJsonDoubleValue(jsonData, JsonConstantsAdSession.k_BannerAdDuration, obj.BannerAdDuration);
                obj.IsHeaderBidding = JsonSerializationUtils.ParseJsonBooleanValue(jsonData, JsonConstantsAdSession.k_isHeaderBidding, obj.IsHeaderBidding);
                return obj;
            }
            else
                return null;
        }
        #endregion

        #region AdBundle

        //Serialize json
        internal static string SerializeAdBundle(AdBundle data)
        {
            // Writes 19 keys, one for each field in JsonConstantsAdBundle, including the three
            // static ones. Status is stored as an integer via SerializeAdBundleState.
            // TimeStampDelivered is written as a JSON number (a double) and read with
            // ParseJsonLongValue, so it comes back exact only up to 2^53.
            var jsonObject = new JsonObject();
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_Id, JsonSerializationUtils.SerializeString(data.Id));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_AdType, JsonSerializationUtils.SerializeString(data.AdType));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_AdToken, JsonSerializationUtils.SerializeString(data.AdToken));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_UniqueBundleIdentifier, JsonSerializationUtils.SerializeString(data.UniqueBundleIdentifier));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_Campaign, JsonSerializationUtils.SerializeString(data.Campaign));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_PartsUrls, JsonSerializationUtils.SerializeDictionaryStringString(data.PartsUrls));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_PartsReady, JsonSerializationUtils.SerializeDictionaryStringString(data.PartsReady));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_PartsMD5, JsonSerializationUtils.SerializeDictionaryStringString(data.PartsMD5));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_TemplateSettingMap, JsonSerializationUtils.SerializeDictionaryStringString(data.TemplateSettingMap));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_MraidContent, JsonSerializationUtils.SerializeString(data.MraidContent));
            // PartsDate uses the DateTimeOffset dictionary helper, so each entry keeps its offset.
            // The reader restores it with ParseJsonDictionaryStringDateTimeOffset.
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_PartsDate, JsonSerializationUtils.SerializeDictionaryStringDateTimeOffset(data.PartsDate));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_RequestAd, JsonSerializationUtils.SerializeStringDictionary(data.RequestAd));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_Status, SerializeAdBundleState(data.Status));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_BestBefore, JsonSerializationUtils.SerializeDateTime(data.BestBefore));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_ReceivedAt, JsonSerializationUtils.SerializeDateTime(data.ReceivedAt));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_ReadyIn, JsonSerializationUtils.SerializeTimeSpan(data.ReadyIn));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_BannerSize, JsonSerializationUtils.SerializeString(data.BannerSize));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_BidToken, JsonSerializationUtils.SerializeString(data.BidToken));
            jsonObject.SetNamedValue(JsonConstantsAdBundle.k_TimestampDelivered, JsonValue.CreateNumberValue(data.TimeStampDelivered));
        
            // The catch rethrows with a bare throw, so an exception from Stringify reaches the
            // caller with its original stack trace. Serialize then writes nothing, because its
            // write comes after this call.
            try
            {
                return jsonObject.Stringify();
            }
            catch (Exception)
            {

                throw;
            }


        }

        //Deserialize json
        internal static AdBundle DeserializeAdBundle(string text)
        {
            // The keys are read in a different order from the one the writer uses. That is
            // harmless, because each value is looked up by name in the parsed object.
            var obj = new AdBundle();
            JsonObject jsonData;
            var isJsonOK = JsonUtils.TryToParseJson(text, out jsonData);
            if (isJsonOK)
            {
                obj.Id = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_Id, obj.Id);
                obj.AdType = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_AdType, obj.AdType);
                obj.AdToken = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_AdToken, obj.AdToken);
                obj.UniqueBundleIdentifier = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_UniqueBundleIdentifier, obj.UniqueBundleIdentifier);
                obj.Campaign = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_Campaign, obj.Campaign);
                obj.PartsUrls = JsonSerializationUtils.ParseJsonDictionaryStringTimestamp(jsonData, JsonConstantsAdBundle.k_PartsUrls, obj.PartsUrls);
                obj.PartsReady = JsonSerializationUtils.ParseJsonDictionaryStringTimestamp(jsonData, JsonConstantsAdBundle.k_PartsReady, obj.PartsReady);
                obj.PartsMD5 = JsonSerializationUtils.ParseJsonDictionaryStringTimestamp(jsonData, JsonConstantsAdBundle.k_PartsMD5, obj.PartsMD5);
                obj.TemplateSettingMap = JsonSerializationUtils.ParseJsonDictionaryStringTimestamp(jsonData, JsonConstantsAdBundle.k_TemplateSettingMap, obj.TemplateSettingMap);
                obj.MraidContent = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_MraidContent, obj.MraidContent);
                obj.PartsDate = JsonSerializationUtils.ParseJsonDictionaryStringDateTimeOffset(jsonData, JsonConstantsAdBundle.k_PartsDate, obj.PartsDate);
                obj.RequestAd = JsonSerializationUtils.ParseJsonStringDictionary(jsonData, JsonConstantsAdBundle.k_RequestAd, obj.RequestAd);
                // Status falls back to the new bundle's own status, cast to int, before
                // DeserializeAdBundleState turns the integer back into an AdBundleState.
                obj.Status = DeserializeAdBundleState(JsonSerializationUtils.ParseJsonIntegerValue(jsonData, JsonConstantsAdBundle.k_Status, (int)obj.Status));
                // As in the NetworkRequest reader, BestBefore and ReceivedAt are passed through
                // ToLocalTime after parsing.
                obj.BestBefore = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsAdBundle.k_BestBefore, obj.BestBefore).ToLocalTime();
                obj.ReceivedAt = JsonSerializationUtils.ParseJsonDateValue(jsonData, JsonConstantsAdBundle.k_ReceivedAt, obj.ReceivedAt).ToLocalTime();
                obj.ReadyIn = JsonSerializationUtils.ParseJsonTimeSpanValue(jsonData, JsonConstantsAdBundle.k_ReadyIn, obj.ReadyIn);
                obj.BannerSize = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_BannerSize, obj.BannerSize);
                obj.BidToken = JsonSerializationUtils.ParseJsonStringValue(jsonData, JsonConstantsAdBundle.k_BidToken, obj.BidToken);
                obj.TimeStampDelivered = JsonSerializationUtils.ParseJsonLongValue(jsonData, JsonConstantsAdBundle.k_TimestampDelivered, obj.TimeStampDelivered);
                return obj;
            }
            else
                return null;
        }

        /// <summary>
        /// Integer form of AdBundleState, used for the Status key and reversed by
        /// DeserializeAdBundleState.
        /// </summary>
        private static IJsonValue SerializeAdBundleState(AdBundleState state)
        {
            return JsonValue.CreateNumberValue((int) state);
        }

        /// <summary>
        /// Turns the stored Status integer back into an AdBundleState for DeserializeAdBundle.
        /// </summary>
        private static AdBundleState DeserializeAdBundleState(int state)
        {
            try
            {
                return (AdBundleState) state;
            }
            catch (Exception)
            {
                return AdBundleState.BAD;
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// Encoding.GetBytes emits no byte-order mark, so the stream receives exactly the UTF-8
        /// bytes of the JSON text.
        /// </summary>
        private static byte[] ConvertStringToBytes(string input)
        {
            return Encoding.UTF8.GetBytes(input);
        }

        /// <summary>
        /// Decodes the whole array from index 0. A null input throws at input.Length. An empty
        /// array yields an empty string, which is passed unchanged to the chosen reader's
        /// TryToParseJson call.
        /// </summary>
        private static string ConvertBytesToString(byte[] input)
        {
            return Encoding.UTF8.GetString(input, 0, input.Length);
        }
    }
}
