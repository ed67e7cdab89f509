namespace Shared.Client.Tokens;

/// <summary>
/// Expiring and WillExpireSoon are one value under two names.
/// </summary>
public enum TokenValidity
{
    Valid,
    Expiring,
    WillExpireSoon = Expiring,
    Expired
}
