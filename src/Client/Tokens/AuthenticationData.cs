using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// What sign-in gave: the claims token and the settings that came with it.
/// </summary>
public record AuthenticationData(
    ClaimsToken? ClaimsToken,
    List<OnDemandClaimContract> OnDemandClaims,
    List<DeviceScriptChecksumContract> DeviceScriptChecksums,
    string? OnBoardingCookie,
    List<string> DnsServers,
    List<string> DnsSearchDomains,
    bool BlockLocalDnsRequests,
    bool EnforceWindowsNetworkProfileAsDomain,
    PasswordWarningContract? PasswordWarning,
    int InactivityTimeoutMinutes,
    bool NetworkInactivityTimeoutEnabled);
