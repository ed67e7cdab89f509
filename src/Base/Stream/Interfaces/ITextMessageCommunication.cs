namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// A stream of text messages, one at a time each way.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    Task<string> ReadMessageAsync();
    Task SendMessageAsync(string message);
}
