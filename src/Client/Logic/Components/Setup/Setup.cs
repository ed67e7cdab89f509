/*
 * Profiles are read from secure storage by id and deserialized, and any that cannot be read are
 * skipped with a warning. Every write goes to storage first. SynchronizeProfile then puts the new
 * instance into the in-memory list and into the sessions that use that profile id. The CA
 * migration and the configuring-collective removal read all profiles from storage again and write
 * back only those they change. Pending profile configurations are stored as JSON under the
 * identifier's string, and reading them also deletes them.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profiles kept in secure storage, one entry per profile id, and the one selected. Created
/// once a profile is selected.
/// </summary>
public class Setup : SessionCollection
{
    private readonly ISecureStorage _secureStorage;
    private readonly ISettingsManager _settingsManager;

    public Setup(ISecureStorage secureStorage, ISettingsManager settingsManager)
    {
        _secureStorage = secureStorage;
        _settingsManager = settingsManager;
    }

    public bool Loading { get; set; } = true;

    public bool Created => SelectedProfile != null;

    public string? ErrorMessage { get; set; }

    public async Task PreloadAsync()
    {
        // The whole list is replaced by what storage holds. It is cast to Profile? because the
        // inherited list holds nullable entries.
        Profiles = (await FetchAllProfilesAsync().ConfigureAwait(false)).Cast<Profile?>().ToList();
    }

    public async Task<IList<Profile>> FetchAllProfilesAsync()
    {
        var profiles = new List<Profile>();
        // Nothing is cached. Each call reads storage again, so callers see stored state and not
        // unsaved in-memory edits.
        foreach (var id in await _secureStorage.FetchProfileIdsAsync().ConfigureAwait(false))
        {
            var data = await _secureStorage.LoadProfileAsync(id).ConfigureAwait(false);
            var profile = data == null ? null : Serializer.ToObject<Profile>(data);
            // Both a missing entry (null data) and JSON that yields null end here, so one bad
            // profile does not stop the others from loading.
            if (profile == null)
            {
                Log.Warn($"Stored profile '{id}' could not be read.");
                continue;
            }

            profiles.Add(profile);
        }

        return profiles;
    }

    public async Task<Profile?> FindProfileAsync(Uri? controllerUrl, string? identityProviderName)
    {
        // A null controllerUrl matches only profiles whose Url is null. Provider names compare
        // case-insensitively, and two null names match. The first match in storage order wins.
        return (await FetchAllProfilesAsync().ConfigureAwait(false)).FirstOrDefault(profile =>
            profile.ControllerUrl.Url == controllerUrl &&
            string.Equals(profile.IdentityProvider?.Name, identityProviderName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task SetProfileAsync(string id)
    {
        // The profile comes from storage, not from the in-memory list, so the selection is the
        // stored version.
        var data = await _secureStorage.LoadProfileAsync(id).ConfigureAwait(false);
        var profile = data == null ? null : Serializer.ToObject<Profile>(data);
        if (profile == null)
        {
            Log.Warn($"Profile '{id}' is not stored.");
            return;
        }

        SetProfile(profile);
    }

    /// <summary>
    /// Selecting another profile than the current one starts a profile switch; selecting the same
    /// one again refreshes the selection.
    /// </summary>
    public void SetProfile(Profile profile)
    {
        // This must be checked before SelectedProfile is replaced. With A selected, setting B
        // starts a switch and setting A again sets SelectionRefreshed. With nothing selected,
        // neither happens.
        if (SelectedProfile != null && SelectedProfile.ExtractedId != profile.ExtractedId)
        {
            StartProfileSwitch();
        }
        else if (SelectedProfile != null)
        {
            SelectionRefreshed = true;
        }

        SelectedProfile = profile;
        SynchronizeProfile(profile);
    }

    /// <summary>
    /// Puts the profile in the list, and in its sessions, in place of the one with its id.
    /// </summary>
    public void SynchronizeProfile(Profile profile)
    {
        // Sessions that hold this profile id take the new instance, so they see the same object as
        // the list.
        foreach (var session in SessionLogics.Where(session => session.Profile.ExtractedId == profile.ExtractedId))
        {
            session.Profile = profile;
        }

        // ToList gives FindIndex a copy to search; the index is then used on Profiles itself. An
        // id not yet listed is appended.
        var index = Profiles.ToList().FindIndex(p => p?.ExtractedId == profile.ExtractedId);
        if (index < 0)
        {
            Profiles.Add(profile);
        }
        else
        {
            Profiles[index] = profile;
        }
    }

    /// <summary>
    /// A CA given with the profile is pinned for the profile's controller host.
    /// </summary>
    public async Task StoreProfileAsync(Profile profile, string? caCertificate = null)
    {
        var host = profile.ControllerUrl.Url?.Host;
        // Without a host in the controller URL the CA is not pinned. When it is pinned, it is
        // stored before the profile.
        if (caCertificate != null && host != null)
        {
            await _secureStorage.StoreCaCertificateAsync(host, caCertificate).ConfigureAwait(false);
        }

        await _secureStorage.StoreProfileAsync(profile.ExtractedId, Serializer.ToJson(profile)).ConfigureAwait(false);
        SynchronizeProfile(profile);
        // Unlike SetProfile, this only replaces the selected instance: no switch is started and no
        // refresh is flagged.
        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = profile;
        }
    }

    /// <summary>
    /// The controller moved to its next CA: profiles known by the old fingerprint take the new one.
    /// </summary>
    public async Task MigrateProfilesCaFingerprintsAsync(string oldCaFingerprint, string nextCaFingerprint)
    {
        foreach (var profile in await FetchAllProfilesAsync().ConfigureAwait(false))
        {
            var changed = false;
            // Both fields are checked case-insensitively and on their own. A profile matching on
            // both is still written only once.
            if (string.Equals(profile.CaFingerprint, oldCaFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                profile.CaFingerprint = nextCaFingerprint;
                changed = true;
            }

            if (string.Equals(profile.ConfiguringCollective, oldCaFingerprint, StringComparison.OrdinalIgnoreCase))
            {
                profile.ConfiguringCollective = nextCaFingerprint;
                changed = true;
            }

            if (changed)
            {
                // StoreProfileAsync also refreshes the in-memory list and the selection.
                await StoreProfileAsync(profile).ConfigureAwait(false);
            }
        }
    }

    public async Task RemoveProfileAsync(Profile profile)
    {
        await _secureStorage.RemoveProfileAsync(profile.ExtractedId).ConfigureAwait(false);
        // Null entries pass the filter (null != id) and stay in the list.
        Profiles = Profiles.Where(p => p?.ExtractedId != profile.ExtractedId).ToList();
        if (SelectedProfile?.ExtractedId == profile.ExtractedId)
        {
            SelectedProfile = null;
        }
    }

    public async Task RemoveConfiguringCollectiveForCaFingerprintAsync(string caFingerprint)
    {
        foreach (var profile in await FetchAllProfilesAsync().ConfigureAwait(false))
        {
            // This match is exact and case-sensitive, unlike the comparison in
            // MigrateProfilesCaFingerprintsAsync.
            if (profile.ConfiguringCollective != caFingerprint)
            {
                continue;
            }

            profile.ConfiguringCollective = null;
            await StoreProfileAsync(profile).ConfigureAwait(false);
        }
    }

    public Task StoreProfileConfigurationAsync(ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        List<ProfileContract> profiles)
    {
        return _secureStorage.StoreProfileConfigurationAsync(configuringCollectiveIdentifier.ToString(), Serializer.ToJson(profiles));
    }

    public async Task<List<(ConfiguringCollectiveIdentifier, List<ProfileContract>)>> GetAndDeleteProfileConfigurationsAsync()
    {
        // A null result from storage counts as none. An entry whose JSON yields null becomes an
        // empty list.
        var stored = await _secureStorage.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false) ?? [];
        return stored.Select(entry => (ConfiguringCollectiveIdentifier.Parse(entry.Item1),
            Serializer.ToObject<List<ProfileContract>>(entry.Item2) ?? [])).ToList();
    }

    /// <summary>
    /// Deletion reuses get-and-delete and drops the result.
    /// </summary>
    public Task DeleteProfileConfigurationsAsync() => GetAndDeleteProfileConfigurationsAsync();

    /// <summary>
    /// The selected profile takes the provider as the last sign-in left it.
    /// </summary>
    public async Task UpdateIdentityProviderAsync(IdentityProvider identityProvider)
    {
        // Without a selection nothing is stored and the provider is not kept.
        if (SelectedProfile == null)
        {
            return;
        }

        SelectedProfile.IdentityProvider = identityProvider;
        await StoreProfileAsync(SelectedProfile).ConfigureAwait(false);
    }

    /// <summary>
    /// The selected profile no longer keeps its sign-in.
    /// </summary>
    public async Task ClearRememberMeAsync()
    {
        // Only a provider that implements IRememberMe and currently remembers is changed and
        // written. Any other provider leaves storage untouched.
        if (SelectedProfile?.IdentityProvider is IRememberMe { RememberMe: true } rememberMe)
        {
            rememberMe.RememberMe = false;
            await StoreProfileAsync(SelectedProfile).ConfigureAwait(false);
        }
    }

    public void AcceptUserApproval()
    {
        _settingsManager.HasUserApproval = true;
    }

    /// <summary>
    /// Forgets the loaded profiles and the selection; the retrieval that follows reads them again.
    /// </summary>
    public Task ReloadProfilesForWebAsync()
    {
        Loading = true;
        Profiles = [];
        SelectedProfile = null;
        return Task.CompletedTask;
    }
}
