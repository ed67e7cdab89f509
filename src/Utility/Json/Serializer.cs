using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// System.Text.Json with the project's defaults: property names as declared, case-insensitive
/// reading, enums as strings and nulls left out.
/// </summary>
public static class Serializer
{
    public static readonly JsonSerializerOptions DefaultJson = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static readonly JsonSerializerOptions IndentedJson = new(DefaultJson) { WriteIndented = true };

    public static T? ToObject<T>(string json, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize<T>(json, options ?? DefaultJson);
    }

    public static string ToJson(object? value, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? DefaultJson);
    }

    public static string ToJson(this object? value) => ToJson(value, null);
}
