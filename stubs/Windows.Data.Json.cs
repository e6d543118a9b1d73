// Stand-in for Windows.Data.Json on System.Text.Json, for running the SDK off Windows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType { Null = 0, Boolean = 1, Number = 2, String = 3, Array = 4, Object = 5 }

    public interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string Stringify();
        string GetString();
        double GetNumber();
        bool GetBoolean();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    internal static class JsonCore
    {
        private static readonly JsonDocumentOptions Options = new JsonDocumentOptions { MaxDepth = 1000 };

        internal static IJsonValue Parse(string input)
        {
            if (input == null) throw new ArgumentNullException(nameof(input));
            try
            {
                using (var doc = JsonDocument.Parse(input, Options)) return Convert(doc.RootElement);
            }
            catch (JsonException e)
            {
                throw new FormatException("Invalid JSON string.", e);
            }
        }

        private static IJsonValue Convert(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var p in e.EnumerateObject()) obj[p.Name] = Convert(p.Value);
                    return obj;
                case JsonValueKind.Array:
                    var arr = new JsonArray();
                    foreach (var item in e.EnumerateArray()) arr.Add(Convert(item));
                    return arr;
                case JsonValueKind.String: return JsonValue.CreateStringValue(e.GetString());
                case JsonValueKind.Number: return JsonValue.CreateNumberValue(e.GetDouble());
                case JsonValueKind.True: return JsonValue.CreateBooleanValue(true);
                case JsonValueKind.False: return JsonValue.CreateBooleanValue(false);
                default: return JsonValue.CreateNullValue();
            }
        }

        internal static string Stringify(IJsonValue value)
        {
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Encoder = global::System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
                    Write(w, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        private static void Write(Utf8JsonWriter w, IJsonValue value)
        {
            if (value == null) { w.WriteNullValue(); return; }
            switch (value.ValueType)
            {
                case JsonValueType.Object:
                    w.WriteStartObject();
                    foreach (var p in value.GetObject()) { w.WritePropertyName(p.Key); Write(w, p.Value); }
                    w.WriteEndObject();
                    break;
                case JsonValueType.Array:
                    w.WriteStartArray();
                    foreach (var item in value.GetArray()) Write(w, item);
                    w.WriteEndArray();
                    break;
                case JsonValueType.String: w.WriteStringValue(value.GetString()); break;
                case JsonValueType.Number:
                    double d = value.GetNumber();
                    if (double.IsNaN(d) || double.IsInfinity(d)) w.WriteNullValue();
                    else w.WriteRawValue(d.ToString("R", CultureInfo.InvariantCulture), true);
                    break;
                case JsonValueType.Boolean: w.WriteBooleanValue(value.GetBoolean()); break;
                default: w.WriteNullValue(); break;
            }
        }

        internal static Exception WrongType(JsonValueType actual, JsonValueType wanted) =>
            new InvalidOperationException("JSON value is " + actual + ", not " + wanted + ".");
    }

    public sealed class JsonValue : IJsonValue
    {
        private readonly JsonValueType type;
        private readonly string text;
        private readonly double number;
        private readonly bool flag;

        private JsonValue(JsonValueType type, string text, double number, bool flag)
        {
            this.type = type; this.text = text; this.number = number; this.flag = flag;
        }

        public JsonValueType ValueType => type;

        public static JsonValue CreateStringValue(string input) => new JsonValue(JsonValueType.String, input ?? string.Empty, 0, false);
        public static JsonValue CreateNumberValue(double input) => new JsonValue(JsonValueType.Number, null, input, false);
        public static JsonValue CreateBooleanValue(bool input) => new JsonValue(JsonValueType.Boolean, null, 0, input);
        public static JsonValue CreateNullValue() => new JsonValue(JsonValueType.Null, null, 0, false);

        public static JsonValue Parse(string input)
        {
            IJsonValue v = JsonCore.Parse(input);
            if (v is JsonValue jv) return jv;
            // Objects and arrays are wrapped so that Parse can return a JsonValue for any JSON text.
            return new JsonValue(v.ValueType, null, 0, false) { inner = v };
        }

        public static bool TryParse(string input, out JsonValue result)
        {
            try { result = Parse(input); return true; }
            catch (Exception) { result = null; return false; }
        }

        private IJsonValue inner;

        public string GetString() { if (type != JsonValueType.String) throw JsonCore.WrongType(type, JsonValueType.String); return text; }
        public double GetNumber() { if (type != JsonValueType.Number) throw JsonCore.WrongType(type, JsonValueType.Number); return number; }
        public bool GetBoolean() { if (type != JsonValueType.Boolean) throw JsonCore.WrongType(type, JsonValueType.Boolean); return flag; }
        public JsonArray GetArray() { if (type != JsonValueType.Array) throw JsonCore.WrongType(type, JsonValueType.Array); return inner.GetArray(); }
        public JsonObject GetObject() { if (type != JsonValueType.Object) throw JsonCore.WrongType(type, JsonValueType.Object); return inner.GetObject(); }

        public string Stringify() => inner != null ? inner.Stringify() : JsonCore.Stringify(this);
        public override string ToString() => Stringify();
    }

    public sealed class JsonObject : IJsonValue, IDictionary<string, IJsonValue>
    {
        private readonly Dictionary<string, IJsonValue> map = new Dictionary<string, IJsonValue>();

        public JsonValueType ValueType => JsonValueType.Object;

        public static JsonObject Parse(string input)
        {
            IJsonValue v = JsonCore.Parse(input);
            if (v.ValueType != JsonValueType.Object) throw new FormatException("JSON text is not an object.");
            return v.GetObject();
        }

        public static bool TryParse(string input, out JsonObject result)
        {
            try { result = Parse(input); return true; }
            catch (Exception) { result = null; return false; }
        }

        public IJsonValue GetNamedValue(string name)
        {
            if (!map.TryGetValue(name, out IJsonValue v)) throw new KeyNotFoundException("No JSON value named '" + name + "'.");
            return v;
        }

        public IJsonValue GetNamedValue(string name, JsonValue defaultValue) => map.TryGetValue(name, out IJsonValue v) ? v : defaultValue;

        public void SetNamedValue(string name, IJsonValue value) { map[name] = value; }

        public JsonObject GetNamedObject(string name) => GetNamedValue(name).GetObject();
        public JsonObject GetNamedObject(string name, JsonObject defaultValue) => map.TryGetValue(name, out IJsonValue v) ? v.GetObject() : defaultValue;
        public JsonArray GetNamedArray(string name) => GetNamedValue(name).GetArray();
        public JsonArray GetNamedArray(string name, JsonArray defaultValue) => map.TryGetValue(name, out IJsonValue v) ? v.GetArray() : defaultValue;
        public string GetNamedString(string name) => GetNamedValue(name).GetString();
        public string GetNamedString(string name, string defaultValue) => map.TryGetValue(name, out IJsonValue v) ? v.GetString() : defaultValue;
        public double GetNamedNumber(string name) => GetNamedValue(name).GetNumber();
        public double GetNamedNumber(string name, double defaultValue) => map.TryGetValue(name, out IJsonValue v) ? v.GetNumber() : defaultValue;
        public bool GetNamedBoolean(string name) => GetNamedValue(name).GetBoolean();
        public bool GetNamedBoolean(string name, bool defaultValue) => map.TryGetValue(name, out IJsonValue v) ? v.GetBoolean() : defaultValue;

        public string GetString() => throw JsonCore.WrongType(JsonValueType.Object, JsonValueType.String);
        public double GetNumber() => throw JsonCore.WrongType(JsonValueType.Object, JsonValueType.Number);
        public bool GetBoolean() => throw JsonCore.WrongType(JsonValueType.Object, JsonValueType.Boolean);
        public JsonArray GetArray() => throw JsonCore.WrongType(JsonValueType.Object, JsonValueType.Array);
        public JsonObject GetObject() => this;

        public string Stringify() => JsonCore.Stringify(this);
        public override string ToString() => Stringify();

        public IJsonValue this[string key]
        {
            get { if (!map.TryGetValue(key, out IJsonValue v)) throw new KeyNotFoundException("No JSON value named '" + key + "'."); return v; }
            set { map[key] = value; }
        }

        public ICollection<string> Keys => map.Keys;
        public ICollection<IJsonValue> Values => map.Values;
        public int Count => map.Count;
        public bool IsReadOnly => false;
        public void Add(string key, IJsonValue value) => map.Add(key, value);
        public void Add(KeyValuePair<string, IJsonValue> item) => map.Add(item.Key, item.Value);
        public void Clear() => map.Clear();
        public bool Contains(KeyValuePair<string, IJsonValue> item) => ((ICollection<KeyValuePair<string, IJsonValue>>)map).Contains(item);
        public bool ContainsKey(string key) => map.ContainsKey(key);
        public void CopyTo(KeyValuePair<string, IJsonValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, IJsonValue>>)map).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, IJsonValue>> GetEnumerator() => map.GetEnumerator();
        public bool Remove(string key) => map.Remove(key);
        public bool Remove(KeyValuePair<string, IJsonValue> item) => ((ICollection<KeyValuePair<string, IJsonValue>>)map).Remove(item);
        public bool TryGetValue(string key, out IJsonValue value) => map.TryGetValue(key, out value);
        IEnumerator IEnumerable.GetEnumerator() => map.GetEnumerator();
    }

    public sealed class JsonArray : IJsonValue, IList<IJsonValue>
    {
        private readonly List<IJsonValue> list = new List<IJsonValue>();

        public JsonValueType ValueType => JsonValueType.Array;

        public static JsonArray Parse(string input)
        {
            IJsonValue v = JsonCore.Parse(input);
            if (v.ValueType != JsonValueType.Array) throw new FormatException("JSON text is not an array.");
            return v.GetArray();
        }

        public static bool TryParse(string input, out JsonArray result)
        {
            try { result = Parse(input); return true; }
            catch (Exception) { result = null; return false; }
        }

        /// <summary>
        /// Of the indexed getters, only GetObjectAt exists in this stub, while the Windows
        /// JsonArray also has GetArrayAt, GetStringAt, GetNumberAt and GetBooleanAt.
        /// </summary>
        public JsonObject GetObjectAt(uint index) => list[(int)index].GetObject();

        public string GetString() => throw JsonCore.WrongType(JsonValueType.Array, JsonValueType.String);
        public double GetNumber() => throw JsonCore.WrongType(JsonValueType.Array, JsonValueType.Number);
        public bool GetBoolean() => throw JsonCore.WrongType(JsonValueType.Array, JsonValueType.Boolean);
        public JsonArray GetArray() => this;
        public JsonObject GetObject() => throw JsonCore.WrongType(JsonValueType.Array, JsonValueType.Object);

        public string Stringify() => JsonCore.Stringify(this);
        public override string ToString() => Stringify();

        public IJsonValue this[int index] { get => list[index]; set => list[index] = value; }
        public int Count => list.Count;
        public bool IsReadOnly => false;
        public void Add(IJsonValue item) => list.Add(item);
        public void Clear() => list.Clear();
        public bool Contains(IJsonValue item) => list.Contains(item);
        public void CopyTo(IJsonValue[] array, int arrayIndex) => list.CopyTo(array, arrayIndex);
        public IEnumerator<IJsonValue> GetEnumerator() => list.GetEnumerator();
        public int IndexOf(IJsonValue item) => list.IndexOf(item);
        public void Insert(int index, IJsonValue item) => list.Insert(index, item);
        public bool Remove(IJsonValue item) => list.Remove(item);
        public void RemoveAt(int index) => list.RemoveAt(index);
        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
    }
}
