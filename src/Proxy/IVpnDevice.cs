namespace Shared.Proxy;

/// <summary>
/// Carries the tunnels of a deployment.
/// </summary>
public interface IVpnDevice
{
    void Connect();
    Task DeployAsync(string deploymentJson, string p12, string ca);
    void Logout(bool undeploy = true);
}
