/*
 * Turns a configurator's request into changes to the stored configuration and gives back one
 * result per part it tried. ParseConfigureParamsAsync takes the profile link, then the
 * credentials, then the authentication certificate, and each part that is present reports its own
 * success or failure without stopping the others. Storing a new link first forgets the old
 * controller, its pinned CA and every profile the setup fetches, so profiles come only from the
 * new link. GetConfigAsync reads back what is stored, and RemoveConfigAsync clears the link, the
 * credentials and the certificate name in that order.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Tokens;
using Shared.Client.Url;
using Shared.Cryptography;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace Shared.Service.Configurator;

/// <summary>
/// Applies what a configurator sends to the stored configuration. A new profile link replaces the
/// stored profiles, so the setup creates the profile from it again.
/// </summary>
public class ConfigureParser
{
    private readonly IConfiguratorManager _configuratorManager;
    private readonly Setup _setup;

    public ConfigureParser(IConfiguratorManager configuratorManager, Setup setup)
    {
        _configuratorManager = configuratorManager;
        _setup = setup;
    }

    /// <summary>
    /// With ignoreAuthenticationParameters true only the profile link is filled in. Otherwise the
    /// user name comes from the stored credentials and the certificate name is added. No password
    /// is returned in either case, and a missing URL or missing credentials leaves the matching
    /// field null.
    /// </summary>
    public async Task<StoredConfigurationContract> GetConfigAsync(bool ignoreAuthenticationParameters)
    {
        var stored = new StoredConfigurationContract { ProfileLink = _configuratorManager.ControllerUrl?.ToString() };
        if (!ignoreAuthenticationParameters)
        {
            stored.Username = (await _configuratorManager.GetCredentialsAsync().ConfigureAwait(false))?.Username;
            stored.AuthenticationCertificateName = _configuratorManager.PreferredAuthenticationCertificateName;
        }

        return stored;
    }

    public async Task<List<ParseResultContract?>> ParseConfigureParamsAsync(ConfigurationContract config)
    {
        // Entries follow the order of the checks below, so a request with a link and credentials
        // gives two results, the link's first.
        var results = new List<ParseResultContract?>();
        if (config.ProfileLink != null)
        {
            results.Add(await ParseProfileLinkAsync(config.ProfileLink).ConfigureAwait(false));
        }

        // Either field on its own still counts as an attempt, so the credentials check reports
        // that both are needed instead of the part being skipped.
        if (config.Username != null || config.Password != null)
        {
            results.Add(await ParseCredentialsAsync(config.Username, config.Password).ConfigureAwait(false));
        }

        if (config.AuthenticationCertificatePath != null)
        {
            results.Add(await ParseAuthenticationCertificateAsync(config.AuthenticationCertificatePath,
                config.AuthenticationCertificatePassword).ConfigureAwait(false));
        }

        // An empty request, or one that holds only a certificate password, gets a single failure
        // instead of an empty list.
        if (results.Count == 0)
        {
            results.Add(new ParseResultContract { Success = false, Response = "The configuration holds nothing to apply." });
        }

        return results;
    }

    public async Task<GenericContract> RemoveConfigAsync()
    {
        await RemoveControllerAsync().ConfigureAwait(false);
        await _configuratorManager.RemoveCredentialsAsync().ConfigureAwait(false);
        await _configuratorManager.RemoveAuthenticationCertificateNameAsync().ConfigureAwait(false);
        Log.Info("Configuration removed.");
        return new GenericContract { Success = true, Message = "The configuration was removed." };
    }

    /// <summary>
    /// The configurator takes control back from any collective, so the link is checked against none.
    /// </summary>
    private async Task<ParseResultContract> ParseProfileLinkAsync(string profileLink)
    {
        Uri link;
        try
        {
            // Validation runs on the raw string and throws UrlException on a bad link. The Uri is
            // built from the trimmed text only after that check passes, and the discarded out
            // value is not used.
            UrlFormatter.ValidateControllerUrl(profileLink, null, out _);
            link = new Uri(profileLink.Trim());
        }
        catch (UrlException e)
        {
            // The link is truncated before it is logged, so the log never holds it whole.
            Log.Warn($"Refused profile link '{LogPackageHandler.TruncateProfileLink(profileLink)}': {e.Message}");
            return new ParseResultContract { Success = false, Response = e.UserFriendlyError };
        }

        // Removal comes only after validation, so a refused link leaves the old controller and its
        // profiles in place. The old URL must still be stored at this point so
        // RemoveControllerAsync can find the host whose CA it drops.
        await RemoveControllerAsync().ConfigureAwait(false);
        await _configuratorManager.RemoveProfilesControlledByAdminCollectivesAsync().ConfigureAwait(false);
        _configuratorManager.ControllerUrl = link;
        return new ParseResultContract { Success = true, Response = "The profile link was stored." };
    }

    private async Task<ParseResultContract> ParseCredentialsAsync(string? username, string? password)
    {
        // Empty strings count as missing just as null does, so a user name with an empty password
        // is refused and nothing is stored.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
        {
            return new ParseResultContract { Success = false, Response = "Both a user name and a password are needed." };
        }

        // The password is turned into SecureBytes at once, and only the user name appears in the
        // response.
        await _configuratorManager.StoreCredentialsAsync(new Credentials(username, SecureBytes.FromString(password)))
            .ConfigureAwait(false);
        return new ParseResultContract { Success = true, Response = $"The credentials of '{username}' were stored." };
    }

    private async Task<ParseResultContract> ParseAuthenticationCertificateAsync(string path, string? password)
    {
        // A null path never gets here because the caller checks it, and an empty one is refused
        // before any file is touched.
        if (path.Length == 0)
        {
            return new ParseResultContract { Success = false, Response = "An authentication certificate path is needed." };
        }

        // Only I/O, access, argument and cryptographic errors become a failed result. Any other
        // exception propagates to the caller of ParseConfigureParamsAsync.
        try
        {
            var name = await _configuratorManager.StoreAuthenticationCertAsync(path, password).ConfigureAwait(false);
            return new ParseResultContract { Success = true, Response = $"The authentication certificate '{name}' was stored." };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            Log.Warn($"Failed to store the authentication certificate: {e.Message}");
            return new ParseResultContract { Success = false, Response = $"The authentication certificate could not be read: {e.Message}" };
        }
    }

    /// <summary>
    /// Forgets the controller: its link, the CA pinned for its host and the profiles made from it.
    /// </summary>
    private async Task RemoveControllerAsync()
    {
        // The host is read before the URL is removed, because afterwards there would be no host to
        // find the pinned CA by. With no stored URL the CA step is skipped.
        var host = _configuratorManager.ControllerUrl?.Host;
        if (host != null)
        {
            await _configuratorManager.RemoveCaCertAsync(host).ConfigureAwait(false);
        }

        await _configuratorManager.RemoveControllerUrlAsync().ConfigureAwait(false);
        // Every profile the setup returns is removed, not only those that came from this
        // controller.
        foreach (var profile in await _setup.FetchAllProfilesAsync().ConfigureAwait(false))
        {
            await _setup.RemoveProfileAsync(profile).ConfigureAwait(false);
        }
    }
}
