/*
 * Settings contract that also carries default logic for managed app configuration and
 * message-of-the-day confirmations. Many properties have default bodies that return null or false
 * and discard writes. On an implementer that does not override them, ProcessManagedAppConfig and
 * AddOrUpdateConfirmedMessageOfTheDay change nothing. A managed config is a flat JSON object. Keys
 * starting with "ag_" drive internal settings such as the controller URL and Safari
 * authentication. All other keys are exposed as device claims. Confirmed messages are kept as a
 * JSON map from collective to the last message that was confirmed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

public interface ISettingsManager
{
    /// <summary>
    /// The "ag_" prefix on these keys is what ManagedAppConfigDeviceClaims uses to leave them out
    /// of the claims.
    /// </summary>
    public static string ManagedAppConfigMainKey = "ag_config";
    public static string ManagedAppConfigControllerUrl = "ag_url";
    public static string ManagedAppConfigUseSafariForAuthentication = "ag_use_safari_for_external_authentication";

    [JsonPropertyName("TimeoutSettings")]
    TimeoutSettings TimeoutSettings { get; }

    [JsonPropertyName("IsWeb")]
    bool IsWeb => false;

    [JsonPropertyName("IsService")]
    bool IsService => false;

    [JsonPropertyName("ControllerUrl")]
    Uri? ControllerUrl { get; set; }

    [JsonPropertyName("ScriptsPath")]
    string ScriptsPath { get; }

    [JsonPropertyName("AutoStart")]
    bool AutoStart { get; set; }

    [JsonPropertyName("AutoSaml")]
    bool AutoSaml { get; set; }

    [JsonPropertyName("DefaultRememberMe")]
    bool DefaultRememberMe => false;

    [JsonPropertyName("HasPendingVersionUpdate")]
    bool HasPendingVersionUpdate { get; set; }

    [JsonPropertyName("HasUserApproval")]
    bool HasUserApproval { get; set; }
    [JsonPropertyName("DefaultProfiles")]
    public List<string>? DefaultProfiles { get => null; set { } }

    public bool UseSafariForAuthentication { get => false; set { } }

    [JsonPropertyName("PinCaching")]
    public bool PinCaching { get => false; set { } }

    public bool AreScriptsDisabled => false;

    public string? PreferredAuthenticationCertificateName { get => null; }

    [JsonPropertyName("Profile")]
    string Profile { get; set; }

    [JsonPropertyName("ManagedAppConfig")]
    public string? ManagedAppConfig { get => null; set { } }

    [JsonPropertyName("ProfilesControlledByAdminCollectives")]
    IReadOnlyList<string>? ProfilesControlledByAdminCollectives { get; set; }

    [JsonPropertyName("UiControllerSettings")]
    public UiControllerSettingsContract? UiControllerSettings { get => null; set { } }

    public bool NoIntroMessage { get => false; set { } }

    public bool ProtectionProfileMode => false;

    public string? ConfirmedMessageOfTheDay { get => null; set { } }

    /// <summary>
    /// A null deserialization result becomes an empty map. Each JsonElement is turned into text:
    /// string values give their content and a JSON true gives "True". Numbers and objects give
    /// their raw JSON text.
    /// </summary>
    public static Dictionary<string, string>? ParseManagedAppConfig(string? json)
    {
        return (Serializer.ToObject<Dictionary<string, JsonElement>>(json!) ?? [])
            .ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
    }

    /// <summary>
    /// Example: {"ag_url":"x","dept":"sales"} gives {"dept":"sales"}. A null or empty config gives
    /// an empty map.
    /// </summary>
    public Dictionary<string, object?> ManagedAppConfigDeviceClaims()
    {
        var claims = new Dictionary<string, object?>();

        var appConfig = ManagedAppConfig;
        if (!string.IsNullOrEmpty(appConfig))
        {
            try
            {
                var config = ParseManagedAppConfig(appConfig);
                if (config?.Keys != null)
                {
                    foreach (var key in config.Keys)
                    {
                        // Don't include internal app config keys as claims
                        if (key.StartsWith("ag_", StringComparison.InvariantCulture))
                        {
                            continue;
                        }

                        claims.Add(key, config[key]);
                    }
                }
            }
            catch (FormatException ex)
            {
                Log.Error($"Error while loading managed app config: {ex}");
            }
        }

        return claims;
    }

    void Wipe();

    /// <summary>
    /// enforced forces a reparse even when the text matches the stored config. Any exception is
    /// logged and swallowed.
    /// </summary>
    public void ProcessManagedAppConfig(string? provisionedConfig, bool enforced = false)
    {
        try
        {
            if (string.IsNullOrEmpty(provisionedConfig))
            {
                Log.Info("No managed app config found.");
                return;
            }
            // if current config and provisioned are the same, do nothing
            Log.Info("Found managed app config.");
            // Ordinal text comparison: the same JSON with different whitespace counts as new.
            if (!enforced && provisionedConfig == ManagedAppConfig)
            {
                return;
            }

            var config = ParseManagedAppConfig(provisionedConfig!);
            Log.Info("App config keys: " + string.Join(", ", config.Keys));

            // Update the global variables based on the parsed config.
            UseSafariForAuthentication = config.TryGetValue(ManagedAppConfigUseSafariForAuthentication, out var useSafari)
                                     && !string.IsNullOrEmpty(useSafari)
                                     && useSafari.Equals("true", StringComparison.OrdinalIgnoreCase);

            // The value is a semicolon-separated list, so "a;b" gives two default profiles and
            // "a;" keeps an empty entry; they take the place of the configured controller URL. If
            // the key is absent, DefaultProfiles and the controller URL keep their previous values.
            if (config.TryGetValue(ManagedAppConfigControllerUrl, out var controllerUrls) &&
                !string.IsNullOrEmpty(controllerUrls))
            {
                var profileLinks = controllerUrls.Split(";");
                DefaultProfiles = profileLinks.ToList();
                Log.Info("Found managed profile links: " +
                         string.Join(", ", DefaultProfiles.Select(LogPackageHandler.TruncateProfileLink)));
                ControllerUrl = null;
            }

            // Stored last, so a config that throws while being applied is not recorded and is
            // processed again on the next call.
            ManagedAppConfig = provisionedConfig;
        }
        catch (Exception ex)
        {
            Log.Error($"Invalid managed app config: {ex}");
        }
    }

    /// <summary>
    /// Reads currentJson as a flat string-to-string map, where null or whitespace starts an empty
    /// one, sets the key and serializes the result. Example: {"c1":"hi"} with c2 = "yo" gives
    /// {"c1":"hi","c2":"yo"}.
    /// </summary>
    public string AddOrUpdateSetting(string? currentJson, string key, string value)
    {
        var config = string.IsNullOrWhiteSpace(currentJson)
            ? new()
            : Serializer.ToObject<Dictionary<string, string>>(currentJson) ?? new Dictionary<string, string>();

        if (config.ContainsKey(key))
        {
            config[key] = value;
        }
        else
        {
            config.TryAdd(key, value);
        }

        return Serializer.ToJson(config);
    }

    /// <summary>
    /// If either argument is null, all stored confirmations are cleared, not only the one for this
    /// collective. Otherwise this collective's earlier message is replaced.
    /// </summary>
    public void AddOrUpdateConfirmedMessageOfTheDay(string? collective, string? message)
    {
        var messages = ConfirmedMessageOfTheDay;
        ConfirmedMessageOfTheDay = collective == null || message == null
            ? null
            : AddOrUpdateSetting(messages, collective, message);
    }

    /// <summary>
    /// True only when collective is non-null, has a stored entry, and message equals that entry
    /// exactly, with case-sensitive comparison.
    /// </summary>
    public bool IsConfirmedMessageOfTheDay(string? collective, string? message)
    {
        var confirmedMessageOfTheDay = ConfirmedMessageOfTheDay;
        var messageOfTheDayDictionary = string.IsNullOrWhiteSpace(confirmedMessageOfTheDay)
            ? null
            : Serializer.ToObject<Dictionary<string, string>>(confirmedMessageOfTheDay);

        return collective != null
               && messageOfTheDayDictionary?.TryGetValue(collective, out string? value) == true
               && message == value;
    }
}
