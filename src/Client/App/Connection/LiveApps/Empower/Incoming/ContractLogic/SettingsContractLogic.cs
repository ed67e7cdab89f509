/*
 * Applies the UI's settings calls through the status provider. Each answers with the value read
 * back afterwards rather than the one the UI sent, so the UI learns what actually took effect.
 * Entitlements are only read, with nothing changed.
 */
using System.Globalization;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetAutoStartContractLogic(SetAutoStartContract contract) : ContractLogic<SetAutoStartContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoStart(Contract.AutoStart);
        // AutoStart is read from AppSettings after SetAutoStart, not copied from the contract.
        return Task.FromResult<object?>(statusProvider.AppSettings.AutoStart);
    }
}

public class SetAutoSamlContractLogic(SetAutoSamlContract contract) : ContractLogic<SetAutoSamlContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        statusProvider.SetAutoSaml(Contract.AutoSaml);
        // Same pattern: the stored AutoSaml after the call is the answer.
        return Task.FromResult<object?>(statusProvider.AppSettings.AutoSaml);
    }
}

public class SetPinCachingContractLogic(SetPinCachingContract contract) : ContractLogic<SetPinCachingContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        statusProvider.SetPinCaching(Contract.PinCaching);
        return Task.FromResult<object?>(statusProvider.AppSettings.PinCaching);
    }
}

public class SetLocaleContractLogic(SetLocaleContract contract) : ContractLogic<SetLocaleContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale!);
        // The answer is CurrentUICulture.Name as read after SetLocale, not the requested locale
        // string.
        return Task.FromResult<object?>(CultureInfo.CurrentUICulture.Name);
    }
}

/// <summary>
/// The UI reports where it runs; the contract has no version, so none is passed on.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : ContractLogic<SetSystemInformationContract>(contract)
{
    public override Task<object?> RespondAsync(StatusProvider statusProvider)
    {
        // Locale and Os are passed with null-forgiving operators; DeviceId, Browser and Host may
        // be null.
        statusProvider.SetSystemInformation(Contract.Locale!, Contract.Os!, null!, Contract.DeviceId, Contract.Browser, Contract.Host);
        // The answer is AppSettings.BrowserHost read back after the call.
        return Task.FromResult<object?>(statusProvider.AppSettings.BrowserHost);
    }
}

public class GetEntitlementsContractLogic(EmptyContract contract) : ContractLogic<EmptyContract>(contract)
{
    /// <summary>
    /// The entitlements come from the session details handler as they are at call time.
    /// </summary>
    public override Task<object?> RespondAsync(StatusProvider statusProvider) =>
        Task.FromResult<object?>(statusProvider.SessionDetailsHandler.GetEntitlementsContracts());
}
