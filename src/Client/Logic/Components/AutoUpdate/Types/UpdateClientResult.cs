/*
 * Payload of update progress events: the state, plus an optional link and a flag filled in by the
 * raiser.
 */
namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public class UpdateClientResult
{
    public UpdateClientState State { get; set; }

    public string? UpdateLink { get; set; }

    public bool IsUpgradableGnomeSoftware { get; set; }
}

public enum UpdateClientState
{
    Downloading,
    Downloaded,
    Error
}
