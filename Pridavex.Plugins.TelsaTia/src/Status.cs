using Belnetia.Pridavex.Model.Domain;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// The client's service status (belnetia.Clients.StatusId) as the consumers set and test it; the values are
    /// the model's Client.StatusId_ constants.
    /// </summary>
    public enum Status
    {
        Installing = Client.StatusId_Installing,
        Installed = Client.StatusId_Installed,
        InstallOrReinstallFailed = Client.StatusId_InstallFailure,
        Uninstalling = Client.StatusId_Uninstalling,
        RemovedOrUninstalled = Client.StatusId_Uninstalled
    }
}
