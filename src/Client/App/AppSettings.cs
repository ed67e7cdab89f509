/*
 * Holds the client's runtime settings around a required Setup. IsMultiUser is computed once, when
 * the object is built, by calling the native shim. ToString reports only AutoStart and ClientType.
 */
using Shared.Client.Logic.Components.Setup;
using Shared.Ssl;

namespace Shared.Client.App;

public class AppSettings(Setup setup)
{
    public bool AutoStart { get; set; }

    public bool AutoSaml { get; set; }

    public bool PinCaching { get; set; }

    public DeviceClaims.ClientType ClientType { get; init; }
    /// <summary>
    /// Calls into the SSL wrapper during construction; the result does not change for the life of
    /// the object.
    /// </summary>
    public bool IsMultiUser { get; } = SslWrapper.shim_mum_enable() == SslWrapper.ShimMumResult.OK;

    public string? CryptoKey { get; set; }

    public bool NoIntroMessage { get; set; }

    public string? BrowserHost { get; set; }

    public Setup Setup { get; } = setup;

    public UpdateClientData UpdateClientData { get; } = new();
    public SwitchingProfileInformation? LastProfileSwitch { get; set; }

    public override string ToString()
    {
        return $"{nameof(AutoStart)}: {AutoStart}, " +
               $"{nameof(ClientType)}: {ClientType}";
    }
}
