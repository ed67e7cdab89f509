/*
 * Controller address with an optional SPA configuration, both handed to the fetcher factory;
 * ToString gives an empty string without an address.
 */
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Controller.Types;

public class ControllerUrl
{
    public ControllerUrl(Uri? url, SpaConfig? spa = null)
    {
        Url = url;
        Spa = spa;
    }

    public Uri? Url { get; init; }

    public SpaConfig? Spa { get; init; }

    public override string ToString() => Url?.ToString() ?? "";
}
