// Stand-in for the maker's Think.Json library (not to be had): SimpleJson, JsonObject, JsonArray and the
// attributes that src uses. System.Text.Json does the parsing and the writing of JSON text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;

namespace Think.Json
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class JsonObjectAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonMemberAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class JsonIgnoreAttribute : Attribute
    {
    }

    public class JsonArray : List<object>
    {
    }

    public class JsonObject : DynamicObject, IDictionary<string, object>
    {
        private readonly Dictionary<string, object> _members = new Dictionary<string, object>();

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            _members.TryGetValue(binder.Name, out result);
            return true;
        }

        public object this[string key] { get => _members[key]; set => _members[key] = value; }
        public ICollection<string> Keys => _members.Keys;
        public ICollection<object> Values => _members.Values;
        public int Count => _members.Count;
        public bool IsReadOnly => false;
        public void Add(string key, object value) => _members.Add(key, value);
        public void Add(KeyValuePair<string, object> item) => _members.Add(item.Key, item.Value);
        public bool ContainsKey(string key) => _members.ContainsKey(key);
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_members).Contains(item);
        public bool Remove(string key) => _members.Remove(key);
        public bool Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_members).Remove(item);
        public bool TryGetValue(string key, out object value) => _members.TryGetValue(key, out value);
        public void Clear() => _members.Clear();
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_members).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _members.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _members.GetEnumerator();
        public override string ToString() => SimpleJson.SerializeObject(this);
    }

    public static class SimpleJson
    {
        public static object DeserializeObject(string json)
        {
            try
            {
                using (var document = JsonDocument.Parse(json))
                {
                    return Read(document.RootElement);
                }
            }
            catch (JsonException ex)
            {
                throw new SerializationException("Invalid JSON string: " + ex.Message, ex);
            }
        }

        public static string SerializeObject(object value)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                {
                    Write(writer, value);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static object Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var property in element.EnumerateObject())
                        obj[property.Name] = Read(property.Value);
                    return obj;
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    array.AddRange(element.EnumerateArray().Select(Read));
                    return array;
                case JsonValueKind.String:
                    return element.GetString();
                case JsonValueKind.Number:
                    return element.TryGetInt64(out var number) ? (object)number : element.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }

        private static void Write(Utf8JsonWriter writer, object value)
        {
            switch (value)
            {
                case null:
                    writer.WriteNullValue();
                    return;
                case string s:
                    writer.WriteStringValue(s);
                    return;
                case bool b:
                    writer.WriteBooleanValue(b);
                    return;
                case Enum e:
                    writer.WriteNumberValue(Convert.ToInt64(e));
                    return;
                case Guid g:
                    writer.WriteStringValue(g.ToString());
                    return;
                case DateTime d:
                    writer.WriteStringValue(d.ToString("o", CultureInfo.InvariantCulture));
                    return;
                case float or double:
                    writer.WriteNumberValue(Convert.ToDouble(value));
                    return;
                case decimal m:
                    writer.WriteNumberValue(m);
                    return;
                case IConvertible n when value.GetType().IsPrimitive:
                    writer.WriteNumberValue(n.ToDecimal(CultureInfo.InvariantCulture));
                    return;
                case IDictionary<string, object> dictionary:
                    writer.WriteStartObject();
                    foreach (var pair in dictionary)
                    {
                        writer.WritePropertyName(pair.Key);
                        Write(writer, pair.Value);
                    }
                    writer.WriteEndObject();
                    return;
                case IEnumerable items:
                    writer.WriteStartArray();
                    foreach (var item in items)
                        Write(writer, item);
                    writer.WriteEndArray();
                    return;
            }

            writer.WriteStartObject();
            foreach (var property in value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || property.IsDefined(typeof(JsonIgnoreAttribute), true))
                    continue;
                writer.WritePropertyName(property.GetCustomAttribute<JsonMemberAttribute>(true)?.Name ?? property.Name);
                Write(writer, property.GetValue(value));
            }
            writer.WriteEndObject();
        }
    }
}
