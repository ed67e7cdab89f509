using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Drives the VPN driver with the session's sites. The driver itself is joined with the gateways.
/// </summary>
public class VpnDriverLogic(SiteStatusProvider siteStatusProvider) : IAsyncDisposable
{
    /// <summary>
    /// Seconds without traffic, as the driver reports them.
    /// </summary>
    public event Action<uint>? OnNetworkIdleStatus;

    public LogicStatus Status => LogicStatus.Idle;

    public Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public Task LogExtraInfoAsync() => Task.CompletedTask;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
