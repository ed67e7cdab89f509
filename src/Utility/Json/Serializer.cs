using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// System.Text.Json with the project's defaults: property names as declared, case-insensitive
/// reading, enums as strings and nulls left out. The controller's REST bodies use snake_case.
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

    public static readonly JsonSerializerOptions SnakeCaseJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static T? ToObject<T>(this string json, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Deserialize<T>(json, options ?? DefaultJson);
    }

    public static string ToJson(this object? value, JsonSerializerOptions? options = null)
    {
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? DefaultJson);
    }
}
