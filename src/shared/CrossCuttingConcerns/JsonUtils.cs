/*
 * Builds the flat key/value request maps sent when an ad plays or earns a reward, reads ads,
 * expiry, wait times and ids out of server replies, and converts between bracket-keyed flat maps
 * and nested JSON. The report builders start from GetStandardData, then add fields read from the
 * AdSession and from the ad's JSON. JsonToDictionary flattens JSON into keys such as "a[b][0]",
 * and DictionaryToJson reverses this through SetValue and ReplaceToArray. The typed readers wrap
 * Windows.Data.Json lookups so that missing keys, JSON nulls and wrong types give a default, null
 * or false instead of an exception.
 */
namespace DraleRel.shared.CrossCuttingConcerns
{
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using DraleRel.shared.Controllers._6._7.x;
using DraleRel.shared.Controllers._6._11.x;
using DraleRel.utils;
using Windows.Data.Json;
using Windows.Foundation.Collections;

internal static class JsonUtils
{
/// <summary>
/// One indent level for FormatJson; it is repeated once per nesting depth.
/// </summary>
const string INDENT_STRING = "    ";

/// <summary>
/// Starts from the shared device and consent fields, then adds the placement, the start time in
/// milliseconds and the app_id read from the session's ad JSON.
/// </summary>
public static Dictionary<string, string> CreateAdEarlyRewardData(
    IDiagnosticLog log,
    AdSession session,
    string ns)
{
var data = new Dictionary<string, string>();
GetStandardData(ns, data);

data.Add("request[placement_reference_id]", session.Placement);
data.Add(
    "request[adStartTime]",
    MiscUtils.ConvertToTimestampInMilliseconds(session.StartTime).ToString());
// AdData must parse to a JSON object holding a string app_id; otherwise the exception reaches the
// caller.
JsonObject adObj = JsonValue.Parse(session.AdData).GetObject();

data.Add("request[app_id]", adObj.GetNamedString("app_id"));
// The user goes out only for incentivized sessions with a non-empty user; every other case,
// including non-incentivized sessions, logs the warning when a log is given.
if (session.Incentivized && !string.IsNullOrEmpty(session.User))
{
    data.Add("request[user]", session.User);
}
else if (log != null)
{
    log.Warn("Sending Early Reward without User Data!");
}

return data;
}

/// <summary>
/// Builds the ad report map: standard fields, timings, ad fields, then per-play user actions,
/// errors and clicks, all held to one event budget, then optional template, token, user and banner
/// size.
/// </summary>
public static Dictionary<string, string> CreateAdReportData(AdSession session, string ns)
{
var data = new Dictionary<string, string>();
GetStandardData(ns, data);

data.Add("request[placement_reference_id]", session.Placement);
data.Add("request[adType]", session.AdType);

// ReadyIn is sent as whole milliseconds, e.g. 1234.6 ms becomes "1235".
TimeSpan ttd = session.ReadyIn;
data.Add(
    "request[ttDownload]",
    Math.Round(ttd.TotalMilliseconds).ToString());
data.Add(
    "request[adStartTime]",
    MiscUtils.ConvertToTimestampInMilliseconds(session.StartTime).ToString());
// A non-negative BannerAdDuration is sent as is; otherwise the duration is EndTime minus
// StartTime, floored at 0, e.g. start 10:00:00.000 and end 10:00:12.400 give "12400", and an end
// before the start gives "0".
if (session.BannerAdDuration >= 0)
{
    data.Add(
        "request[adDuration]",
        (Math.Round(session.BannerAdDuration)).ToString());
}
else
{
    data.Add(
        "request[adDuration]",
        (Math.Round(Math.Max(0, (session.EndTime - session.StartTime).TotalMilliseconds))).ToString());
}

// The flag is sent as "1" or "0" rather than as a bool string.
int incentivized = 0;
if (session.Incentivized)
{
    incentivized = 1;
}

data.Add("request[incentivized]", incentivized.ToString());
JsonObject adObj = JsonValue.Parse(session.AdData).GetObject();

data.Add("request[campaign]", adObj.GetNamedString("campaign"));
// The url field is added only when the ad JSON has it and it converts to a string.
if (TryGetNamedValue(adObj, "url", out string urlValue))
{
    data.Add("request[url]", urlValue);
}

data.Add("request[app_id]", adObj.GetNamedString("app_id"));

// header bidding
data.Add("request[header_bidding]", session.IsHeaderBidding.ToString());

// currentEvent is shared by the user-action, error and click loops, so MaxEventsInReportAd caps
// their total, e.g. with a cap of 5, three actions and four errors send all three actions, two
// errors and no click entries.
int currentEvent = 0;
int MaxEventsInReportAd = InstanceManager.Environemnt[ns].MaxEventsInReportAd;
for (int i = 0;
    i < session.PlaysDuration.Count && currentEvent < MaxEventsInReportAd;
    i++)
{
    // A play with a duration but no matching start entry is skipped.
    if (i >= session.PlaysStart.Count)
    {
        continue;
    }

    // Only these two ad types get start time, full video length and viewed length per play;
    // startTime uses ConvertToTimestamp, not the milliseconds helper used for adStartTime.
    if (session.AdType == "zenteza_local" || session.AdType == "zenteza_streaming")
    {
        data.Add(
            string.Format("request[plays][{0}][startTime]", i),
            MiscUtils.ConvertToTimestamp(session.PlaysStart[i]).ToString());
        data.Add(
            string.Format("request[plays][{0}][videoLength]", i),
            ((int)Math.Max(0, session.AdDuration.TotalMilliseconds)).ToString());
        data.Add(
            string.Format("request[plays][{0}][videoViewed]", i),
            ((int)Math.Max(0, session.PlaysDuration[i].TotalMilliseconds)).ToString());
    }

    var userActionKey = string.Format("request[plays][{0}][userActions]", i);

    // With no actions in the session, each play gets an empty "[]" list; a play missing from
    // UserActions gets no key, and a play present with zero actions gets "[]".
    if (session.UserActions.Count <= 0)
    {
        if (!data.ContainsKey(userActionKey))
        {
            data.Add(userActionKey, "[]");
        }

        continue;
    }

    if (!session.UserActions.ContainsKey(i))
    {
        continue;
    }

    if (session.UserActions[i].Count <= 0)
    {
        if (!data.ContainsKey(userActionKey))
        {
            data.Add(userActionKey, "[]");
        }

        continue;
    }

    // Each action entry's Key is its time, and its Value pairs the action name with an optional
    // value.
    for (int j = 0;
        j < session.UserActions[i].Count && currentEvent < MaxEventsInReportAd;
        currentEvent++, j++)
    {
        data.Add(
            string.Format("request[plays][{0}][userActions][{1}][action]", i, j),
            session.UserActions[i].ElementAt(j).Value.Key);

        // The "s(...)" wrapper makes SetValue store the value as a JSON string when
        // DictionaryToJson rebuilds the map, even if it looks like a number or bool.
        if (session.UserActions[i].ElementAt(j).Value.Value != string.Empty)
        {
            data.Add(
                string.Format("request[plays][{0}][userActions][{1}][s(value)]", i, j),
                session.UserActions[i].ElementAt(j).Value.Value);
        }

        data.Add(
            string.Format("request[plays][{0}][userActions][{1}][timestamp_millis]", i, j),
            MiscUtils.ConvertToTimestampInMilliseconds(session.UserActions[i].ElementAt(j).Key).ToString());
    }
}

// Errors use the same budget left over by the action loops.
if (session.ErrorList.Count > 0)
{
    for (int i = 0;
        i < session.ErrorList.Count && currentEvent < MaxEventsInReportAd;
        currentEvent++, i++)
    {
        data.Add(string.Format("request[errors][{0}]", i), session.ErrorList[i]);
    }
}

// No clicks sends an empty "[]" list, even when the event budget is already used up.
if (session.Clicks.Count <= 0)
{
    data.Add("request[clickedThrough]", "[]");
}
else
{
    for (int i = 0; i < session.Clicks.Count && currentEvent < MaxEventsInReportAd; currentEvent++, i++)
    {
        data.Add(string.Format("request[clickedThrough][{0}]", i), session.Clicks[i]);
    }
}

// Both ad JSON fields are optional; a missing key or a conversion failure simply leaves them out.
string templateId = string.Empty;
if (TryGetNamedValue(adObj, "templateId", out templateId, string.Empty))
{
    data.Add("request[templateId]", templateId);
}

string adToken = string.Empty;
if (TryGetNamedValue(adObj, "ad_token", out adToken, string.Empty))
{
    data.Add("request[ad_token]", adToken);
}

if (session.Incentivized && !string.IsNullOrEmpty(session.User))
{
    data.Add("request[user]", session.User);
}

if (!string.IsNullOrWhiteSpace(session.BannerSize))
{
    data.Add("request[ad_size]", session.BannerSize);
}

return data;
}

/// <summary>
/// Reads a numeric "sleep" value from a server reply; an unparseable reply or a missing key gives
/// 0, and any exception while reading is logged and also gives 0.
/// </summary>
public static double GetSleepError(string adsStr, IDiagnosticLog log = null)
{
double sleep = 0;
try
{
if (!JsonValue.TryParse(adsStr, out JsonValue v))
{
    return sleep;
}

JsonObject obj = v.GetObject();
if (obj == null)
{
    return sleep;
}

if (obj.Keys.Contains("sleep"))
{
    return obj["sleep"].GetNumber();
}
}
catch (Exception ex)
{
if (log != null)
{
    log.Error(ex.ToString());
}
}

return sleep;
}

// Pattern match the app ID and extract the advertiser ID from there
internal static string ParseAdvertiserId(string requestAdResponse, IDiagnosticLog log)
{
try
{
if (!JsonValue.TryParse(requestAdResponse, out JsonValue jsonObj))
{
    if (log != null)
    {
        log.Warn("Can't get Advertiser ID for Sdk Vision because requestAd is bad.");
    }

    return string.Empty;
}

JsonObject obj = jsonObj.GetObject();

if (obj.Keys.Contains("app_id"))
{
    string app_id = obj["app_id"].GetString();
    // The regex runs on the whole reply text, so it finds the first app_id":"..." fragment; group
    // 1 is the text inside those quotes.
    Match m = s_advertiserIdRegex.Match(requestAdResponse);

    if (!m.Success)
    {
        return string.Empty;
    }

    // We have ID!
    return m.Groups[1].ToString();
}
}
catch (Exception ex)
{
if (log != null)
{
    log.Error(ex.ToString());
}
}

return string.Empty;
}

/// <summary>
/// Packs all placements into a single JSON array string under one key, e.g. {"p1","p2"} gives
/// ["p1","p2"]; a null array throws in the foreach.
/// </summary>
public static Dictionary<string, string> AddRequestPlacements(string[] placements)
{
var parentDict = new Dictionary<string, string>();

var array = new JsonArray();
foreach (string placement in placements)
{
    array.Add(JsonValue.CreateStringValue(placement));
}

parentDict.Add("request[placements]", array.Stringify());

return parentDict;
}

// This function would return all ads  within an Adrequest
public static Dictionary<string, JsonObject> GetAds(string adsStr)
{
JsonObject obj = null;
Dictionary<string, JsonObject> retValue = null;
// A reply that fails to parse, or that has neither "ads" nor "ad", gives null rather than an empty
// map.
if (!JsonValue.TryParse(adsStr, out JsonValue v))
{
    return retValue;
}

if (v == null)
{
    return retValue;
}

JsonObject rootObj = v.GetObject();

if (rootObj == null)
{
    return retValue;
}

JsonArray jsonArray = rootObj.GetNamedArray("ads", null);

if (jsonArray == null)
{
    obj = rootObj.GetNamedObject("ad", null);
    if (obj == null)
    {
        return retValue;
    }

    retValue = new Dictionary<string, JsonObject>();
    string placement = obj.GetNamedString("placement_reference_id");
    obj = obj.GetNamedObject("ad_markup");
    retValue.Add(placement, obj);
}
else
{
    retValue = new Dictionary<string, JsonObject>();
    int count = jsonArray.Count;
    for (uint i = 0; i < count; i++)
    {
        obj = jsonArray.GetObjectAt(i);
        string placement = obj.GetNamedString("placement_reference_id");
        obj = obj.GetNamedObject("ad_markup");
        retValue.Add(placement, obj);
    }
}

return retValue;
}

/// <summary>
/// Flattens nested JSON into bracket keys, e.g. {"a":{"b":1},"c":[true,"x"]} gives a[b]=1,
/// c[0]=true, c[1]=x; JSON nulls are dropped and a null object gives null.
/// </summary>
public static Dictionary<string, string> JsonToDictionary(JsonObject obj, string keyPrefix = "")
{
if (obj == null)
{
    return null;
}

var dict = new Dictionary<string, string>();
foreach (KeyValuePair<string, IJsonValue> pair in obj)
{
    // Object
    if (pair.Value.ValueType == JsonValueType.Object)
    {
        dict.Merge(
            JsonToDictionary(
                pair.Value.GetObject(),
                keyPrefix.Length == 0 ? pair.Key : string.Format("{0}[{1}]", keyPrefix, pair.Key)));
        continue;
    }

    // Array
    if (pair.Value.ValueType == JsonValueType.Array)
    {
        // The array is rewritten as an object keyed "0", "1", … so the object branch can produce
        // indexed keys.
        var obj1 = new JsonObject();
        int cnt = 0;
        foreach (IJsonValue item in pair.Value.GetArray())
        {
            obj1.Add(cnt.ToString(), item);
            ++cnt;
        }

        dict.Merge(
            JsonToDictionary(
                obj1,
                keyPrefix.Length == 0 ? pair.Key : string.Format("{0}[{1}]", keyPrefix, pair.Key)));
        continue;
    }

    if (pair.Value.ValueType == JsonValueType.Null)
    {
        continue;
    }

    // Stringify quotes string values, and the regex strips only the first and last quote, so
    // escapes inside the string stay in place.
    dict.Add(
        keyPrefix.Length == 0 ? pair.Key : string.Format("{0}[{1}]", keyPrefix, pair.Key),
        new Regex(@"^(\"")|(\"")$").Replace(pair.Value.Stringify(), string.Empty));
}

return dict;
}

/// <summary>
/// Rebuilds nested JSON from bracket keys; a pair that throws inside SetValue, such as a repeated
/// leaf key, is skipped, and the other pairs are still added.
/// </summary>
public static JsonObject DictionaryToJson(Dictionary<string, string> dict, bool forceStringType = false)
{
if (dict == null)
{
    return null;
}

var root = new JsonObject();
foreach (KeyValuePair<string, string> pair in dict)
{
    try
    {
        // Splitting on both brackets with empty parts removed turns "request[plays][0][startTime]"
        // into request, plays, 0, startTime.
        SetValue(
            root,
            pair.Key.Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries),
            pair.Value,
            forceStringType);
    }
    catch (Exception)
    {
        // do nothing
    }
}

// Runs after all pairs are set, so objects built from indexed keys become arrays only once they
// are complete.
ReplaceToArray(root);

return root;
}

/// <summary>
/// Returns false with failValue when the key is missing or GetNamedValue throws, e.g. for a JSON
/// null or a value that does not convert to T.
/// </summary>
public static bool TryGetNamedValue<T>(JsonObject obj, string valueName, out T result, T failValue = default(T))
{
try
{
    if (!obj.ContainsKey(valueName))
    {
        result = failValue;

        return false;
    }

    result = GetNamedValue<T>(obj, valueName);
}
catch (Exception)
{
    result = failValue;

    return false;
}

return true;
}

/// <summary>
/// A missing key returns the default without logging; a non-boolean value or a null obj throws
/// inside the try and is logged before the default is returned.
/// </summary>
public static bool GetBoolValueOrDefault(JsonObject obj, string valueName, bool defaultValue, IDiagnosticLog log)
{
try
{
    if (!obj.ContainsKey(valueName))
    {
        return defaultValue;
    }

    return (bool)Convert.ChangeType(obj.GetNamedValue(valueName).GetBoolean(), typeof(bool));
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Warn(string.Format("Couldn't convert JSON value {0} to Bool. {1} {2}", valueName, obj, ex.ToString()));
    }
}

return defaultValue;
}

/// <summary>
/// Delegates to the long reader and narrows the result, so missing keys and bad values follow its
/// rules.
/// </summary>
public static int GetIntValueOrDefault(JsonObject obj, string valueName, int defaultValue, IDiagnosticLog log)
{
try
{
    return (int)GetLongValueOrDefault(
        obj,
        valueName,
        defaultValue,
        log);
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Warn(string.Format("Couldn't convert JSON value {0} to int. {1} {2}", valueName, obj, ex.ToString()));
    }
}

return defaultValue;
}

