using VpnDriverStandIn;

// Usage: vpn-driver-stand-in PORT
// The TUN driver stand-in the service reaches with --tun-driver-port PORT. Prints every call.
// Lines on standard input: "pause" and "resume" tell the clients so.
await using var driver = VpnDriverServer.Start(int.Parse(args[0]));
Console.WriteLine($"VPN driver on 127.0.0.1:{driver.Port}");
while (Console.ReadLine() is { } line)
{
    if (line.Trim() is "pause" or "resume")
    {
        await driver.PauseAsync(line.Trim() == "pause");
    }
}

await Task.Delay(Timeout.Infinite);
