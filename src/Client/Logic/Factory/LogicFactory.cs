using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Telemetry;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Joins the setup, the UI facade and the session collection into the business loop.
/// </summary>
public class LogicFactory
{
    private readonly SetupLogic _setupLogic;
    private readonly StatusProvider _statusProvider;
    private readonly SessionCollectionLogic _sessionCollectionLogic;
    private readonly int _processLoopWait;

    public LogicFactory(SetupLogic setupLogic, StatusProvider statusProvider, SessionCollectionLogic sessionCollectionLogic,
        int processLoopWait, Os osInformation, TelemetryBootstrapper telemetryBootstrapper)
    {
        _setupLogic = setupLogic;
        _statusProvider = statusProvider;
        _sessionCollectionLogic = sessionCollectionLogic;
        _processLoopWait = processLoopWait;
        OsInformation = osInformation;
        TelemetryBootstrapper = telemetryBootstrapper;
        _statusProvider.SessionCollectionLogic = sessionCollectionLogic;
    }

    public Os OsInformation { get; }

    public TelemetryBootstrapper TelemetryBootstrapper { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady)
    {
        return BusinessLogic.CreateAsync(_setupLogic, _statusProvider, _sessionCollectionLogic, _processLoopWait, waitForReady);
    }
}
