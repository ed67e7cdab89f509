/*
 * Mutable holder for client update state: pending, updating, downloading and error flags, an error
 * message and an update link. AppSettings creates one instance per settings object.
 */
namespace Shared.Client.App;

public class UpdateClientData
{
    public bool HasPendingVersionUpdate { get; set; }

    public bool IsClientUpdating { get; set; }

    public bool IsDownloading { get; set; }

    public bool HasError { get; set; }
    public string? ErrorMessage { get; set; }
    public bool IsUpgradableGnomeSoftware { get; set; }
    public string? UpdateLink { get; set; }
}
