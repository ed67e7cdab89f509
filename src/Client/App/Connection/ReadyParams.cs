/*
 * Carries an auto-login flag and an optional stored settings string.
 */
namespace Shared.Client.App.Connection;

public class ReadyParams
{
    public bool AutoLogin { get; set; }

    public string? StoredSettingsBlob { get; set; }
}
