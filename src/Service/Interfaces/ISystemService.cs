/*
 * Declares an asynchronously disposable service whose start call may block.
 */
namespace Shared.Service.Interfaces;

public interface ISystemService : IAsyncDisposable
{
    Task StartServiceAsync(bool blocking = false);
}
