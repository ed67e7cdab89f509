/*
 * Names a token's validity as one of three states.
 */
namespace Shared.Client.Tokens;

public enum TokenValidity
{
    Valid,
    Expiring,
    Expired
}