public static long GetLongValueOrDefault(JsonObject obj, string valueName, long defaultValue, IDiagnosticLog log)
{
try
{
    if (obj == null || !obj.ContainsKey(valueName))
    {
        return defaultValue;
    }

    // Convert.ChangeType rounds the double to the nearest whole number with ties to even, e.g. 3.7
    // gives 4 and 2.5 gives 2; values beyond the long range throw and give the default.
    return (long)Convert.ChangeType(obj.GetNamedValue(valueName).GetNumber(), typeof(long));
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Warn(string.Format("Couldn't convert JSON value {0} to long. {1} {2}", valueName, obj, ex.ToString()));
    }
}

return defaultValue;
}

/// <summary>
/// A missing key or JSON null gives null; numbers and bools are converted to text, e.g. true gives
/// "True", while objects and arrays fail conversion, are logged and give null.
/// </summary>
public static string GetStringValue(JsonObject obj, string valueName, IDiagnosticLog log)
{
try
{
    if (!obj.ContainsKey(valueName))
    {
        return null;
    }

    if (obj.GetNamedValue(valueName).ValueType == JsonValueType.Null)
    {
        return null;
    }

    return GetNamedValue<string>(obj, valueName);
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Warn(string.Format("Couldn't convert JSON value {0} to String. {1} {2}", valueName, obj, ex.ToString()));
    }
}

