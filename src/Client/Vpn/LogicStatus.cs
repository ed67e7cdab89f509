namespace Shared.Client.Vpn;

/// <summary>
/// Working while a component still has changes to carry out.
/// </summary>
public enum LogicStatus
{
    Idle,
    Working
}
