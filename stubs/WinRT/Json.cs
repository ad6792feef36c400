// Stand-in for the Windows Runtime's Windows.Data.Json (the host platform, which does not run
// here): a JSON tree that parses and writes through System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Windows.Data.Json
{
    public enum JsonValueType
    {
        Null,
        Boolean,
        Number,
        String,
        Array,
        Object
    }

    public interface IJsonValue
    {
        JsonValueType ValueType { get; }

        string Stringify();

        string GetString();

        double GetNumber();

        JsonObject GetObject();
    }

    /// <summary>
    /// A value of any type. Parsed values are JsonValues, objects and arrays included, so an
    /// array's elements can be read as JsonValue whatever they hold.
    /// </summary>
    public sealed class JsonValue : IJsonValue
    {
        private readonly object mValue;

        private JsonValue(JsonValueType type, object value)
        {
            ValueType = type;
            mValue = value;
        }

        public JsonValueType ValueType { get; private set; }

        public static JsonValue CreateStringValue(string input)
        {
            return new JsonValue(JsonValueType.String, input);
        }

        public static JsonValue CreateNumberValue(double input)
        {
            return new JsonValue(JsonValueType.Number, input);
        }

        public static JsonValue Parse(string input)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(input))
                {
                    return FromElement(doc.RootElement);
                }
            }
            catch (JsonException e)
            {
                throw new FormatException("Invalid JSON: " + e.Message, e);
            }
        }

        public static bool TryParse(string input, out JsonValue result)
        {
            try
            {
                result = Parse(input);
                return true;
            }
            catch (FormatException)
            {
                result = null;
                return false;
            }
        }

        internal static JsonValue FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    JsonObject obj = new JsonObject();
                    foreach (JsonProperty property in element.EnumerateObject()) obj[property.Name] = FromElement(property.Value);
                    return new JsonValue(JsonValueType.Object, obj);
                case JsonValueKind.Array:
                    JsonArray array = new JsonArray();
                    foreach (JsonElement item in element.EnumerateArray()) array.Add(FromElement(item));
                    return new JsonValue(JsonValueType.Array, array);
                case JsonValueKind.String:
                    return CreateStringValue(element.GetString());
                case JsonValueKind.Number:
                    return CreateNumberValue(element.GetDouble());
                case JsonValueKind.True:
                case JsonValueKind.False:
                    // Booleans and nulls are kept and written back out, but this stub has no
                    // GetBoolean, CreateBooleanValue or CreateNullValue, all of which the Windows
                    // JsonValue provides.
                    return new JsonValue(JsonValueType.Boolean, element.GetBoolean());
                default:
                    return new JsonValue(JsonValueType.Null, null);
            }
        }

        public string GetString()
        {
            return (string)As(JsonValueType.String);
        }

        public double GetNumber()
        {
            return (double)As(JsonValueType.Number);
        }

        public JsonArray GetArray()
        {
            return (JsonArray)As(JsonValueType.Array);
        }

        public JsonObject GetObject()
        {
            return (JsonObject)As(JsonValueType.Object);
        }

        private object As(JsonValueType type)
        {
            if (ValueType != type) throw new InvalidOperationException("The JSON value is " + ValueType + ", not " + type + ".");
            return mValue;
        }

        public string Stringify()
        {
            return JsonWriting.Write(this);
        }

        internal void WriteTo(Utf8JsonWriter writer)
        {
            switch (ValueType)
            {
                case JsonValueType.Object: ((JsonObject)mValue).WriteTo(writer); break;
                case JsonValueType.Array: ((JsonArray)mValue).WriteTo(writer); break;
                case JsonValueType.String: writer.WriteStringValue((string)mValue); break;
                case JsonValueType.Number: writer.WriteNumberValue((double)mValue); break;
                case JsonValueType.Boolean: writer.WriteBooleanValue((bool)mValue); break;
                default: writer.WriteNullValue(); break;
            }
        }
    }

    /// <summary>
    /// Unlike the Windows JsonObject, which implements IDictionary&lt;string, IJsonValue&gt;, this
    /// stub offers only the indexer, Keys, Add, ContainsKey and TryGetValue. It has no Count, no
    /// Remove and no enumeration of name and value pairs.
    /// </summary>
    public sealed class JsonObject : IJsonValue
    {
        private readonly Dictionary<string, IJsonValue> mValues = new Dictionary<string, IJsonValue>();

        public JsonValueType ValueType { get { return JsonValueType.Object; } }

        public static JsonObject Parse(string input)
        {
            return JsonValue.Parse(input).GetObject();
        }

        public IJsonValue GetNamedValue(string name)
        {
            IJsonValue value;
            if (!mValues.TryGetValue(name, out value)) throw new KeyNotFoundException("No JSON value named " + name + ".");
            return value;
        }

        public void SetNamedValue(string name, IJsonValue value)
        {
            mValues[name] = value;
        }

        /// <summary>
        /// Throws on a missing name and on a value that is not a string.
        /// </summary>
        public string GetNamedString(string name)
        {
            return GetNamedValue(name).GetString();
        }

        public JsonObject GetNamedObject(string name)
        {
            return GetNamedValue(name).GetObject();
        }

        public double GetNamedNumber(string name, double defaultValue)
        {
            IJsonValue value;
            return mValues.TryGetValue(name, out value) && value.ValueType == JsonValueType.Number ? value.GetNumber() : defaultValue;
        }

        public string Stringify()
        {
            return JsonWriting.Write(this);
        }

        internal void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            foreach (KeyValuePair<string, IJsonValue> pair in mValues)
            {
                writer.WritePropertyName(pair.Key);
                JsonWriting.WriteValue(writer, pair.Value);
            }
            writer.WriteEndObject();
        }

        public string GetString() { return NotA(JsonValueType.String).GetString(); }
        public double GetNumber() { return NotA(JsonValueType.Number).GetNumber(); }
        public JsonObject GetObject() { return this; }

        private IJsonValue NotA(JsonValueType type)
        {
            throw new InvalidOperationException("The JSON value is Object, not " + type + ".");
        }

        public IJsonValue this[string key] { get { return GetNamedValue(key); } set { mValues[key] = value; } }
        public ICollection<string> Keys { get { return mValues.Keys; } }
        public void Add(string key, IJsonValue value) { mValues.Add(key, value); }
        public bool ContainsKey(string key) { return mValues.ContainsKey(key); }
        public bool TryGetValue(string key, out IJsonValue value) { return mValues.TryGetValue(key, out value); }
    }

    /// <summary>
    /// Unlike the Windows JsonArray, which implements IList&lt;IJsonValue&gt;, this stub can only
    /// be added to and enumerated. It has no indexer, no Count and no typed getters such as
    /// GetObjectAt.
    /// </summary>
    public sealed class JsonArray : IJsonValue, IEnumerable<IJsonValue>
    {
        private readonly List<IJsonValue> mValues = new List<IJsonValue>();

        public JsonValueType ValueType { get { return JsonValueType.Array; } }

        public string Stringify()
        {
            return JsonWriting.Write(this);
        }

        internal void WriteTo(Utf8JsonWriter writer)
        {
            writer.WriteStartArray();
            foreach (IJsonValue value in mValues) JsonWriting.WriteValue(writer, value);
            writer.WriteEndArray();
        }

        public string GetString() { throw new InvalidOperationException("The JSON value is Array, not String."); }
        public double GetNumber() { throw new InvalidOperationException("The JSON value is Array, not Number."); }
        public JsonObject GetObject() { throw new InvalidOperationException("The JSON value is Array, not Object."); }

        public void Add(IJsonValue item) { mValues.Add(item); }
        public IEnumerator<IJsonValue> GetEnumerator() { return mValues.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    internal static class JsonWriting
    {
        internal static string Write(IJsonValue value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream))
                {
                    WriteValue(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        internal static void WriteValue(Utf8JsonWriter writer, IJsonValue value)
        {
            if (value is JsonObject) ((JsonObject)value).WriteTo(writer);
            else if (value is JsonArray) ((JsonArray)value).WriteTo(writer);
            else if (value is JsonValue) ((JsonValue)value).WriteTo(writer);
            else writer.WriteNullValue();
        }
    }
}
