/*
 * Holds every setting in one in-memory Data object loaded from a JSON file. Each getter reads that
 * object, and each setter changes it and writes the whole file back through a .tmp file moved over
 * the target. The constructor loads the file at once, while Reload and Wipe replace the object
 * wholesale. One lock covers loading, wiping and every change with its save; getters read without
 * it. IsService and ScriptsPath come from the constructor and are never saved.
 */
using System.Text.Json.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Utility.Json;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// The settings kept in one JSON file, written again on every change. Its keys are the
/// interface's JSON names.
/// </summary>
public class JsonSettingsManager : ISettingsManager
{
    private readonly string _path;
    private readonly object _lock = new();
    /// <summary>
    /// Reload and Wipe replace this object; setters only change it, and only under the lock.
    /// </summary>
    private Data _data = new();

    public JsonSettingsManager(string path, bool isService, string scriptsPath)
    {
        _path = path;
        IsService = isService;
        ScriptsPath = scriptsPath;
        // Loading here means the properties hold the file's values from the moment the manager
        // exists.
        Reload();
    }

    public bool IsService { get; }

    public string ScriptsPath { get; }

    /// <summary>
    /// No setter writes this, so it comes from the file or from the Data default. A missing file
    /// therefore gives a ConnectingStatusTimeout of 30 seconds.
    /// </summary>
    public TimeoutSettings TimeoutSettings => _data.TimeoutSettings;

    public Uri? ControllerUrl { get => _data.ControllerUrl; set => Update(d => d.ControllerUrl = value); }
    public bool AutoStart { get => _data.AutoStart; set => Update(d => d.AutoStart = value); }
    public bool AutoSaml { get => _data.AutoSaml; set => Update(d => d.AutoSaml = value); }
    public bool HasPendingVersionUpdate { get => _data.HasPendingVersionUpdate; set => Update(d => d.HasPendingVersionUpdate = value); }
    public bool HasUserApproval { get => _data.HasUserApproval; set => Update(d => d.HasUserApproval = value); }
    public List<string>? DefaultProfiles { get => _data.DefaultProfiles; set => Update(d => d.DefaultProfiles = value); }
    public bool PinCaching { get => _data.PinCaching; set => Update(d => d.PinCaching = value); }
    public string Profile { get => _data.Profile!; set => Update(d => d.Profile = value); }
    public string? ManagedAppConfig { get => _data.ManagedAppConfig; set => Update(d => d.ManagedAppConfig = value); }

    public IReadOnlyList<string>? ProfilesControlledByAdminCollectives
    {
        get => _data.ProfilesControlledByAdminCollectives;
        // The list is copied on set, so later changes to the caller's list do not reach the saved
        // settings.
        set => Update(d => d.ProfilesControlledByAdminCollectives = value?.ToList());
    }

    public UiControllerSettingsContract? UiControllerSettings { get => _data.UiControllerSettings; set => Update(d => d.UiControllerSettings = value); }
    public bool NoIntroMessage { get => _data.NoIntroMessage; set => Update(d => d.NoIntroMessage = value); }
    public string? ConfirmedMessageOfTheDay { get => _data.ConfirmedMessageOfTheDay; set => Update(d => d.ConfirmedMessageOfTheDay = value); }

    public string? PreferredAuthenticationCertificateName
    {
        get => _data.PreferredAuthenticationCertificateName;
        set => Update(d => d.PreferredAuthenticationCertificateName = value);
    }

    /// <summary>
    /// Reads the file again; a missing file gives the defaults.
    /// </summary>
    public void Reload()
    {
        lock (_lock)
        {
            // A file whose JSON deserializes to null also gives the defaults.
            _data = File.Exists(_path) ? Serializer.ToObject<Data>(File.ReadAllText(_path)) ?? new Data() : new Data();
        }
    }

    public void Wipe()
    {
        lock (_lock)
        {
            // The defaults replace the data only after the file is gone, so an exception from the
            // delete leaves both as they were.
            File.Delete(_path);
            _data = new Data();
        }
    }

    /// <summary>
    /// Applies the change and saves under one lock, so two setters cannot interleave their writes.
    /// If saving throws, the in-memory change has already been made.
    /// </summary>
    private void Update(Action<Data> change)
    {
        lock (_lock)
        {
            change(_data);
            // GetFullPath makes a bare file name work: its directory resolves to the current
            // directory instead of an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // Writing a sibling file and moving it over the settings file replaces the file in one
            // step.
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, Serializer.ToJson(_data, Serializer.IndentedJson));
            File.Move(temporary, _path, true);
        }
    }

    /// <summary>
    /// JsonPropertyName pins each key, so renaming a property in code leaves the file's keys
    /// unchanged unless the attribute changes too.
    /// </summary>
    private class Data
    {
        [JsonPropertyName("TimeoutSettings")] public TimeoutSettings TimeoutSettings { get; set; } = new();
        [JsonPropertyName("ControllerUrl")] public Uri? ControllerUrl { get; set; }
        [JsonPropertyName("AutoStart")] public bool AutoStart { get; set; }
        [JsonPropertyName("AutoSaml")] public bool AutoSaml { get; set; }
        [JsonPropertyName("HasPendingVersionUpdate")] public bool HasPendingVersionUpdate { get; set; }
        [JsonPropertyName("HasUserApproval")] public bool HasUserApproval { get; set; }
        [JsonPropertyName("DefaultProfiles")] public List<string>? DefaultProfiles { get; set; }
        [JsonPropertyName("PinCaching")] public bool PinCaching { get; set; }
        [JsonPropertyName("Profile")] public string? Profile { get; set; }
        [JsonPropertyName("ManagedAppConfig")] public string? ManagedAppConfig { get; set; }
        [JsonPropertyName("ProfilesControlledByAdminCollectives")] public List<string>? ProfilesControlledByAdminCollectives { get; set; }
        [JsonPropertyName("UiControllerSettings")] public UiControllerSettingsContract? UiControllerSettings { get; set; }
        [JsonPropertyName("NoIntroMessage")] public bool NoIntroMessage { get; set; }
        [JsonPropertyName("ConfirmedMessageOfTheDay")] public string? ConfirmedMessageOfTheDay { get; set; }
        [JsonPropertyName("PreferredAuthenticationCertificateName")] public string? PreferredAuthenticationCertificateName { get; set; }
    }
}
