namespace Shared.Client.Vpn.Exceptions;

/// <summary>
/// The driver cannot carry the sites any more; the session signs out.
/// </summary>
public class VpnDriverMalfunctionException(string message) : Exception(message);