return null;
}

internal static int? GetNullableIntFromJson(JsonObject obj, string key, IDiagnosticLog log)
{
try
{
    // Missing keys, JSON nulls, non-numbers and a null obj all end as null; numbers round the same
    // way as in the long reader.
    var nullableInt = obj.GetNamedValue(key, null);
    if (nullableInt == null)
    {
        return null;
    }

    if (nullableInt.ValueType == JsonValueType.Null)
    {
        return null;
    }

    return (int)Convert.ChangeType(nullableInt.GetNumber(), typeof(int));
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Warn(string.Format("Couldn't convert JSON value {0} to String. {1} {2}", key, obj, ex.ToString()));
    }

    return null;
}
}

/// <summary>
/// Returns default(T) for a null object or a missing key, and otherwise converts the JSON value to
/// T with Convert.ChangeType, e.g. the number 3.5 read as int gives 4.
/// </summary>
public static T GetNamedValue<T>(this JsonObject obj, string valueName)
{
try
{
    var val = default(T);
    if (obj == null)
    {
        return val;
    }

    if (!obj.ContainsKey(valueName))
    {
        return val;
    }

    IJsonValue value = obj.GetNamedValue(valueName);

    switch (value.ValueType)
    {
        // A JSON null surfaces as ArgumentNullException, which TryGetNamedValue relies on to
        // return false.
        case JsonValueType.Null:
            throw new ArgumentNullException(valueName, "Value is null");
        case JsonValueType.Boolean:
            val = (T)Convert.ChangeType(value.GetBoolean(), typeof(T));
            break;
        case JsonValueType.Number:
            val = (T)Convert.ChangeType(value.GetNumber(), typeof(T));
            break;
        case JsonValueType.String:
            val = (T)Convert.ChangeType(value.GetString(), typeof(T));
            break;
        case JsonValueType.Array:
            val = (T)Convert.ChangeType(value.GetArray(), typeof(T));
            break;
        case JsonValueType.Object:
            val = (T)Convert.ChangeType(value.GetObject(), typeof(T));
            break;
        default:
            break;
    }

    return val;
}
catch (Exception ex)
{
    // Only exceptions whose exact type is System.Exception are wrapped with the value name; all
    // others are rethrown unchanged.
    if (ex.GetType().Equals(typeof(Exception)))
    {
        throw new ArgumentException(ex.Message, valueName, ex);
    }

    throw;
}
}

