using VpnDriverStandIn;

// Usage: vpn-driver-stand-in PORT
// The TUN driver stand-in the service reaches with --tun-driver-port PORT. Prints every call.
await using var driver = VpnDriverServer.Start(int.Parse(args[0]));
Console.WriteLine($"VPN driver on 127.0.0.1:{driver.Port}");
await Task.Delay(Timeout.Infinite);
