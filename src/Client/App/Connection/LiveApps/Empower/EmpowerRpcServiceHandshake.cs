using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower;

/// <summary>
/// The UI's side of the host: every public method of a subclass is a call the UI may make.
/// </summary>
public abstract class EmpowerRpcServiceHandshake(StatusProvider statusProvider)
{
    protected StatusProvider StatusProvider { get; } = statusProvider;
}