/// <summary>
/// A missing key gives an empty list; a non-string element stops the loop, is logged, and the
/// strings read before it are returned.
/// </summary>
internal static List<string> GetStringListFromJson(JsonObject obj, string key, IDiagnosticLog log)
{
var result = new List<string>();
try
{
    JsonArray array = obj.GetNamedArray(key, null);
    if (array == null)
    {
        return result;
    }

    foreach (IJsonValue val in array)
    {
        result.Add(val.GetString());
    }
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Error(ex.ToString());
    }
}

return result;
}

/// <summary>
/// Unlike the string version, a missing key gives null; each number is cast to int, dropping any
/// fraction, e.g. 2.9 gives 2.
/// </summary>
internal static List<int> GetIntListFromJson(JsonObject obj, string key, IDiagnosticLog log)
{
var result = new List<int>();
try
{
    JsonArray array = obj.GetNamedArray(key, null);
    if (array == null)
    {
        return null;
    }

    foreach (IJsonValue val in array)
    {
        result.Add((int)val.GetNumber());
    }
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Error(ex.ToString());
    }
}

return result;
}

/// <summary>
/// Returns true when root is an object whose keys are all integers forming 0..count-1, which tells
/// the parent to replace it with an array.
/// </summary>
private static bool ReplaceToArray(IJsonValue root)
{
if (root.ValueType != JsonValueType.Object)
{
    return false;
}

bool result = true;
var keys = new List<int>();
int intOut = 0;

JsonObject jsonObj = root.GetObject();

var keyList = new List<string>();
// The keys are copied first because the loop removes and re-adds entries in jsonObj.
keyList.AddRange(jsonObj.Keys);

foreach (string key in keyList)
{
    // Recursion works bottom up, so children are converted before this object's own keys are
    // checked; the indexes are sorted numerically so "10" comes after "2".
    if (ReplaceToArray(jsonObj[key]))
    {
        var array = new JsonArray();
        JsonObject jsonObj2 = jsonObj[key].GetObject();
        int[] myKeys = jsonObj2.Keys.Select(a => int.Parse(a)).ToArray();
        Array.Sort(myKeys);
        foreach (int k in myKeys)
        {
            array.Add(jsonObj2[k.ToString()]);
        }

        jsonObj.Remove(key);
        jsonObj.Add(key, array);
    }

    if (result)
    {
        if (int.TryParse(key, out intOut))
        {
            keys.Add(intOut);
        }
        else
        {
            result = false;
        }
    }
}

// With unique keys, a minimum of 0 and a maximum of count-1 mean the set is exactly 0..n-1, e.g.
// keys 0, 1 pass and keys 1, 2 fail; an empty object gives false.
return result && (keys.Count > 0 && keys.Min() == 0 && keys.Max() == keys.Count - 1);
}

