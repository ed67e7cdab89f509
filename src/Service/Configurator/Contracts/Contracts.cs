using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Service.Configurator.Contracts;

public class GenericContract
{
    public bool Success { get; set; }

    public string? Message { get; set; }
}

/// <summary>
/// What a configurator sends. Each part given is applied; secrets are read but never written out.
/// </summary>
public class ConfigurationContract
{
    public string? ProfileLink { get; set; }

    public string? Username { get; set; }

    [JsonConverter(typeof(SecretJsonConverter))]
    public string? Password { get; set; }

    public string? AuthenticationCertificatePath { get; set; }

    [JsonConverter(typeof(SecretJsonConverter))]
    public string? AuthenticationCertificatePassword { get; set; }
}

public class ParseResultContract
{
    public bool Success { get; set; }

    public string Response { get; set; } = "";
}

public class ConfigurationResponseContract
{
    public bool Success { get; set; }

    public List<ParseResultContract?> Results { get; set; } = [];
}

/// <summary>
/// What is stored; never a password.
/// </summary>
public class StoredConfigurationContract
{
    public string? ProfileLink { get; set; }

    public string? Username { get; set; }

    public string? AuthenticationCertificateName { get; set; }
}

public class StatusContract
{
}

public class StatusResponseContract
{
    public string ConnectionStatus { get; set; } = "";

    public string? Profile { get; set; }

    public string? User { get; set; }

    public List<SiteStatusContract> Sites { get; set; } = [];

    public bool Suspended { get; set; }

    public string? Error { get; set; }
}

public class SiteStatusContract
{
    public string? Name { get; set; }

    public string? Description { get; set; }

    public string State { get; set; } = "";

    public string? Gateway { get; set; }
}

/// <summary>
/// Reads a secret as it is and writes it masked, so logging a contract shows no secret.
/// </summary>
public class SecretJsonConverter : JsonConverter<string?>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString();

    public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options) =>
        writer.WriteStringValue("*****");
}
