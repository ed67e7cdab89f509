namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Makes the text channel of a site.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}
