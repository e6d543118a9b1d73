/*
 * Converts scalar values, dates, durations, string lists and nested dictionaries to
 * Windows.Data.Json values and reads them back out of a JsonObject by key. Each Serialize method
 * builds an IJsonValue, and its matching Parse method takes the parent object, the key and a
 * default. The Parse methods catch exceptions, log them through the shared s_log logger and return
 * the default. Dates are written as millisecond counts since the 1970 UTC epoch. Every date reader
 * strips the text down to its digits and minus signs, so quoted and unquoted date strings read
 * back the same way. Dictionaries are written as arrays of Key/Value objects.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Windows.Data.Json;

namespace DraleRel.shared.Models.DataSerialization
{
    internal class JsonSerializationUtils
    {
        /// <summary>
        /// Capitalised names label the entries of every serialized dictionary, including both
        /// levels of the nested concurrent dictionary.
        /// </summary>
        internal const string k_Key = "Key";
        internal const string k_Value = "Value";
        /// <summary>
        /// Lower-case names label only the innermost string pair in
        /// SerializeConcurrentDictionaryOfIntsAndKeyValuePairs, so readers of that format must use
        /// both spellings.
        /// </summary>
        internal const string k_key = "key";
        internal const string k_value = "value";
        /// <summary>
        /// Single logger shared by every method for caught exceptions and parse warnings; it is
        /// resolved once, when the class is first used.
        /// </summary>
        protected static IDiagnosticLog s_log = InstanceManager.Environemnt[InstanceManager.GetDefaultNameSpace()].GetLogger<JsonSerializationUtils>();
        /// <summary>
        /// Tick count of 1970-01-01 00:00 UTC (621355968000000000). It is subtracted when writing
        /// dates and added back when reading them.
        /// </summary>
        internal static readonly long DatetimeMinTimeTicks = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        /// <summary>
        /// A tick is 100 ns, so 10,000 ticks make one millisecond, the unit of the serialized
        /// dates.
        /// </summary>
        private const int k_ticks_per_millisecond = 10000;
        /// <summary>
        /// The character class matches everything except digits and '-', so replacing matches
        /// leaves a signed number.
        /// </summary>
        private const string k_regex_numbers_only = @"[^0-9\-]";
        /// <summary>
        /// JSON text of a null value; several readers turn this text into a C# null.
        /// </summary>
        private const string k_null = "null";
        private const string k_dateTimeNotUtcWarning = "Trying to serialize non-UTC dateTime!";

        /// <summary>
        /// Equal when both tick counts fall in the same millisecond, which is the precision that
        /// survives a serialize/parse round trip. Example: 12345 and 19999 both truncate to 10000
        /// and compare equal, while 19999 and 20000 do not.
        /// </summary>
        private static bool CompareTicks(long first, long second)
        {
            return (first / k_ticks_per_millisecond) * k_ticks_per_millisecond == (second / k_ticks_per_millisecond) * k_ticks_per_millisecond;
        }

        internal static bool CompareTicks(DateTime first, DateTime second)
        {
            return CompareTicks(first.Ticks, second.Ticks);
        }

        /// <summary>
        /// DateTimeOffset.Ticks counts clock time, not the instant, so the same instant under two
        /// different offsets compares unequal.
        /// </summary>
        internal static bool CompareTicks(DateTimeOffset first, DateTimeOffset second)
        {
            return CompareTicks(first.Ticks, second.Ticks);
        }

        public static IJsonValue CreateJsonNullValue()
        {
            return JsonValue.CreateNullValue();
        }

        /// <summary>
        /// A null string becomes a JSON null rather than an empty string, so list and dictionary
        /// readers can give null back.
        /// </summary>
        internal static IJsonValue SerializeString(String input)
        {
            if (input == null)
            {
                return CreateJsonNullValue();
            }

            return JsonValue.CreateStringValue(input);
        }

        /// <summary>
        /// Returns null for a JSON null and for any value GetString rejects, such as a number, and
        /// logs the second case.
        /// </summary>
        internal static String SafelyGetJsonString(IJsonValue jsonValue)
        {
            try
            {
                if (jsonValue.ValueType == JsonValueType.Null)
                {
                    return null;
                }

                return jsonValue.GetString();
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the default when the key is absent. It also returns it, after logging, when the
        /// stored value is not a JSON boolean, because GetBoolean throws.
        /// </summary>
        internal static bool ParseJsonBooleanValue(JsonObject result, String key, bool defaultValue)
        {
            try
            {
                if (result.ContainsKey(key))
                {
                    return result[key].GetBoolean();
                }

                return defaultValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// JSON numbers are doubles, and the cast truncates toward zero, so 2.9 reads as 2 and -2.9
        /// as -2.
        /// </summary>
        internal static int ParseJsonIntegerValue(JsonObject result, String key, int defaultValue)
        {
            try
            {
                if (result.ContainsKey(key))
                {
                    return (int) result[key].GetNumber();
                }

                return defaultValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        internal static long ParseJsonLongValue(JsonObject result, String key, long defaultValue)
        {
            try
            {
                if (result.ContainsKey(key))
                {
                    return (long) result[key].GetNumber();
                }

                return defaultValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        internal static double ParseJsonDoubleValue(JsonObject result, String key, double defaultValue)
        {
            try
            {
                if (result.ContainsKey(key))
                {
                    return result[key].GetNumber();
                }

                return defaultValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Unlike the other readers, this one accepts any value type and returns its text. A number
        /// 5 gives "5", and an object gives its JSON text.
        /// </summary>
        internal static String ParseJsonStringValue(JsonObject result, String keyName, String originalValue)
        {
            try
            {
                if (result.ContainsKey(keyName))
                {
                    String parsedValue = String.Empty;
                    // A string value gives its content. Any other type gives its JSON text through
                    // ToString.
                    if (result[keyName].ValueType == JsonValueType.String)
                    {
                        parsedValue = result[keyName].GetString();
                    }
                    else
                    {
                        parsedValue = result[keyName].ToString();
                    }

                    // Drops at most one leading and one trailing double quote, so "\"abc\""
                    // becomes "abc", and inner quotes stay.
                    if (parsedValue.Length > 0 && parsedValue[0] == '"')
                    {
                        parsedValue = parsedValue.Substring(1);
                    }

                    if (parsedValue.Length > 0 && parsedValue[parsedValue.Length - 1] == '"')
                    {
                        parsedValue = parsedValue.Substring(0, parsedValue.Length - 1);
                    }

                    // Both a JSON null (whose text is null) and a string whose content is null
                    // come back as a C# null.
                    if (parsedValue.Equals(k_null))
                    {
                        return null;
                    }

                    return parsedValue;
                }

                return originalValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return originalValue;
            }
        }

        /// <summary>
        /// TimeSpan.ToString uses the constant format, such as "01:30:00" or "1.02:03:04", which
        /// TimeSpan.TryParse reads back.
        /// </summary>
        internal static IJsonValue SerializeTimeSpan(TimeSpan adDuration)
        {
            return JsonValue.CreateStringValue(adDuration.ToString());
        }

        internal static TimeSpan ParseJsonTimeSpanValue(JsonObject result, String keyName, TimeSpan defaultValue)
        {
            try
            {
                TimeSpan parsedTimeSpan;
                // Every double quote is removed before parsing. A missing key or a non-string
                // value throws inside the try and yields the default.
                if (GetJsonTimeSpanValue(result[keyName].GetString().Replace("\"", String.Empty), out parsedTimeSpan))
                {
                    return parsedTimeSpan;
                }
                s_log.Warn("Can't deserialize TimeSpanValue");
                return defaultValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// TryParse overwrites output, setting it to TimeSpan.Zero when the text is not a valid
        /// duration, so the first assignment never reaches the caller.
        /// </summary>
        internal static bool GetJsonTimeSpanValue(String input, out TimeSpan output)
        {
            output = TimeSpan.MinValue;
            if (TimeSpan.TryParse(input, out output))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The parsed value is UTC, so it is wrapped with a zero offset. On failure the out value
        /// is default(DateTimeOffset).
        /// </summary>
        internal static bool GetJsonDateTimeOffsetValue(String input, out DateTimeOffset dateTimeOffset)
        {
            dateTimeOffset = default(DateTimeOffset);
            DateTime parsedDateTime;

            if (GetJsonDateTimeValue(input, out parsedDateTime))
            {
                dateTimeOffset = new DateTimeOffset(parsedDateTime, TimeSpan.FromTicks(0));
                return true;
            }

            return false;
        }

        /// <summary>
        /// The stored value must be a JSON string. A JSON null or a missing key throws and yields
        /// the default after logging.
        /// </summary>
        internal static DateTime ParseJsonDateValue(JsonObject result, String keyName, DateTime defaultValue)
        {
            try
            {
                DateTime parsedDateTime;
                if (GetJsonDateTimeValue(result[keyName].GetString(), out parsedDateTime))
                {
                    return parsedDateTime;
                }

                s_log.Warn("Can't deserialize DateTime");
                return defaultValue;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Reverses SerializeDateTime. Example: "\/Date(1000)\/" is stripped to "1000", times
        /// 10,000 gives 10,000,000 ticks, and adding the epoch gives 1970-01-01 00:00:01 UTC. On
        /// failure the out value is DateTime.MinValue.
        /// </summary>
        internal static bool GetJsonDateTimeValue(String parsedValue, out DateTime newDateTime)
        {
            newDateTime = DateTime.MinValue;
            // Only digits and '-' survive, so dates before 1970 such as "\/Date(-86400000)\/" keep
            // their sign. Any other digits in the text are joined into the number too.
            parsedValue = RemoveNonNumbersFromString(parsedValue);
            long jsonDateTime;
            if (long.TryParse(parsedValue, out jsonDateTime))
            {
                // Milliseconds go back to ticks. Adding the epoch tick count turns the offset into
                // an absolute DateTime with Kind Utc.
                jsonDateTime *= k_ticks_per_millisecond;
                jsonDateTime += DatetimeMinTimeTicks;
                newDateTime = new DateTime(jsonDateTime, DateTimeKind.Utc);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the characters \/Date(n)\/ with n in milliseconds. The value first goes through
        /// ToUniversalTime, which treats Unspecified and Local kinds as local time.
        /// </summary>
        internal static IJsonValue SerializeDateTime(DateTime datetime)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append(@"\/Date(");
            // Integer division by 10000, the same factor as k_ticks_per_millisecond, drops
            // sub-millisecond ticks. The tick remainder 12,345 becomes 1 ms.
            stringBuilder.Append(((datetime.ToUniversalTime().Ticks - JsonSerializationUtils.DatetimeMinTimeTicks) / 10000));
            stringBuilder.Append(@")\/");
            return JsonValue.CreateStringValue(stringBuilder.ToString());
        }

        /// <summary>
        /// Null becomes a JSON null. A non-UTC value is converted and a warning is logged before it
        /// is written.
        /// </summary>
        internal static IJsonValue SerializeDateTime(DateTime? datetime)
        {
            if (datetime == null)
            {
                return JsonSerializationUtils.CreateJsonNullValue();
            }

            if (datetime.Value.Kind != DateTimeKind.Utc)
            {
                datetime = datetime.GetValueOrDefault().ToUniversalTime();
                s_log.Warn(k_dateTimeNotUtcWarning);
            }

            StringBuilder stringBuilder = new StringBuilder();
            // This overload also wraps the text in literal double quotes. The date readers still
            // accept it, because RemoveNonNumbersFromString discards the quotes along with the
            // other non-digits.
            stringBuilder.Append("\"" + @"\/Date(");
            stringBuilder.Append(((datetime.GetValueOrDefault().ToUniversalTime().Ticks - JsonSerializationUtils.DatetimeMinTimeTicks) / 10000));
            stringBuilder.Append(@")\/" + "\"");
            return JsonValue.CreateStringValue(stringBuilder.ToString());
        }

        /// <summary>
        /// UtcDateTime has Kind Utc and type DateTime, so the unquoted non-nullable
        /// SerializeDateTime overload is chosen and the offset itself is not stored.
        /// </summary>
        internal static IJsonValue SerializeDateTimeOffset(DateTimeOffset dateOffset)
        {
            return SerializeDateTime(dateOffset.UtcDateTime);
        }

        internal static IJsonValue SerializeDateTimeOffset(DateTimeOffset? dateOffset)
        {
            if (dateOffset == null)
            {
                return JsonSerializationUtils.CreateJsonNullValue();
            }

            return SerializeDateTimeOffset(dateOffset.Value);
        }

        /// <summary>
        /// Returns null when the value has no digits left after stripping, for example an empty
        /// string. A JSON null or a missing key throws and returns defaultValue instead.
        /// </summary>
        internal static DateTimeOffset? ParseJsonTimeOffsetNullable(JsonObject result, String keyName, DateTimeOffset? defaultValue)
        {
            try
            {
                var value = result[keyName].GetString();
                // Stripping here lets the blank check see text such as "\/Date()\/" as empty.
                // GetJsonDateTimeValue strips again, and that second pass changes nothing.
                value = RemoveNonNumbersFromString(value);

                if (String.IsNullOrWhiteSpace(value))
                {
                    return null;
                }

                DateTime utcDateTime;
                if (GetJsonDateTimeValue(value, out utcDateTime))
                {
                    // The DateTime has Kind Utc, so the resulting offset is zero.
                    return new DateTimeOffset(utcDateTime);
                }

                s_log.Warn("Couldn't parse DateTimeOffset Nullable");
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }

            return null;
        }

        /// <summary>
        /// Element order is kept, and null elements become JSON nulls.
        /// </summary>
        internal static IJsonValue SerializeListOfStrings(List<String> enumerable)
        {
            if (enumerable == null)
            {
                return CreateJsonNullValue();
            }
            JsonArray jsonArray = new JsonArray();
            foreach (String adPlayDuration in enumerable)
            {
                jsonArray.Add(SerializeString(adPlayDuration));
            }
            return jsonArray;
        }

        /// <summary>
        /// The key must hold an array, or the default is returned. An element GetString rejects,
        /// including a JSON null, is logged and added as null, so positions line up with the
        /// original list.
        /// </summary>
        internal static List<String> ParseJsonListOfStrings(JsonObject result, String keyName, List<String> defaultValue)
        {
            try
            {
                List<String> parsedStringList = new List<String>();
                foreach (var value in result[keyName].GetArray())
                {
                    try
                    {
                        parsedStringList.Add(value.GetString());
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                        parsedStringList.Add(null);
                    }
                }
                return parsedStringList;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Each duration is written as its constant-format string, as in SerializeTimeSpan.
        /// </summary>
        internal static IJsonValue SerializeListOfTimeSpans(List<TimeSpan> enumerable)
        {
            if (enumerable == null)
            {
                return CreateJsonNullValue();
            }
            JsonArray jsonArray = new JsonArray();
            foreach (TimeSpan adPlayDuration in enumerable)
            {
                jsonArray.Add(SerializeTimeSpan(adPlayDuration));
            }
            return jsonArray;
        }

        /// <summary>
        /// Elements are parsed without stripping quotes. An element that is not a JSON string is
        /// logged and skipped, which shortens the list.
        /// </summary>
        internal static List<TimeSpan> ParseJsonListOfTimeSpans(JsonObject result, String keyName, List<TimeSpan> defaultValue)
        {
            try
            {
                List<TimeSpan> parsedTimeSpan = new List<TimeSpan>();
                foreach (var value in result[keyName].GetArray())
                {
                    try
                    {
                        TimeSpan currentValue;
                        // The boolean result is ignored, so an unparseable string adds the
                        // TimeSpan that TryParse left in currentValue.
                        GetJsonTimeSpanValue(value.GetString(), out currentValue);
                        parsedTimeSpan.Add(currentValue);
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                    }
                }
                return parsedTimeSpan;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Elements use the unquoted SerializeDateTime overload and are not checked for UTC kind.
        /// </summary>
        internal static IJsonValue SerializeListOfDateTimes(List<DateTime> enumerable)
        {
            if (enumerable == null)
            {
                return CreateJsonNullValue();
            }
            JsonArray jsonArray = new JsonArray();
            foreach (DateTime adPlayDuration in enumerable)
            {
                jsonArray.Add(SerializeDateTime(adPlayDuration));
            }
            return jsonArray;
        }

        /// <summary>
        /// Elements that are not JSON strings are logged and skipped.
        /// </summary>
        internal static List<DateTime> ParseJsonListOfDates(JsonObject result, String keyName, List<DateTime> defaultValue)
        {
            try
            {
                List<DateTime> parsedDateTime = new List<DateTime>();
                foreach (var value in result[keyName].GetArray())
                {
                    try
                    {
                        DateTime currentValue;
                        // The return value is ignored, so text with no usable number adds
                        // DateTime.MinValue, the value GetJsonDateTimeValue presets.
                        GetJsonDateTimeValue(value.GetString(), out currentValue);
                        parsedDateTime.Add(currentValue);
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                    }
                }
                return parsedDateTime;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Produces [{"Key":k,"Value":v}, ...] in the dictionary's enumeration order. Null values
        /// become JSON nulls; ParseJsonDictionaryStringString reads them back.
        /// </summary>
        internal static IJsonValue SerializeDictionaryStringString(Dictionary<String, String> extraInfo)
        {
            if (extraInfo == null)
            {
                return CreateJsonNullValue();
            }
            JsonArray array = new JsonArray();
            foreach (var key in extraInfo.Keys)
            {
                var jsonObj = new JsonObject();
                jsonObj.Add(k_Key, SerializeString(key));
                jsonObj.Add(k_Value, SerializeString(extraInfo[key]));
                array.Add(jsonObj);
            }
            return array;
        }

        /// <summary>
        /// Same Key/Value array shape, with each value written as an unquoted UTC date string.
        /// Offsets are not kept.
        /// </summary>
        internal static IJsonValue SerializeDictionaryStringDateTimeOffset(Dictionary<String, DateTimeOffset> partsDate)
        {
            if (partsDate == null)
            {
                return CreateJsonNullValue();
            }
            JsonArray array = new JsonArray();
            foreach (var key in partsDate.Keys)
            {
                var jsonObj = new JsonObject();
                jsonObj.Add(k_Key, SerializeString(key));
                jsonObj.Add(k_Value, SerializeDateTimeOffset(partsDate[key]));
                array.Add(jsonObj);
            }
            return array;
        }

        /// <summary>
        /// Output shape: an outer array of {"Key": number, "Value": [...]}, where each inner
        /// element is {"Key": date string, "Value": {"key": string, "value": string}}.
        /// </summary>
        internal static IJsonValue SerializeConcurrentDictionaryOfIntsAndKeyValuePairs(ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<String, String>>> userActions)
        {
            if (userActions == null)
            {
                return CreateJsonNullValue();
            }
            JsonArray array = new JsonArray();
            foreach (var intValue in userActions.Keys)
            {
                var jsonObj = new JsonObject();
                jsonObj.Add(k_Key, JsonValue.CreateNumberValue(intValue));
                JsonArray dataArray = new JsonArray();
                // The inner array is attached before it is filled. It is the same object filled
                // below, so the outer entry sees every element added later.
                jsonObj.Add(k_Value, dataArray);
                foreach (var dateValue in userActions[intValue].Keys)
                {
                    KeyValuePair<String, String> keyValuePair = userActions[intValue][dateValue];
                    var dateTimeJsonObj = new JsonObject();
                    dateTimeJsonObj.Add(k_Key, SerializeDateTime(dateValue));
                    dataArray.Add(dateTimeJsonObj);
                    var pairJsonObj = new JsonObject();
                    pairJsonObj.Add(k_key, SerializeString(keyValuePair.Key));
                    pairJsonObj.Add(k_value, SerializeString(keyValuePair.Value));
                    dateTimeJsonObj.Add(k_Value, pairJsonObj);
                }
                array.Add(jsonObj);
            }
            return array;
        }

        /// <summary>
        /// Rebuilds the structure written by SerializeConcurrentDictionaryOfIntsAndKeyValuePairs.
        /// Any failure inside an outer entry drops that whole entry after logging, and the
        /// remaining entries are still read.
        /// </summary>
        internal static ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<String, String>>> ParseJsonConcurrentDictionaryOfIntsAndKeyValuePairs(JsonObject result, String keyName, ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<String, String>>> defaultValue, bool useLocalTime)
        {
            try
            {
                ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<String, String>>> parsedDictionary = new ConcurrentDictionary<int, ConcurrentDictionary<DateTime, KeyValuePair<string, string>>>();
                foreach (var jsonValue in result[keyName].GetArray())
                {
                    try
                    {
                        var jsonObj = jsonValue.GetObject();
                        int intKey = (int)jsonObj[k_Key].GetNumber();
                        var dataArray = jsonObj[k_Value].GetArray();
                        ConcurrentDictionary<DateTime, KeyValuePair<String, String>> dataDictionary = new ConcurrentDictionary<DateTime, KeyValuePair<String, String>>();
                        foreach (var value in dataArray)
                        {
                            var dataObj = value.GetObject();
                            // An unreadable date becomes DateTime.MinValue, so several bad dates
                            // in one inner array collapse onto one key.
                            DateTime dateKey = ParseJsonDateValue(dataObj, k_Key, DateTime.MinValue);
                            // Stored dates come back as UTC. The flag converts them to the
                            // machine's local time, and serializing them again turns them back
                            // into UTC.
                            if (useLocalTime)
                            {
                                dateKey = dateKey.ToLocalTime();
                            }
                            // The pair strings go through ParseJsonStringValue with a null
                            // default, so a missing "key" or "value" reads as null instead of
                            // failing.
                            var pairObj = dataObj[k_Value].GetObject();
                            KeyValuePair<String, String> pairValue = new KeyValuePair<String, String>(
                                ParseJsonStringValue(pairObj, k_key, null),
                                ParseJsonStringValue(pairObj, k_value, null)
                            );
                            // TryAdd keeps the first pair for a repeated date and ignores later
                            // ones. Outer integer keys behave the same way.
                            dataDictionary.TryAdd(dateKey, pairValue);
                        }
                        parsedDictionary.TryAdd(intKey, dataDictionary);
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                    }
                }
                return parsedDictionary;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Returns the stored value's JSON text, for example an object as "{...}", and returns null
        /// for a JSON null. This method has no try/catch, so exceptions from the key lookup reach
        /// the caller.
        /// </summary>
        internal static String ParseJsonStringDictionary(JsonObject result, String keyName, String defaultValue)
        {
            String parsedValue = result[keyName].ToString();
            if (parsedValue == null)
            {
                return defaultValue;
            }

            if (parsedValue.Equals(k_null))
            {
                return null;
            }

            return parsedValue;
        }

        /// <summary>
        /// Both Key and Value must be JSON strings. An entry with a null value or a repeated key
        /// makes Add throw and is logged and skipped, so the first occurrence of a key wins.
        /// </summary>
        internal static Dictionary<String, String> ParseJsonDictionaryStringTimestamp(JsonObject result, String keyName, Dictionary<String, String> defaultValue)
        {
            try
            {
                Dictionary<String, String> parsedDictionary = new Dictionary<string, string>();
                foreach (var jsonValue in result[keyName].GetArray())
                {
                    try
                    {
                        var jsonObj = jsonValue.GetObject();
                        parsedDictionary.Add(jsonObj[k_Key].GetString(), jsonObj[k_Value].GetString());
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                    }
                }
                return parsedDictionary;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Values are read with GetJsonDateTimeOffsetValue, so they come back with a zero offset.
        /// Entries whose date cannot be parsed are dropped without a log entry.
        /// </summary>
        internal static Dictionary<String, DateTimeOffset> ParseJsonDictionaryStringDateTimeOffset(JsonObject result, String keyName, Dictionary<String, DateTimeOffset> defaultValue)
        {
            try
            {
                Dictionary<String, DateTimeOffset> parsedDictionary = new Dictionary<string, DateTimeOffset>();
                foreach (var jsonValue in result[keyName].GetArray())
                {
                    try
                    {
                        var jsonObj = jsonValue.GetObject();
                        DateTimeOffset parsedDateTimeOffset;
                        if (GetJsonDateTimeOffsetValue(jsonObj[k_Value].GetString(), out parsedDateTimeOffset))
                        {
                            parsedDictionary.Add(jsonObj[k_Key].GetString(), parsedDateTimeOffset);
                        }
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                    }
                }
                return parsedDictionary;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Values go through SafelyGetJsonString, so a JSON null value is kept as a null entry. A
        /// repeated key is logged and skipped.
        /// </summary>
        internal static Dictionary<String, String> ParseJsonDictionaryStringString(JsonObject result, String keyName, Dictionary<String, String> defaultValue)
        {
            try
            {
                Dictionary<String, String> parsedDictionary = new Dictionary<string, string>();
                foreach (var jsonValue in result[keyName].GetArray())
                {
                    try
                    {
                        var jsonObj = jsonValue.GetObject();
                        parsedDictionary.Add(jsonObj[k_Key].GetString(), SafelyGetJsonString(jsonObj[k_Value]));
                    }
                    catch (Exception e)
                    {
                        s_log.Error(e.ToString());
                    }
                }
                return parsedDictionary;
            }
            catch (Exception e)
            {
                s_log.Error(e.ToString());
                return defaultValue;
            }
        }

        /// <summary>
        /// Does the reverse of ParseJsonStringDictionary: JSON text stored as a string is parsed
        /// back into a JSON value. Null or "null" gives a JSON null, and text that does not parse
        /// is logged and also gives a JSON null.
        /// </summary>
        internal static IJsonValue SerializeStringDictionary(string adData)
        {
            if (adData == null)
            {
                return CreateJsonNullValue();
            }

            if (adData == k_null)
            {
                return CreateJsonNullValue();
            }

            JsonValue jsonData = JsonValue.CreateNullValue();
            if (JsonValue.TryParse(adData, out jsonData))
            {
                return jsonData;
            }

            s_log.Error("Couldn't parse String with Json dictionary");
            return CreateJsonNullValue();
        }

        /// <summary>
        /// Regex.Replace throws on a null input; the callers' try blocks catch it.
        /// </summary>
        internal static String RemoveNonNumbersFromString(String parsedValue)
        {
            return Regex.Replace(parsedValue, k_regex_numbers_only, String.Empty);
        }
    }
}
