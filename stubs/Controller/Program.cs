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

// "approve USER" on standard input approves that user's pending push sign-in.
_ = Task.Run(() =>
{
    while (Console.ReadLine() is { } line)
    {
        if (line.Split(' ', 2) is ["approve", var user])
        {
            Console.WriteLine(server.ApprovePush(user) ? $"Approved {user}." : $"No push pending for {user}.");
        }
    }
});
await server.WaitForShutdownAsync();
