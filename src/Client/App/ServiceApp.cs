/*
 * ServiceApp runs the business logic as a system service. It builds the logic without waiting for
 * readiness and serves requests through a ServiceListener. The listener's connections come from a
 * HeadlessConnectionFactory, which combines a ConfigureParser with a ServiceUiHandler.
 * StartServiceAsync starts the listener before the logic and, when blocking, waits for the logic
 * task to end. Disposal stops things in order: first the UI handler, then the logic, whose task it
 * waits for, then the listener. Finally the base class disposes the logic and telemetry.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;

    public ServiceApp(StatusProvider statusProvider, IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configuratorManager, IPlatformTools platformTools, LogicFactory logicFactory,
        string? workingDirectory = null) : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configuratorManager, platformTools);
        _serviceListener = new ServiceListener(
            communicationServerFactory,
            new HeadlessConnectionFactory(new ConfigureParser(configuratorManager, statusProvider.AppSettings.Setup),
                _serviceUiHandler),
            workingDirectory);
    }

    protected override async ValueTask DisposeAsyncCore()
    {
        _serviceUiHandler.Dispose();
        ShutdownBusinessLogic();
        // Waits for the logic task to end before disposing the listener that feeds it.
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        _serviceListener.Dispose();

        // The base shuts the business logic down a second time before disposing it.
        await base.DisposeAsyncCore().ConfigureAwait(false);
    }

    public async Task StartServiceAsync(bool blocking = false)
    {
        // Unlike App, the listener starts before the business logic is ready.
        _serviceListener.Start();
        await StartBusinessLogic().ConfigureAwait(false);
        if (blocking)
        {
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        }
    }
}
