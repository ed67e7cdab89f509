using System.Globalization;

namespace Shared.Client.Resources;

/// <summary>
/// Looks up texts by key. English is the only language shipped; an unknown key is returned as it is.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> English = new()
    {
        ["Exception.ConnectionFail"] = "The connection failed.",
        ["Warning.SignOutAfterIdle"] = "You were signed out after being idle."
    };

    public static string Localize(string key)
    {
        return English.TryGetValue(key, out var text) ? text : key;
    }

    public static void SetLanguageFromLocale(string locale)
    {
        CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(locale);
    }
}