/// <summary>
/// Walks the key path, creating objects as needed, and stores the leaf value typed from its text.
/// </summary>
private static void SetValue(
    JsonObject root,
    string[] key,
    string value,
    bool forceStringType)
{
if (key.Length == 0 || value == null)
{
    return;
}

if (key.Length == 1)
{
    // Unwraps "s(value)" to "value", since Substring(2, 8 - 3) keeps five characters, and forces a
    // string value.
    if (key[0].StartsWith("s(") && key[0].EndsWith(")"))
    {
        key[0] = key[0].Substring(2, key[0].Length - 3);
        forceStringType = true;
    }

    double iOut = 0;
    // en-US with NumberStyles.Number accepts thousands separators, e.g. "1,234.5" becomes 1234.5;
    // a non-finite result is not stored at all.
    if (double.TryParse(value, NumberStyles.Number, new CultureInfo("en-US"), out iOut) && !forceStringType)
    {
        // To prevent an exception thrown when value is NaN or Infinity
        if (!double.IsNaN(iOut) && !double.IsInfinity(iOut))
        {
            root.Add(key[0], JsonValue.CreateNumberValue(iOut));
        }
    }
    else
    {
        // The comparison ignores case, and bool.Parse also accepts any casing, so "TRUE" becomes
        // true.
        if ((value.ToLower() == "true" || value.ToLower() == "false") && !forceStringType)
        {
            root.Add(key[0], JsonValue.CreateBooleanValue(bool.Parse(value)));
        }
        else if (value.Contains("["))
        {
            // Any value containing '[' is parsed as a JSON array, e.g. "[]" becomes an empty
            // array; if that parse throws, DictionaryToJson drops the pair.
            root.Add(key[0], JsonArray.Parse(value));
        }
        else
        {
            // Values equal to the marker constants map to an empty string or to a JSON null.
            if (Constants.k_emptyJsonValue.Equals(value))
            {
                value = string.Empty;
            }
            if (Constants.k_nullJsonValue.Equals(value))
            {
                root.Add(key[0], JsonValue.CreateNullValue());
            }
            else
            {
                root.Add(key[0], JsonValue.CreateStringValue(value));
            }
        }
    }
}
else
{
    // An intermediate key that already holds a non-object makes GetObject throw, so the pair is
    // skipped.
    if (!root.ContainsKey(key[0]))
    {
        root.Add(key[0], new JsonObject());
    }

    SetValue(
        root[key[0]].GetObject(),
        key.Skip(1).ToArray(),
        value,
        forceStringType);
}
}

