using GatewayStandIn;

// Usage: gateway-stand-in CONTROLLER-DATA-DIRECTORY PORT
// Serves tunnels with a certificate from the controller's CA. Lines on standard input push to the
// connected clients: "routes 10.1.2.0/24 ...", "excluded 10.1.3.0/24 ...", "health TOTAL UNHEALTHY",
// "push METHOD JSON-PARAMS" (a control channel notification) and "drop". Its trace collector
// prints each body it receives.
await using var gateway = GatewayServer.Start(args[0], int.Parse(args[1]));
Console.WriteLine($"Gateway on 127.0.0.1:{gateway.Port}, OTLP collector on http://127.0.0.1:{gateway.Collector.Port}/v1/traces");
// Ctrl-C and SIGTERM reach the collector's web host, whose shutdown ends the stand-in as the end of
// standard input does.
await await Task.WhenAny(Task.Run(async () =>
{
    while (Console.ReadLine() is { } line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "routes":
                await gateway.PushAsync(GatewayServer.Routes, Packets.Routes(words.Skip(1)));
                break;
            case "excluded":
                await gateway.PushAsync(GatewayServer.ExcludedRoutes, Packets.Routes(words.Skip(1)));
                break;
            case "push":
                await gateway.PushMethodAsync(words[1], System.Text.Json.Nodes.JsonNode.Parse(string.Join(' ', words.Skip(2)))!);
                break;
            case "health":
                await gateway.PushAsync(GatewayServer.AppHealth, Packets.AppHealth(uint.Parse(words[1]), uint.Parse(words[2])));
                break;
            case "drop":
                gateway.DropConnections();
                break;
        }
    }
}), gateway.Collector.WaitForShutdownAsync());
