/*
 * Builds a compact JSON Schema string from a .NET type by reflection, for structured-output
 * requests. Generate starts a recursive walk in CreateSchema. That walk maps a fixed set of scalar
 * types directly, treats string-keyed dictionaries as open objects and generic enumerables as
 * arrays, and otherwise emits a closed object whose readable public properties are all required. A
 * set of the types currently being expanded is shared through the recursion, so a type that
 * reaches itself is rejected instead of recursing without end. Two helpers find a dictionary's
 * value type or an enumerable's element type from the type's interfaces or from the type itself.
 */
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace ImageSystem.AIProvider.Providers;

/// <summary>
/// Generates a predictable subset of JSON Schema for AI providers' structured-output APIs.
/// Public serializable properties are required; callers must make optional structured-output
/// fields nullable so every property is emitted.
/// </summary>
internal static class AiJsonSchemaGenerator
{
    public static string Generate(Type type)
    {
        ArgumentNullException.ThrowIfNull(type);
        // The recursion starts with an empty active set, and the result is serialized without
        // indentation.
        return CreateSchema(type, []).ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }

    private static JsonObject CreateSchema(Type type, HashSet<Type> activeTypes)
    {
        // Nullable value types are wrapped in anyOf with a null branch; for example, int? becomes
        // anyOf [{type: integer}, {type: null}].
        if (Nullable.GetUnderlyingType(type) is { } nullableType)
        {
            return new JsonObject { ["anyOf"] = new JsonArray(CreateSchema(nullableType, activeTypes), new JsonObject { ["type"] = "null" }) };
        }
        if (type == typeof(string) || type == typeof(char) || type == typeof(Guid))
        {
            return new JsonObject { ["type"] = "string" };
        }
        if (type == typeof(DateTime) || type == typeof(DateTimeOffset))
        {
            return new JsonObject { ["type"] = "string", ["format"] = "date-time" };
        }
        if (type == typeof(bool)) return new JsonObject { ["type"] = "boolean" };
        // Enums are emitted as their numeric values rather than their names; for example, an enum
        // with members 0, 1 and 2 gives enum [0, 1, 2].
        if (type.IsEnum)
        {
            var values = new JsonArray();
            foreach (var value in Enum.GetValues(type)) values.Add(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return new JsonObject { ["type"] = "integer", ["enum"] = values };
        }
        // This test must run before the enumerable test, because byte[] implements
        // IEnumerable<byte> and would otherwise become an array of integers.
        if (type == typeof(byte[]) || type == typeof(ReadOnlyMemory<byte>))
        {
            return new JsonObject { ["type"] = "string", ["contentEncoding"] = "base64" };
        }
        // decimal is not a primitive type, so it is named explicitly; float, double and decimal
        // map to number, and all other primitives map to integer.
        if (type.IsPrimitive || type == typeof(decimal))
        {
            return new JsonObject { ["type"] = type == typeof(float) || type == typeof(double) || type == typeof(decimal) ? "number" : "integer" };
        }
        // This runs before the enumerable test because IDictionary<string, T> also implements
        // IEnumerable<KeyValuePair<,>> and would otherwise become an array.
        if (TryGetDictionaryValueType(type, out var dictionaryValueType))
        {
            return new JsonObject { ["type"] = "object", ["additionalProperties"] = CreateSchema(dictionaryValueType, activeTypes) };
        }
        if (TryGetEnumerableElementType(type, out var elementType))
        {
            return new JsonObject { ["type"] = "array", ["items"] = CreateSchema(elementType, activeTypes) };
        }
        if (type == typeof(object) || type == typeof(JsonElement) || type == typeof(JsonNode))
        {
            return new JsonObject { ["type"] = "object", ["additionalProperties"] = true };
        }
        if (!activeTypes.Add(type))
        {
            throw new NotSupportedException($"Recursive JSON schema types are not supported: {type.FullName}.");
        }

        try
        {
            // A property is kept only if it has a public getter and is not an indexer. Properties
            // marked JsonIgnore with Always are dropped; other JsonIgnore conditions are still
            // included.
            var properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(property =>
                    property.GetMethod is { IsPublic: true } &&
                    property.GetIndexParameters().Length == 0 &&
                    property.GetCustomAttribute<JsonIgnoreAttribute>()?.Condition != JsonIgnoreCondition.Always)
                .ToArray();
            if (properties.Length == 0)
            {
                throw new NotSupportedException($"JSON schema type {type.FullName} has no serializable public properties.");
            }
            var schema = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject(),
                ["additionalProperties"] = false
            };
            var required = new JsonArray();
            // NullabilityInfoContext reads the nullable reference annotations, so string? can be
            // told apart from string.
            var nullabilityContext = new NullabilityInfoContext();
            foreach (var property in properties)
            {
                // The JsonPropertyName attribute wins when present; otherwise the name is
                // camel-cased, so ImageUrl becomes imageUrl.
                var name = property.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name ??
                    JsonNamingPolicy.CamelCase.ConvertName(property.Name);
                var propertySchema = CreateSchema(property.PropertyType, activeTypes);
                var nullability = nullabilityContext.Create(property);
                if (nullability.ReadState == NullabilityState.Nullable &&
                    Nullable.GetUnderlyingType(property.PropertyType) is null)
                {
                    propertySchema = new JsonObject
                    {
                        ["anyOf"] = new JsonArray(propertySchema, new JsonObject { ["type"] = "null" })
                    };
                }
                schema["properties"]![name] = propertySchema;
                // Every property is listed as required, so optionality can only be expressed
                // through the null branch.
                required.Add(name);
            }
            schema["required"] = required;
            return schema;
        }
        finally
        {
            // The finally block restores the active set even when a nested call throws.
            activeTypes.Remove(type);
        }
    }

    /// <summary>
    /// The type itself is appended because GetInterfaces on an interface type such as
    /// IDictionary&lt;string, int&gt; does not include that interface. Keys must be exactly string;
    /// other key types fall through to the enumerable path.
    /// </summary>
    private static bool TryGetDictionaryValueType(Type type, out Type valueType)
    {
        var dictionary = type.GetInterfaces()
            .Append(type)
            .FirstOrDefault(candidate =>
                candidate.IsGenericType &&
                candidate.GetGenericTypeDefinition() == typeof(IDictionary<,>) &&
                candidate.GetGenericArguments()[0] == typeof(string));
        valueType = dictionary?.GetGenericArguments()[1] ?? typeof(object);
        return dictionary is not null;
    }

    private static bool TryGetEnumerableElementType(Type type, out Type elementType)
    {
        var enumerable = type.GetInterfaces()
            .Append(type)
            .FirstOrDefault(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        elementType = enumerable?.GetGenericArguments()[0] ?? typeof(object);
        return enumerable is not null && type != typeof(string);
    }
}
