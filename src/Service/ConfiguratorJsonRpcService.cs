/*
 * Serves configuration requests over JSON-RPC through StreamJsonRpc: reading, removing and sending
 * configuration, requesting a reload and reporting status. Parsing and storage go to the
 * ConfigureParser, while reload, status and the suspended flag come from the
 * IServiceConfigHandler. Removing, sending and reload requests all end in ReloadServiceAsync,
 * which reloads the handler and then calls the subclass's Logout. While the handler reports
 * Suspended, responses carry a notice that changes apply later, rather than an error.
 */
using System.Linq;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Shared.Utility.Json;
using StreamJsonRpc;

namespace Shared.Service;

public abstract class ConfiguratorJsonRpcService
{
    /// <summary>
    /// Added to a response whenever the handler is suspended; the request itself is still processed
    /// and reloaded.
    /// </summary>
    private const string SuspendedMessage = "Client is suspended due to Full Client currently running. Changes will apply when the headless client resumes.";
    private readonly ConfigureParser _configureParser;
    private readonly IServiceConfigHandler _configHandler;

    /// <summary>
    /// Passed unchanged to GetConfigAsync; the base class never sets it.
    /// </summary>
    protected bool IgnoreAuthenticationParameters;

    [JsonRpcMethod("logout")]
    protected abstract void Logout();

    protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
    {
        _configureParser = configureParser;
        _configHandler = configHandler;
    }

    [JsonRpcMethod("get-config")]
    public async Task<StoredConfigurationContract> GetConfig()
    {
        Log.Info("Received get config request");
        return await _configureParser.GetConfigAsync(IgnoreAuthenticationParameters).ConfigureAwait(false);
    }

    [JsonRpcMethod("remove-config")]
    public async Task<GenericContract> RemoveConfig()
    {
        Log.Info("Received request to remove config");
        var result = await _configureParser.RemoveConfigAsync().ConfigureAwait(false);
        // The suspended notice overwrites whatever Message the parser returned.
        if (_configHandler.Suspended)
        {
            result.Message = SuspendedMessage;
        }
            
        // The reload runs whether or not the removal reported success.
        await ReloadServiceAsync().ConfigureAwait(false);

        return result;
    }

    [JsonRpcMethod("send-config", UseSingleObjectParameterDeserialization = true)]
    public async Task<ConfigurationResponseContract> SendConfig(ConfigurationContract config)
    {
        // Only the first quarter of the link is logged: a 40-character link logs as its first 10
        // characters plus "...". The full value is restored before parsing.
        var profileLink = config.ProfileLink;
        if (profileLink != null)
        {
            // retain but hide profile link in log
            config.ProfileLink = profileLink[..(profileLink.Length / 4)] + "...";
        }

        Log.Info("Received requested configuration '" + config.ToJson() + "'");
        config.ProfileLink = profileLink;

        var res = await _configureParser.ParseConfigureParamsAsync(config).ConfigureAwait(false);
        // The reload comes after parsing and runs even if every entry failed.
        await ReloadServiceAsync().ConfigureAwait(false);

        // Overall success means at least one entry succeeded. Null entries count as failures, and
        // an empty list gives false.
        var success = res.Any(result => result?.Success ?? false);
        if (success)
        {
            res.Add(new ParseResultContract
            {
                Success = true,
                Response = "The client is going to apply the new configuration. Check client status to see the result."
            });
        }

        // This is appended regardless of success, so a failed send can still carry a Success=true
        // entry with the suspended notice.
        if (_configHandler.Suspended)
        {
            res.Add(new ParseResultContract
            {
                Success = true,
                Response = SuspendedMessage
            });
        }

        return new ConfigurationResponseContract
        {
            Success = success,
            Results = res
        };
    }

    [JsonRpcMethod("request-reload")]
    public async Task<GenericContract> RequestReload()
    {
        Log.Info("Received reload request");

        await ReloadServiceAsync().ConfigureAwait(false);

        return new GenericContract
        {
            Success = true,
            Message = _configHandler.Suspended ? SuspendedMessage : null
        };
    }

    /// <summary>
    /// Logout runs only after ReloadAsync completes, and not at all if it throws.
    /// </summary>
    private async Task ReloadServiceAsync()
    {
        await _configHandler.ReloadAsync().ConfigureAwait(false);
        Logout();
    }

    [JsonRpcMethod("get-status")]
    public StatusResponseContract GetStatus()
    {
        return _configHandler.GetStatus(null);
    }

    [JsonRpcMethod("get-status", UseSingleObjectParameterDeserialization = true)]
    public StatusResponseContract GetStatus(StatusContract statusContract)
    {
        // statusContract may be null; the null-conditional keeps the log line from throwing, and
        // the null is passed on.
        Log.Debug("Received requested status '" + statusContract?.ToJson() + "'");
        return _configHandler.GetStatus(statusContract);
    }
}
