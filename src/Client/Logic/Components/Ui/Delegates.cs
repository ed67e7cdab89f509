/*
 * Declares the callback signatures for UI-facing events; the action center's weblink,
 * remote-session, SAML link, current-state and message-of-the-day events use them. A nullable Guid
 * parameter lets a caller name no live app instance, as the SAML link sent for a browser sign-in
 * does.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui
{
    public delegate void AppTriggeredDelegate(string id, Guid? liveAppInstance);
    public delegate void AppCancelledDelegate(string id);
    public delegate void WeblinkActivatedDelegate(string url);
    public delegate void RemoteSessionActivatedDelegate(RemoteSessionLaunchInfo info, Guid? liveAppInstance);
    public delegate void SamlLinkDelegate(string url, Guid? liveAppInstance);
    public delegate void SendCurrentStateDelegate();
    public delegate void MessageOfTheDayConfirmedDelegate(string? collective, string? message);
    public delegate void SuspendOrResumeDelegate();
    public delegate void CleanUpStateDelegate();
    public delegate void SendStoredSettingsDelegate(string? secureStorageBlob);
    public delegate void SendToastNotificationDelegate(bool success, ToastNotificationType notificationType);
    public delegate void SendUiNavigationDelegate(UiNavigationType navigationType);
    public delegate void SendOsNotificationDelegate(OsNotificationType notificationType);
    public delegate void ShutdownDelegate();
    public delegate void ReadyDelegate();
    public delegate void LogoutDelegate(bool clearCredentials, ErrorMessage? errorMessage);
    /// <summary>
    /// The only delegate here with a result: a multicast invocation returns the value of the last
    /// handler.
    /// </summary>
    public delegate bool RefreshSelectedProfileDelegate();
}
