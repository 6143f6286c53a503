// Stand-in for the Unity engine (UnityEngine.JSONSerializeModule): JsonUtility with Unity's rules (serialized fields only, enums as numbers, no properties or dictionaries).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            var type = obj.GetType();
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, SkipValidation = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || obj is IList)
                {
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                }
                else
                {
                    WriteObject(writer, obj, type, 0);
                }
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            var result = SerializedFields.NewInstance(type);
            ReadInto(json, result);
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException(nameof(objectToOverwrite));
            }
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }
            ReadInto(json, objectToOverwrite);
        }

        private static void ReadInto(string json, object target)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message);
            }
            using (document)
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                ReadObject(document.RootElement, target, 0);
            }
        }

        // ---- writing ----

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            if (depth <= MaxDepth)
            {
                foreach (var field in SerializedFields.For(type))
                {
                    writer.WritePropertyName(field.Name);
                    WriteValue(writer, field.GetValue(obj), field.FieldType, depth + 1);
                }
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                WriteFloat(writer, (float)value);
            }
            else if (type == typeof(double))
            {
                WriteDouble(writer, (double)value);
            }
            else if (type == typeof(ulong))
            {
                writer.WriteNumberValue((ulong)value);
            }
            else if (type.IsEnum || type.IsPrimitive)
            {
                writer.WriteNumberValue(type == typeof(char) ? (char)value : Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (type == typeof(Rect))
            {
                var rect = (Rect)value;
                writer.WriteStartObject();
                writer.WritePropertyName("x");
                WriteFloat(writer, rect.x);
                writer.WritePropertyName("y");
                WriteFloat(writer, rect.y);
                writer.WritePropertyName("width");
                WriteFloat(writer, rect.width);
                writer.WritePropertyName("height");
                WriteFloat(writer, rect.height);
                writer.WriteEndObject();
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                writer.WriteStartObject();
                writer.WriteNumber("instanceID", value is Object unityObject && unityObject ? unityObject.GetInstanceID() : 0);
                writer.WriteEndObject();
            }
            else if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                writer.WriteStartArray();
                if (value != null && depth <= MaxDepth)
                {
                    foreach (var item in (IEnumerable)value)
                    {
                        WriteValue(writer, item, element, depth + 1);
                    }
                }
                writer.WriteEndArray();
            }
            else
            {
                WriteObject(writer, value ?? SerializedFields.NewInstance(type), type, depth);
            }
        }

        private static void WriteFloat(Utf8JsonWriter writer, float value)
        {
            if (float.IsFinite(value))
            {
                writer.WriteNumberValue(value);
            }
            else
            {
                writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static void WriteDouble(Utf8JsonWriter writer, double value)
        {
            if (double.IsFinite(value))
            {
                writer.WriteNumberValue(value);
            }
            else
            {
                writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
            }
        }

        // ---- reading ----

        private static void ReadObject(JsonElement element, object target, int depth)
        {
            if (depth > MaxDepth)
            {
                return;
            }
            foreach (var field in SerializedFields.For(target.GetType()))
            {
                if (!element.TryGetProperty(field.Name, out var property))
                {
                    continue;
                }
                if (ReadValue(property, field.FieldType, field.GetValue(target), depth + 1, out var value))
                {
                    field.SetValue(target, value);
                }
            }
        }

        /// <summary>Reads a value of the field's type; false leaves the field as it is (a mismatched or unresolvable value).</summary>
        private static bool ReadValue(JsonElement element, Type type, object existing, int depth, out object value)
        {
            value = null;
            var kind = element.ValueKind;
            if (type == typeof(string))
            {
                value = kind == JsonValueKind.String ? element.GetString() : kind == JsonValueKind.Null ? null : element.GetRawText();
                return true;
            }
            if (type == typeof(bool))
            {
                if (kind == JsonValueKind.True || kind == JsonValueKind.False)
                {
                    value = kind == JsonValueKind.True;
                    return true;
                }
                if (kind == JsonValueKind.Number)
                {
                    value = element.GetDouble() != 0d;
                    return true;
                }
                return false;
            }
            if (type.IsEnum || type.IsPrimitive)
            {
                return ReadNumber(element, type, out value);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return false;
            }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var elementType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                if (kind == JsonValueKind.Array)
                {
                    foreach (var item in element.EnumerateArray())
                    {
                        items.Add(ReadValue(item, elementType, null, depth + 1, out var itemValue) ? itemValue : Default(elementType));
                    }
                }
                else if (kind != JsonValueKind.Null)
                {
                    return false;
                }
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(elementType, items.Count);
                    for (var i = 0; i < items.Count; i++)
                    {
                        array.SetValue(items[i], i);
                    }
                    value = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in items)
                    {
                        list.Add(item);
                    }
                    value = list;
                }
                return true;
            }
            if (kind != JsonValueKind.Object)
            {
                return false;
            }
            if (type == typeof(Rect))
            {
                var rect = existing is Rect old ? old : default;
                float Part(string name, float fallback) =>
                    element.TryGetProperty(name, out var part) && ReadNumber(part, typeof(float), out var number) ? (float)number : fallback;
                value = new Rect(Part("x", rect.x), Part("y", rect.y), Part("width", rect.width), Part("height", rect.height));
                return true;
            }
            var target = existing ?? SerializedFields.NewInstance(type);
            ReadObject(element, target, depth);
            value = target;
            return true;
        }

        private static object Default(Type type)
        {
            if (type == typeof(string))
            {
                return "";
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        private static bool ReadNumber(JsonElement element, Type type, out object value)
        {
            value = null;
            double number;
            string text;
            if (element.ValueKind == JsonValueKind.Number)
            {
                text = element.GetRawText();
                number = element.GetDouble();
            }
            else if (element.ValueKind == JsonValueKind.String)
            {
                text = element.GetString();
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    if (type.IsEnum && Enum.TryParse(type, text, true, out var named))
                    {
                        value = named;
                        return true;
                    }
                    return false;
                }
            }
            else if (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False)
            {
                text = element.ValueKind == JsonValueKind.True ? "1" : "0";
                number = element.ValueKind == JsonValueKind.True ? 1d : 0d;
            }
            else
            {
                return false;
            }
            var target = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
            object converted;
            if (target == typeof(float))
            {
                converted = (float)number;
            }
            else if (target == typeof(double))
            {
                converted = number;
            }
            else if (target == typeof(ulong))
            {
                converted = ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u) ? u : (ulong)number;
            }
            else if (target == typeof(long))
            {
                converted = long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (long)number;
            }
            else if (target == typeof(char))
            {
                converted = (char)(int)number;
            }
            else
            {
                try
                {
                    converted = Convert.ChangeType(Math.Truncate(number), target, CultureInfo.InvariantCulture);
                }
                catch (OverflowException)
                {
                    return false;
                }
            }
            value = type.IsEnum ? Enum.ToObject(type, converted) : converted;
            return true;
        }
    }
}