/// <summary>
/// Pretty-prints JSON one character at a time, tracking whether it is inside a string so that
/// brackets, commas and colons in text stay untouched, e.g. {"a":[1,2]} gives one item per line,
/// indented four spaces per level; existing whitespace is kept.
/// </summary>
public static string FormatJson(string str)
{
if (str == null)
{
    return string.Empty;
}

int indentation = 0;
bool quoteFlag = false;
var sb = new StringBuilder();

for (int i = 0; i < str.Length; i++)
{
    char ch = str[i];

    switch (ch)
    {
        case '[':
        case '{':
            sb.Append(ch);

            if (quoteFlag)
            {
                continue;
            }

            sb.AppendLine();

            // An empty {} becomes "{", a line of indent only, then "}".
            Enumerable.Range(0, ++indentation).ToList().ForEach(item => sb.Append(INDENT_STRING));

            continue;

        case ']':
        case '}':
            if (!quoteFlag)
            {
                sb.AppendLine();

                // More closing brackets than opening ones make the count negative, and
                // Enumerable.Range then throws.
                Enumerable.Range(0, --indentation).ToList().ForEach(item => sb.Append(INDENT_STRING));
            }

            sb.Append(ch);

            continue;

        case '"':
            sb.Append(ch);
            // A quote counts as escaped only after an odd number of backslashes, e.g. \" keeps the
            // string open while \\" closes it.
            bool escaped = false;
            int index = i;
            while (index > 0 && str[--index] == '\\')
            {
                escaped = !escaped;
            }

            if (escaped)
            {
                continue;
            }

            quoteFlag = !quoteFlag;

            continue;

        case ',':
            sb.Append(ch);

            if (quoteFlag)
            {
                continue;
            }

            sb.AppendLine();

            Enumerable.Range(0, indentation).ToList().ForEach(item => sb.Append(INDENT_STRING));

            continue;

        case ':':
            sb.Append(ch);

            if (quoteFlag)
            {
                continue;
            }

            sb.Append(" ");

            continue;

        default:
            sb.Append(ch);
            continue;
    }
}

return sb.ToString();
}

