/*
 * Serialises every change to the client's profile setup through one queue of async work items that
 * `ProcessAsync` drains in order, raising `OnSetupUpdated` after each item. Public methods only
 * enqueue work and raise `OnSetupWillBeUpdated`; callers that need an outcome get a task backed by
 * a `TaskCompletionSource`, which completes only when `ProcessAsync` runs that item. On start-up
 * it first applies profile configurations saved on disk, then selects a stored profile or builds
 * profiles from default settings. It also applies, stores or discards profile configurations
 * pushed by a collective. Headless clients (service or web) repeat the start-up retrieval whenever
 * a retry timer is due.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Setup;

public class SetupLogic
{
    /// <summary>
    /// Shared setup state that every queued item reads and mutates; because items run one at a
    /// time, they never touch it concurrently with each other.
    /// </summary>
    private readonly Setup _currentSetup;
    private readonly ISettingsManager _settingsManager;
    /// <summary>
    /// Called for every controller initialisation; it may return null, in which case profiles are
    /// built without an identity provider or CA certificate.
    /// </summary>
    private readonly Func<IControllerLoginApi> _controllerLoginApiFactory;
    /// <summary>
    /// Only consulted for headless clients; it is started by each retrieval and reset to its
    /// default after a profile is created successfully.
    /// </summary>
    private readonly RetryTimer _headlessRetryTimer;

    public event Action? OnSetupWillBeUpdated;
    public event SetupUpdated? OnSetupUpdated;
    public event InitializeSetupResult? OnInitializeSetupResult;

    public bool WillMigrate { get; private set; }

    /// <summary>
    /// Work waits here until `ProcessAsync` dequeues it; items enqueued while the queue is being
    /// drained run in the same drain loop.
    /// </summary>
    private readonly ConcurrentQueue<Func<Task>> _taskProcessingQueue = new();

    public SetupLogic(Setup setup, ISettingsManager settingsManager,
        Func<IControllerLoginApi> controllerLoginApiFactory)
    {
        _currentSetup = setup;
        _settingsManager = settingsManager;
        _controllerLoginApiFactory = controllerLoginApiFactory;

        // Constructed in the Due state, so a headless client with an empty queue retries on its
        // first eligible `ProcessAsync` call.
        _headlessRetryTimer = new RetryTimerIncreasing(1, 30, RetryTimer.TimerState.Due);

        // Only enqueues the initial retrieval; nothing runs until the owner calls `ProcessAsync`.
        RetrieveSetupAsync();
    }

    /// <summary>
    /// Enqueues start-up retrieval: pending on-disk configurations are applied before profiles are
    /// preloaded, so collective changes are reflected in the list that selection looks at.
    /// </summary>
    public void RetrieveSetupAsync()
    {
        _taskProcessingQueue.Enqueue(async () =>
        {
            if (_settingsManager.IsService || _settingsManager.IsWeb)
            {
                _headlessRetryTimer.Start(Time.GetTimeInSecondsSinceStart());
            }

            await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);

            await _currentSetup.PreloadAsync().ConfigureAwait(false);
            // Ids come from `p?.ExtractedId`, so this list can contain nulls; the null check
            // further down covers a null id being chosen or already selected.
            var profileIds = _currentSetup.Profiles.Select(p => p?.ExtractedId).ToList();
            var selectedProfileId = _settingsManager.Profile;

            if (profileIds.Count == 0)
            {
                Log.Info("No profiles found. Checking stored setup.");
                await InitializeSetupAsync().ConfigureAwait(false);
            }
            else
            {
                // A stored selection that no longer exists falls back to the first profile, and
                // that choice is persisted to settings.
                if (!profileIds.Contains(selectedProfileId))
                {
                    var newProfile = profileIds.First();
                    _settingsManager.Profile = newProfile;
                    selectedProfileId = newProfile;
                }

                if (selectedProfileId == null)
                {
                    Log.Warn("Selected profile is null. Cannot set null profile.");
                    return;
                }

                await _currentSetup.SetProfileAsync(selectedProfileId).ConfigureAwait(false);
            }
        });
        // Raised after the item is enqueued, whereas most other enqueuing methods raise it before.
        OnSetupWillBeUpdated?.Invoke();
    }

    /// <summary>
    /// Builds profiles from settings when none are stored. Candidates are the default profile URLs
    /// plus the configured controller URL; each must pass `CheckProfile`. Example: defaults ["a",
    /// "b"] and no controller URL gives `Append(null)`, which the filter drops, leaving at most "a"
    /// and "b".
    /// </summary>
    private async Task InitializeSetupAsync()
    {
        // Cleared first so a message left by an earlier run does not leak into this result;
        // `CheckProfile` and failed creations set it again.
        _currentSetup.ErrorMessage = null;

        var defaultProfiles = _settingsManager.DefaultProfiles ?? [];
        var controllerUrl = _settingsManager.ControllerUrl?.ToString();

        var profilesToCreate = defaultProfiles
            .Append(controllerUrl)
            .Where(x => !string.IsNullOrEmpty(x) && CheckProfile(x!))
            .ToList();

        if (!profilesToCreate.Any())
        {
            Log.Info("No setup is stored.");

            // Candidates existed but all were rejected, so the error recorded by `CheckProfile` is
            // reported, with a generic invalid-URL message only when none was recorded.
            if (defaultProfiles.Any() || !string.IsNullOrEmpty(controllerUrl))
            {
                _currentSetup.ErrorMessage ??= DisplayMessages.InvalidControllerUrl;
                OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
            }
            else
            {
                OnInitializeSetupResult?.Invoke("No profiles configured.");
            }

            return;
        }

        Log.Info("Found stored default profile(s).");
        // Set before any creation is attempted, so it stays true even if every creation below
        // fails.
        WillMigrate = true;

        var profiles = new List<Profiles.Profile>();

        foreach (var url in profilesToCreate)
        {
            try
            {
                var profile = await CreateProfileAsync(url!).ConfigureAwait(false);
                profiles.Add(profile);
            }
            catch (ErrorMessageException e)
            {
                // Only `ErrorMessageException` is caught, so other failures abort the whole loop;
                // when several URLs fail, the last message wins.
                _currentSetup.ErrorMessage = e.ErrorMessage.Message;
            }
        }

        if (profiles.Count > 0)
        {
            await _currentSetup.PreloadAsync().ConfigureAwait(false);
            // Prefers the profile whose id matches the stored selection; otherwise the last
            // successfully created profile is selected.
            Profiles.Profile? profileToBeSet = profiles.Find(profile => profile.ExtractedId == _settingsManager.Profile);

            profileToBeSet ??= profiles.Last();
            _currentSetup.SetProfile(profileToBeSet);
        }

        // May carry an error even after some profiles were created, because a rejected candidate
        // or a failed creation leaves its message in place.
        OnInitializeSetupResult?.Invoke(_currentSetup.ErrorMessage);
    }

    /// <summary>
    /// Returns false instead of throwing, and records the user-facing error on the setup so
    /// `InitializeSetupAsync` can report it.
    /// </summary>
    private bool CheckProfile(string url)
    {
        try
        {
            UrlFormatter.ValidateControllerUrl(url, _settingsManager.ProfilesControlledByAdminCollectives, out _);
        }
        catch (UrlException e)
        {
            if (e.UserFriendlyError == DisplayMessages.ProfilesControlledByAdmin)
            {
                Log.Warn("Stored profile cannot be applied because the Collective's Client profile configuration still has control. Please use the configurator tool to re-claim control.");
            }
            else
            {
                Log.Warn(e.Message);
            }

            _currentSetup.ErrorMessage = e.UserFriendlyError;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The returned task completes only after `ProcessAsync` reaches this item.
    /// </summary>
    public Task AcceptUserApprovalAsync()
    {
        var completionSource = new TaskCompletionSource();
        _taskProcessingQueue.Enqueue(() =>
        {
            _currentSetup.AcceptUserApproval();
            completionSource.SetResult();
            return Task.CompletedTask;
        });
        return completionSource.Task;
    }

    public Task<Profile?> FindProfileAsync(Uri? controllerUrl, string? identityProviderName)
    {
        return _currentSetup.FindProfileAsync(controllerUrl, identityProviderName);
    }

    public async Task<IList<Profile>> ListProfilesAsync()
    {
        return await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a profile from a URL, selects it and synchronises it; any failure is delivered
    /// through the returned task instead of escaping `ProcessAsync`.
    /// </summary>
    public Task<Profile> CreateNewProfileAsync(string url)
    {
        OnSetupWillBeUpdated?.Invoke();
        var completionSource = new TaskCompletionSource<Profile>();
        _taskProcessingQueue.Enqueue(
            async () =>
            {
                try
                {
                    var profile = await CreateProfileAsync(url).ConfigureAwait(false);

                    _currentSetup.SetProfile(profile);
                    _currentSetup.SynchronizeProfile(profile);

                    completionSource.SetResult(profile);
                }
                catch (Exception e)
                {
                    completionSource.SetException(e);
                }
            });
        return completionSource.Task;
    }

    /// <summary>
    /// Validates the URL, initialises the controller to learn its identity provider and CA
    /// certificate, then stores the resulting profile. URL errors are turned into
    /// `ErrorMessageException` with the user-friendly text; other errors are logged and rethrown
    /// unchanged.
    /// </summary>
    private async Task<Profile> CreateProfileAsync(string url)
    {
        Log.Info("Creating a profile.");
        try
        {
            // Distinct non-empty collective identifiers from all stored profiles are passed to URL
            // validation as the admin-controlled set.
            var collectivesControlledByAdmin =
                (await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false))
                .Select(x => x?.ConfiguringCollective)
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList()!;

            var controllerUrl = UrlFormatter.ValidateControllerUrl(url, collectivesControlledByAdmin, out var urlConfig);
            var controllerUrlWithSpa = new ControllerUrl(controllerUrl, urlConfig.Spa);
            var (identityProvider, caCertificate, controllerCaFingerprint) =
                (null as IdentityProvider, null as string, null as string);

            // Disposed at the end of the try block via `using`, whether or not initialisation is
            // attempted.
            using var controllerLoginApi = _controllerLoginApiFactory.Invoke();
            if (controllerLoginApi != null)
            {
                if (urlConfig.IdentityProviderName == null)
                {
                    Log.Warn("URL config identity provider name is null. Cannot initialize controller.");
                }
                else
                {
                    (identityProvider, caCertificate, controllerCaFingerprint) =
                        await controllerLoginApi.InitializeControllerAsync(controllerUrlWithSpa, urlConfig.CaFingerprint,
                            urlConfig.IdentityProviderName, urlConfig.NextCaFingerprint).ConfigureAwait(false);
                }
            }

            // Without a profile name in the URL the name is host plus provider name, for example
            // host "h" and provider "p" give "h-p", or "h-" when no provider was obtained.
            var profileName = urlConfig.ProfileName ?? controllerUrl.Host + "-" + identityProvider?.Name;
            // A fingerprint returned by the controller takes precedence over the one given in the
            // URL.
            var profile = new Profile(profileName, controllerUrlWithSpa,
                controllerCaFingerprint ?? urlConfig.CaFingerprint, identityProvider);
            await _currentSetup.StoreProfileAsync(profile, caCertificate).ConfigureAwait(false);
            _headlessRetryTimer.ResetToDefault();
            return profile;
        }
        catch (UrlException ex)
        {
            Log.Info(ex.Message);
            throw new ErrorMessageException(ex.UserFriendlyError);
        }
        catch (Exception e)
        {
            Log.Warn($"Failed to create profile: {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// Queued version of the on-disk apply; the returned task faults if reading or deleting the
    /// stored configurations throws.
    /// </summary>
    public Task ApplyProfileConfigurationsFromDiskAsync()
    {
        var completionSource = new TaskCompletionSource();
        _taskProcessingQueue.Enqueue(async () =>
        {
            try
            {
                await ApplyProfileConfigurationsFromDiskCoreAsync().ConfigureAwait(false);
                completionSource.SetResult();
            }
            catch (Exception e)
            {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
                completionSource.SetException(e);
            }
        });

        OnSetupWillBeUpdated?.Invoke();

        return completionSource.Task;
    }

    /// <summary>
    /// Stored configurations are read and deleted before they are applied, so one that fails here
    /// is logged and dropped rather than retried.
    /// </summary>
    private async Task ApplyProfileConfigurationsFromDiskCoreAsync()
    {
        var profilesToBeApplied =
            await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);

        foreach (var (configuringCollectiveIdentifier, profileContracts) in profilesToBeApplied)
        {
            try
            {
                await ApplyProfileConfigurationCoreAsync(profileContracts.ToProfileConfigurations(),
                    configuringCollectiveIdentifier).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to apply profile configuration: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Decides what to do with a configuration pushed by a collective. Returns true only when the
    /// configuration was stored for later and the caller should prompt, which happens only when it
    /// is not silent.
    /// </summary>
    public async Task<bool> HandleProfileConfigurationAsync(
        ProfileSettingsContract profileSettings,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier,
        bool applyProfilesDirectly)
    {
        // Releasing admin control removes this collective's fingerprint from stored profiles and
        // from the admin-controlled list in settings.
        if (!profileSettings.ControlledByAdmin)
        {
            await _currentSetup.RemoveConfiguringCollectiveForCaFingerprintAsync(configuringCollectiveIdentifier.CaFingerprint).ConfigureAwait(false);
            _settingsManager.ProfilesControlledByAdminCollectives =
                (_settingsManager.ProfilesControlledByAdminCollectives?.RemoveIfPresent(configuringCollectiveIdentifier
                    .CaFingerprint)) as List<string>;
            return false;
        }

        var configuredProfiles = profileSettings.Profiles.ToProfileConfigurations();
        var loggedInProfiles = _currentSetup.Profiles;
        try
        {
            // Work is needed if anything differs: new configured profiles, profiles to update,
            // user-added profiles the collective now governs, or profiles the collective dropped.
            if (configuredProfiles.SelectNewProfiles(loggedInProfiles).Any() ||
                configuredProfiles.SelectProfilesToBeUpdated(loggedInProfiles,
                    configuringCollectiveIdentifier.CaFingerprint).Any() ||
                loggedInProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier).Any() ||
                loggedInProfiles.SelectRemovedProfiles(configuredProfiles,
                    configuringCollectiveIdentifier.CaFingerprint).Any())
            {
                if (applyProfilesDirectly)
                {
                    // Awaits a queued item, so this completes only after `ProcessAsync` has run
                    // the apply.
                    await ApplyProfileConfigurationAsync(configuredProfiles,
                        configuringCollectiveIdentifier).ConfigureAwait(false);
                }
                else
                {
                    await _currentSetup.StoreProfileConfigurationAsync(
                        configuringCollectiveIdentifier, profileSettings.Profiles).ConfigureAwait(false);
                    // Show the prompt only if the notifications are enabled from Collective
                    return !profileSettings.Silent;
                }
            }
            else
            {
                // It must be that a collective sent the same configuration again
                await _currentSetup.DeleteProfileConfigurationsAsync().ConfigureAwait(false);
            }
        }
        catch (ArgumentException e)
        {
            Log.Error($"Failed to receive profile configuration: {e.Message}");
        }

        return false;
    }

    /// <summary>
    /// Queues the apply and returns a task that mirrors its outcome. The exception is also
    /// rethrown, so it propagates out of `ProcessAsync` as well.
    /// </summary>
    private Task ApplyProfileConfigurationAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        OnSetupWillBeUpdated?.Invoke();

        var completionSource = new TaskCompletionSource();
        _taskProcessingQueue.Enqueue(async () =>
        {
            try
            {
                await ApplyProfileConfigurationCompletableAsync(configuredProfiles, configuringCollectiveIdentifier,
                    completionSource).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // `TrySetException` is needed because the inner method may already have faulted
                // this completion source.
                completionSource.TrySetException(e);
                throw;
            }
        });
        return completionSource.Task;
    }

    /// <summary>
    /// Completes the given source with the apply's outcome and rethrows, leaving the caller to
    /// decide how far the failure travels.
    /// </summary>
    private async Task ApplyProfileConfigurationCompletableAsync(List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier, TaskCompletionSource completionSource)
    {
        try
        {
            await ApplyProfileConfigurationCoreAsync(configuredProfiles, configuringCollectiveIdentifier).ConfigureAwait(false);
            completionSource.SetResult();
        }
        catch (Exception e)
        {
            completionSource.SetException(e);
            throw;
        }
    }

    /// <summary>
    /// Reconciles stored profiles with a collective's configuration. New profiles are initialised,
    /// changed profiles are stored, and dropped profiles are queued for removal. It then reloads
    /// the setup and clears any stored configurations.
    /// </summary>
    private async Task ApplyProfileConfigurationCoreAsync(
        List<ProfileConfiguration> configuredProfiles,
        ConfiguringCollectiveIdentifier configuringCollectiveIdentifier)
    {
        Log.Info("Applying profile configuration from collective");
        // Marks this collective as controlling profiles before anything is stored, so later URL
        // validation treats it as admin-controlled.
        _settingsManager.ProfilesControlledByAdminCollectives =
            _settingsManager.ProfilesControlledByAdminCollectives.AddIfNotPresent(configuringCollectiveIdentifier
                .CaFingerprint);

        var loggedInProfiles = (await _currentSetup.FetchAllProfilesAsync().ConfigureAwait(false)).ToList();
        var profilesToStore = new List<Profile>();
        var profilesToInitialize = new List<ProfileConfiguration>();

        var newProfiles = configuredProfiles.SelectNewProfiles(loggedInProfiles);
        var profilesToBeUpdated =
            configuredProfiles.SelectProfilesToBeUpdated(loggedInProfiles,
                configuringCollectiveIdentifier.CaFingerprint);
        var profilesAddedByUser =
            loggedInProfiles.SelectProfilesAddedByUser(configuringCollectiveIdentifier);
        var profilesToRemove = loggedInProfiles
            .SelectRemovedProfiles(configuredProfiles, configuringCollectiveIdentifier.CaFingerprint).ToList();

        profilesToInitialize.AddRange(newProfiles);
        profilesToStore.AddRange(profilesToBeUpdated);

        // User-added profiles: with no matching configured profile they are removed; with the same
        // identity provider name (case-insensitive) they are updated in place, keeping their
        // identity provider; otherwise they are re-initialised from the configuration.
        foreach (var profile in profilesAddedByUser)
        {
            var configuredProfile = configuredProfiles.FirstOrDefault(configuredProfile =>
                configuredProfile.IsSameProfileAs(profile));

            switch (configuredProfile)
            {
                case null:
                    profilesToRemove.Add(profile);
                    break;
                case { } when profile?.IdentityProvider?.Name?.Equals(configuredProfile.IdentityProviderName,
                    StringComparison.InvariantCultureIgnoreCase) is true:
                    profilesToStore.Add(new Profile(configuredProfile, profile.IdentityProvider,
                        configuringCollectiveIdentifier.CaFingerprint));
                    break;
                default:
                    profilesToInitialize.Add(configuredProfile);
                    break;
            }
        }

        foreach (var profile in profilesToInitialize)
        {
            Log.Info($"Initializing new {profile.ToLogString()}.");
            await InitializeAndStoreProfileAsync(profile, configuringCollectiveIdentifier.CaFingerprint)
                .ConfigureAwait(false);
        }

        foreach (var profile in profilesToRemove)
        {
            Log.Info($"Adding {profile?.ToLogString()} to remove queue.");
            // Not awaited: this only enqueues removal, which runs after the current item, later in
            // the same drain loop.
            RemoveProfileAsync(profile!);
        }

        foreach (var profile in profilesToStore)
        {
            Log.Info($"Updating {profile.ToLogString()}.");
            await _currentSetup.StoreProfileAsync(profile).ConfigureAwait(false);
        }

        await _currentSetup.PreloadAsync().ConfigureAwait(false);
        // The returned configurations are discarded; the call is made for its delete, so stored
        // configurations are not applied again.
        await _currentSetup.GetAndDeleteProfileConfigurationsAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Skips configurations lacking a URL or identity provider name. Otherwise it initialises the
    /// controller when a login API is available and stores the profile tagged with the given
    /// collective fingerprint.
    /// </summary>
    private async Task InitializeAndStoreProfileAsync(ProfileConfiguration profile,
        string configuringCollectiveIdentifier)
    {
        if (profile.ControllerUrl == null)
        {
            Log.Warn("Configuration profile controller URL is null. Cannot initialize and store profile.");
            return;
        }

        if (profile.IdentityProviderName == null)
        {
            Log.Warn("Configuration profile identity provider name is null. Cannot initialize and store profile.");
            return;
        }

        var controllerLoginApi = _controllerLoginApiFactory.Invoke();
        try
        {
            var (identityProvider, caCertificate, _) = (null as IdentityProvider, null as string, null as string);
            if (controllerLoginApi != null)
            {
                (identityProvider, caCertificate, _) =
                    await controllerLoginApi.InitializeControllerAsync(profile.ControllerUrl, profile.CaFingerprint,
                            profile.IdentityProviderName)
                        .ConfigureAwait(false);
            }

            await _currentSetup.StoreProfileAsync(new Profile(profile, identityProvider, configuringCollectiveIdentifier),
                caCertificate).ConfigureAwait(false);
        }
        finally
        {
            // Disposed in `finally`, so the login API is released even when initialisation or
            // storing throws.
            controllerLoginApi?.Dispose();
        }
    }

    /// <summary>
    /// The same-profile check runs when the item executes, so it compares against the selection at
    /// that moment, not at enqueue time.
    /// </summary>
    public void SetProfileAsync(string profileId)
    {
        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(async () =>
        {
            if (_currentSetup.SelectedProfile?.ExtractedId == profileId)
            {
                Log.Info("Ignoring profile change to the same profile.");
                return;
            }

            await _currentSetup.SetProfileAsync(profileId).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Re-applies the current selection, going straight to the setup so the same-profile guard in
    /// `SetProfileAsync` does not skip it. It does nothing unless the selected profile has both an
    /// id and a grouping.
    /// </summary>
    public void RefreshSelectedProfile()
    {
        if (_currentSetup.SelectedProfile?.ExtractedId == null ||
            _currentSetup.SelectedProfile.Grouping == null) return;
        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(async () =>
        {
            if (_currentSetup.SelectedProfile == null)
            {
                // The selection can change between enqueueing and running; this exception
                // propagates out of `ProcessAsync`.
                throw new NoNullAllowedException("SelectedProfile is null");
            }

            await _currentSetup.SetProfileAsync(_currentSetup.SelectedProfile.ExtractedId).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// True when the latest `UnavailableAt` among the current profile's sessions is more than five
    /// minutes ago. Example: latest at 3 minutes ago gives false, and at 6 minutes ago gives true.
    /// </summary>
    public bool ShouldTryReconnectOnTokenRenewal()
    {
        var maxUnavailableAt = _currentSetup.GetSessionsForCurrentProfile()
            .Max(s => s.UnavailableAt);

        return (DateTimeOffset.Now - maxUnavailableAt).TotalMinutes > 5;
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        _currentSetup.ResetAllUnavailableAtForCurrentProfileGroup();
    }

    public void RemoveProfileAsync(Profile profile)
    {
        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(async () =>
        {
            await _currentSetup.RemoveProfileAsync(profile).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Runs every queued item in order. An exception stops the drain and propagates, leaving later
    /// items queued. Returns true only when the queue is empty and the setup has been created.
    /// </summary>
    public async Task<bool> ProcessAsync(Time currentTime)
    {
        if (!_taskProcessingQueue.IsEmpty)
        {
            while (_taskProcessingQueue.TryDequeue(out var task))
            {
                await task().ConfigureAwait(false);
                OnSetupUpdated?.Invoke();
            }
        }
        else if (_settingsManager.IsService || _settingsManager.IsWeb)
        {
            // This is a headless client so retry finding the profiles.
            if (!_headlessRetryTimer.IsDue(currentTime))
            {
                return false;
            }

            // Only enqueues; the retrieval runs on the next call, and this call returns false
            // because the queue is no longer empty.
            RetrieveSetupAsync();
        }

        // Loading is cleared only once no work remains, with one extra update notification so
        // listeners see the final state.
        if (_taskProcessingQueue.IsEmpty && _currentSetup.Loading)
        {
            _currentSetup.Loading = false;
            OnSetupUpdated?.Invoke();
        }

        return _taskProcessingQueue.IsEmpty && _currentSetup.Created;
    }

    /// <summary>
    /// Raised by `InitializeSetupAsync` with null on clean success, or with the error text to show.
    /// </summary>
    public delegate void InitializeSetupResult(string? errorMessage);

    public delegate void SetupUpdated();

    /// <summary>
    /// Ignored while loading. Otherwise pending work is discarded, so items already queued never
    /// run and any tasks waiting on them never complete.
    /// </summary>
    public void ReloadProfilesForWebAsync()
    {
        if (_currentSetup.Loading)
        {
            return;
        }

        _taskProcessingQueue.Clear();

        OnSetupWillBeUpdated?.Invoke();
        _taskProcessingQueue.Enqueue(
            async () =>
            {
                Log.Info("Reloading profiles.");
                await _currentSetup.ReloadProfilesForWebAsync().ConfigureAwait(false);
                // Enqueues the follow-up retrieval from inside the running item, so the same drain
                // loop picks it up next.
                RetrieveSetupAsync();
            });
    }
}
