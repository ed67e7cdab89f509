/*
 * Five client kinds; values follow declaration order, Desktop 0 to Sso 4.
 */
namespace Shared.Client.DeviceClaims;

public enum ClientType
{
    Desktop,
    Headless,
    Web,
    Connector,
    Sso
}
