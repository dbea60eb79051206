/*
 * Converts tool arguments that may arrive as Newtonsoft tokens, System.Text.Json elements or
 * arbitrary objects into Newtonsoft JArray or JObject values. OptionalArray and OptionalObject
 * test the input type in a fixed order, return null for null or JSON null, and throw an
 * ArgumentException naming the parameter for any other shape; RequiredArray builds on
 * OptionalArray. For anything else they serialize through FromObject, whose write-only converter
 * re-parses any embedded JsonElement so mixed object graphs convert too.
 */
using System;
using System.Text.Json;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace RvtMcp.Server;

/// <summary>
/// Converts SDK argument input into the Newtonsoft.Json model. The
/// MCP SDK may expose nested values as System.Text.Json elements, while the
/// automation handlers consistently use Newtonsoft.Json.Linq.
/// </summary>
internal static class McpJsonInput
{
    /// <summary>
    /// Write-only converter: reading into a JsonElement is refused, so it is meant for serializing
    /// into Newtonsoft tokens only.
    /// </summary>
    internal sealed class JsonElementConverter : JsonConverter<JsonElement>
    {
        public override bool CanRead => false;

        public override void WriteJson(
            JsonWriter writer,
            JsonElement value,
            JsonSerializer serializer)
        {
            // Undefined, the kind of a default JsonElement, is written as null instead of reaching
            // GetRawText.
            if (value.ValueKind == JsonValueKind.Undefined
                || value.ValueKind == JsonValueKind.Null)
            {
                writer.WriteNull();
                return;
            }

            // Round-trips through raw JSON text, so nested objects and arrays become ordinary
            // Newtonsoft tokens.
            JToken.Parse(value.GetRawText()).WriteTo(writer);
        }

        public override JsonElement ReadJson(
            JsonReader reader,
            Type objectType,
            JsonElement existingValue,
            bool hasExistingValue,
            JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Creates a fresh serializer on every call so the converter is never added to a shared default
    /// instance.
    /// </summary>
    public static JToken FromObject(object? value)
    {
        var serializer = JsonSerializer.CreateDefault();
        serializer.Converters.Add(new JsonElementConverter());
        return JToken.FromObject(value, serializer);
    }

    public static JArray RequiredArray(object? value, string parameterName)
    {
        var array = OptionalArray(value, parameterName);
        if (array is null)
        {
            throw new ArgumentException(
                parameterName + " must be a JSON array.");
        }

        return array;
    }

    /// <summary>
    /// Input that is already a JArray or an array token is returned as the same instance, so
    /// changes to the result reach the caller's token; a JsonElement array is parsed into a new,
    /// independent JArray.
    /// </summary>
    public static JArray? OptionalArray(object? value, string parameterName)
    {
        if (value is null)
        {
            return null;
        }

        if (value is JArray jArray)
        {
            return jArray;
        }

        if (value is JToken jToken)
        {
            if (jToken.Type == JTokenType.Null)
            {
                return null;
            }

            if (jToken.Type == JTokenType.Array)
            {
                return (JArray)jToken;
            }

            throw new ArgumentException(
                parameterName + " must be a JSON array when supplied.");
        }

        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Null
                || element.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }

            if (element.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException(
                    parameterName + " must be a JSON array when supplied.");
            }

            return JArray.Parse(element.GetRawText());
        }

        // Checked before the generic fallback so a string holding JSON text is rejected with its
        // own message and never parsed.
        if (value is string)
        {
            throw new ArgumentException(
                parameterName + " must be a JSON array, not a string.");
        }

        // Any other object is serialized, for example a List<int> of 1 and 2 becomes [1,2]; a
        // scalar or object result is rejected.
        var converted = FromObject(value);
        if (converted.Type == JTokenType.Array)
        {
            return (JArray)converted;
        }

        throw new ArgumentException(
            parameterName + " must be a JSON array when supplied.");
    }

    /// <summary>
    /// Mirrors OptionalArray for objects, with the same check order and the same sharing of
    /// existing JObject instances.
    /// </summary>
    public static JObject? OptionalObject(object? value, string parameterName)
    {
        if (value is null)
        {
            return null;
        }

        if (value is JObject jObject)
        {
            return jObject;
        }

        if (value is JToken jToken)
        {
            if (jToken.Type == JTokenType.Null)
            {
                return null;
            }

            if (jToken.Type == JTokenType.Object)
            {
                return (JObject)jToken;
            }

            throw new ArgumentException(
                parameterName + " must be a JSON object when supplied.");
        }

        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Null
                || element.ValueKind == JsonValueKind.Undefined)
            {
                return null;
            }

            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new ArgumentException(
                    parameterName + " must be a JSON object when supplied.");
            }

            return JObject.Parse(element.GetRawText());
        }

        if (value is string)
        {
            throw new ArgumentException(
                parameterName + " must be a JSON object, not a string.");
        }

        var converted = FromObject(value);
        if (converted.Type == JTokenType.Object)
        {
            return (JObject)converted;
        }

        throw new ArgumentException(
            parameterName + " must be a JSON object when supplied.");
    }
}