/// <summary>
/// The ToList().ForEach calls in FormatJson bind to List&lt;T&gt;.ForEach, because instance methods
/// win over extensions.
/// </summary>
public static void ForEach<T>(this IEnumerable<T> ie, Action<T> action)
{
    foreach (var i in ie)
    {
        action(i);
    }
}

/// <summary>
/// Blank or unparseable text gives null, and the parsed root is read as an object.
/// </summary>
internal static JsonObject GetJsonFromText(string responseData)
{
JsonValue result = null;
if (String.IsNullOrWhiteSpace(responseData))
{
    return null;
}

if (!JsonValue.TryParse(responseData, out result))
{
    return null;
}

return result.GetObject();
}

/// <summary>
/// Merges device id, device info, GDPR, CCPA, COPPA and SDK token fields for namespace ns, in that
/// order; ns must already exist in InstanceManager.Environemnt.
/// </summary>
internal static void GetStandardData(string ns, Dictionary<string, string> data)
{
data.Merge(InstanceManager.Environemnt[ns].DeviceId.AsUrlPost());
data.Merge(InstanceManager.Environemnt[ns].DeviceInfo.AsUrlPost(InstanceManager.Environemnt[ns].CoppaController.PlatformDisabledMsaid));
data.Merge(InstanceManager.Environemnt[ns].GDPRManager.AsUrlPost());
data.Merge(DraleRel.shared.Controllers._6._7.x.CcpaController.AsUrlPost(ns));
data.Merge(DraleRel.shared.Controllers._6._11.x.CoppaController.AsUrlPost(ns));
data.Merge(InstanceManager.Environemnt[ns].SdkTokenApiController.AsUrlPost());
}

