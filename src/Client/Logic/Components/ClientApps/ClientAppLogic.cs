/*
 * Merges entitled apps with the apps the gateways offer into the shortcut store the action center
 * shows, and turns the action center's press and cancel events into queued work. The event
 * handlers only enqueue closures. Each ProcessAsync call refreshes the store, drains the queue in
 * order, then lets the AppInteractionHandler advance its interactions. ParseEntitlementToken
 * replaces the entitled list. Dispose unhooks the events, cancels interactions and empties the
 * store.
 */
using System.Collections.Concurrent;
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps the entitlements grant and the gateways offer, as the UI's shortcuts. A shortcut the
/// user opens asks its remedies first; the business loop handles the presses in order.
/// </summary>
public class ClientAppLogic : IDisposable
{
    private readonly ClientAppSource _clientAppSource;
    private readonly ActionCenter _actionCenter;
    private readonly UserActionLifeCycleLogic _userActionLifeCycleLogic;
    private readonly AppShortcutStore _store = new();
    private readonly AppInteractionHandler _appInteractionHandler;
    /// <summary>
    /// A concurrent queue, because the action center's events may enqueue on another thread while
    /// ProcessAsync dequeues.
    /// </summary>
    private readonly ConcurrentQueue<Func<Task>> _presses = new();
    private List<ClientApp> _entitledApps = [];

    public ClientAppLogic(UserActionLifeCycleLogic userActionLifeCycleLogic, ClientAppSource clientAppSource, ActionCenter actionCenter)
    {
        _clientAppSource = clientAppSource;
        _actionCenter = actionCenter;
        _userActionLifeCycleLogic = userActionLifeCycleLogic;
        _appInteractionHandler = new AppInteractionHandler(_store, userActionLifeCycleLogic, actionCenter);
        _actionCenter.AppShortcutStore = _store;
        _actionCenter.OnAppTriggered += HandleAppTriggered;
        _actionCenter.OnAppCancelled += HandleAppCancelled;
    }

    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
        // Each site's apps are parsed with that site's name. The list is replaced, not merged, so
        // an app missing from the new tokens disappears at the next ProcessAsync.
        _entitledApps = siteEntitlements.SelectMany(site => ClientAppParser.ParseSiteApps(site.SiteName, new AppsContract { Apps = site.Apps }))
            .ToList();
    }

    /// <summary>
    /// Shows the apps when they changed (a gateway's app wins over the entitlement's of the same
    /// id), then handles the presses and the next remedy of the app being opened.
    /// </summary>
    public async Task ProcessAsync()
    {
        var gatewayApps = _clientAppSource.ClientApps;
        // Entitled apps come first, then all gateway apps; entitled a and b with gateway apps b
        // (same id) and c give a, gateway b, c.
        var apps = _entitledApps.Where(app => gatewayApps.All(offered => offered.Id != app.Id)).Concat(gatewayApps).ToList();
        // Replace returns false for an unchanged sequence, so the same store instance is
        // reassigned to the action center only when its content changed.
        if (_store.Replace(apps))
        {
            _actionCenter.AppShortcutStore = _store;
        }

        // TryDequeue runs until the queue is empty, so presses enqueued during this drain are
        // handled in this same call.
        while (_presses.TryDequeue(out var press))
        {
            await press().ConfigureAwait(false);
        }

        await _appInteractionHandler.SynchronizeInteractionsAsync().ConfigureAwait(false);
    }

    private void HandleAppTriggered(string id, Guid? liveAppInstance) => _presses.Enqueue(async () =>
    {
        try
        {
            await _appInteractionHandler.HandleAppPressedAsync(id, liveAppInstance).ConfigureAwait(false);
        }
        catch (MissingIdException e)
        {
            // An id that cannot be found ends as a warning plus an unsupported-shortcut notice.
            // Any other exception propagates out of ProcessAsync, and the presses still queued
            // wait for the next call.
            Log.Warn(e.Message);
            await _userActionLifeCycleLogic.ConsumeAsync(new UnsupportedShortcutConsumable(id)).ConfigureAwait(false);
        }
    });

    private void HandleAppCancelled(string id) => _presses.Enqueue(() =>
    {
        _appInteractionHandler.HandleAppCancelled(id);
        return Task.CompletedTask;
    });

    public void Dispose()
    {
        _actionCenter.OnAppTriggered -= HandleAppTriggered;
        _actionCenter.OnAppCancelled -= HandleAppCancelled;
        _appInteractionHandler.HandleAppCancelled("");
        // Emptying the store and handing it back leaves the UI with no shortcuts.
        _store.Clear();
        _actionCenter.AppShortcutStore = _store;
    }
}
