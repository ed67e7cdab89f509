namespace Shared.Client.Spa;

/// <summary>
/// A site's single packet authorization with its mode: "none" or "udp-tcp".
/// </summary>
public class SpaConfigWithMode : SpaConfig
{
    public string? Mode { get; set; }

    public static SpaConfigWithMode From(SpaConfig spa) => new()
    {
        Name = spa.Name,
        Key = spa.Key,
        Mode = spa.Key == null ? "none" : "udp-tcp"
    };
}