/// <summary>
/// A non-array value gives an empty list, and non-string elements are skipped.
/// </summary>
internal static List<string> ExtractUrlsFromJsonArrayIntoList(IJsonValue jsonValue)
{
var result = new List<string>();
if (jsonValue.ValueType == JsonValueType.Array)
{
    JsonArray jsonArray = jsonValue.GetArray();
    if (jsonArray != null)
    {
        foreach (var val in jsonArray)
        {
            if (val.ValueType == JsonValueType.String)
            {
                result.Add(val.GetString());
            }
        }
    }
}

return result;
}

/// <summary>
/// Reads only the first ad's ad_markup expiry; unparseable text gives DateTime.MinValue, while
/// missing keys throw to the caller.
/// </summary>
internal static DateTime GetExpiry(string jsonText)
{
JsonObject jsonObj = GetJsonFromText(jsonText);

if (jsonObj == null)
{
    return DateTime.MinValue;
}

return jsonObj.GetNamedArray("ads")[0].GetObject().GetNamedObject("ad_markup").GetNamedNumber("expiry").ConvertLocalTimeFromTimestamp();
}

/// <summary>
/// Follows the same path as GetExpiry and returns the first ad's markup id, or an empty string for
/// unparseable text.
/// </summary>
internal static string GetEventId(string jsonText)
{
JsonObject jsonObj = GetJsonFromText(jsonText);

if (jsonObj == null)
{
    return string.Empty;
}

return jsonObj.GetNamedArray("ads")[0].GetObject().GetNamedObject("ad_markup").GetNamedString("id");
}

/// <summary>
/// Null text is logged and returns false; otherwise the result of JsonObject.TryParse is returned,
/// and exceptions are logged and give false.
/// </summary>
internal static bool TryToParseJson(string text, out JsonObject result, IDiagnosticLog log = null)
{
result = null;

try
{
    if (text == null)
    {
        var msg = "Can't parse null Json!";
        if (log != null)
        {
            log.Error(msg);
        }

        return false;
    }

    return JsonObject.TryParse(text, out result);
}
catch (Exception ex)
{
    if (log != null)
    {
        log.Error(ex.ToString());
    }

    return false;
}
}

/// <summary>
/// Allows whitespace around the colon, e.g. app_id" : "abc" gives "abc" in group 1.
/// </summary>
static Regex s_advertiserIdRegex = new Regex("app_id\"\\s*:\\s*\"([^\"]*)\"");
}
}
