using System.Text.Json;
using ControllerStandIn;

// Usage: controller-stand-in CONFIG.json
// Starts the stand-in controller and prints the profile link of each identity provider.
var config = JsonSerializer.Deserialize<ControllerConfig>(File.ReadAllText(args[0]),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
await using var server = await ControllerServer.StartAsync(config);
foreach (var provider in config.IdentityProviders)
{
    Console.WriteLine($"{provider.Name}: {server.ProfileLink(provider.Name)}");
}

await server.WaitForShutdownAsync();
