using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Logic.Components.Profiles;

public class Profile
{
    [JsonConstructor]
    public Profile(string name, ControllerUrl controllerUrl, string? caFingerprint, IdentityProvider? identityProvider)
    {
        Name = name;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
    }

    /// <summary>
    /// A profile configured by the collective whose CA has the given fingerprint.
    /// </summary>
    public Profile(ProfileConfiguration configuration, IdentityProvider? identityProvider, string caFingerprint)
        : this(configuration.Name ?? configuration.ControllerUrl?.Url?.Host + "-" + identityProvider?.Name,
            configuration.ControllerUrl!, configuration.CaFingerprint ?? caFingerprint, identityProvider)
    {
        ConfiguringCollective = caFingerprint;
        Grouping = configuration.Grouping;
    }

    public string Name { get; }

    public ControllerUrl ControllerUrl { get; }

    public string? CaFingerprint { get; set; }

    public IdentityProvider? IdentityProvider { get; set; }

    /// <summary>
    /// The CA fingerprint of the collective that configured this profile; null when the user added it.
    /// </summary>
    public string? ConfiguringCollective { get; set; }

    public string? Grouping { get; set; }

    /// <summary>
    /// Stable for the same controller address and identity provider, so a profile renamed by its
    /// collective stays the same profile.
    /// </summary>
    [JsonIgnore]
    public string ExtractedId =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{ControllerUrl.Url}\n{IdentityProvider?.Name}")))[..16];
}

public static class ProfileExtensions
{
    public static string ToLogString(this Profile profile) =>
        $"profile '{profile.Name}' ({profile.ControllerUrl}, {profile.IdentityProvider?.Name})";

    public static List<ProfileConfiguration> ToProfileConfigurations(this IEnumerable<ProfileContract>? contracts)
    {
        return (contracts ?? []).Select(contract => new ProfileConfiguration
        {
            Name = contract.Name,
            ControllerUrl = Uri.TryCreate(contract.ControllerUrl, UriKind.Absolute, out var url) ? new ControllerUrl(url) : null,
            IdentityProviderName = contract.IdentityProviderName,
            CaFingerprint = contract.CaFingerprint,
            Grouping = contract.Grouping
        }).ToList();
    }

    /// <summary>
    /// The same controller address, whatever the identity provider.
    /// </summary>
    public static bool IsSameProfileAs(this ProfileConfiguration configuration, Profile? profile)
    {
        return profile != null && configuration.ControllerUrl?.Url != null &&
               Uri.Compare(configuration.ControllerUrl.Url, profile.ControllerUrl.Url, UriComponents.HostAndPort | UriComponents.Path,
                   UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    private static bool IsSameConfiguredProfile(ProfileConfiguration configuration, Profile? profile) =>
        configuration.IsSameProfileAs(profile) &&
        string.Equals(configuration.IdentityProviderName, profile!.IdentityProvider?.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Configured profiles that no stored profile matches.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this IEnumerable<ProfileConfiguration> configured,
        IEnumerable<Profile?> stored)
    {
        return configured.Where(configuration => !stored.Any(profile => configuration.IsSameProfileAs(profile)));
    }

    /// <summary>
    /// Stored profiles of the collective whose configuration changed its name or grouping, as they
    /// are to be stored.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this IEnumerable<ProfileConfiguration> configured,
        IEnumerable<Profile?> stored, string caFingerprint)
    {
        foreach (var profile in stored.Where(p => p?.ConfiguringCollective == caFingerprint))
        {
            var configuration = configured.FirstOrDefault(c => IsSameConfiguredProfile(c, profile));
            if (configuration != null &&
                (configuration.Name != null && configuration.Name != profile!.Name || configuration.Grouping != profile!.Grouping))
            {
                yield return new Profile(configuration, profile.IdentityProvider, caFingerprint);
            }
        }
    }

    /// <summary>
    /// Profiles the user added on the collective's controller.
    /// </summary>
    public static IEnumerable<Profile?> SelectProfilesAddedByUser(this IEnumerable<Profile?> stored,
        ConfiguringCollectiveIdentifier identifier)
    {
        return stored.Where(profile => profile != null && profile.ConfiguringCollective == null &&
                                       string.Equals(profile.ControllerUrl.Url?.Host, identifier.ControllerHost,
                                           StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Profiles of the collective that its configuration no longer holds.
    /// </summary>
    public static IEnumerable<Profile?> SelectRemovedProfiles(this IEnumerable<Profile?> stored,
        IEnumerable<ProfileConfiguration> configured, string caFingerprint)
    {
        return stored.Where(profile => profile?.ConfiguringCollective == caFingerprint &&
                                       !configured.Any(c => IsSameConfiguredProfile(c, profile)));
    }
}
