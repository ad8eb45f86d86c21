using System;
using System.Data;
using System.Linq;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.Domain;

namespace Belnetia.Pridavex.Data.Helpers
{
    /// <summary>
    /// One client's row (belnetia.Clients with its data status, OS type, site key and online state) and the
    /// remediation of a client stuck installing or uninstalling, or whose endpoint the console doesn't know:
    /// the agent procedure that checks the endpoint runs again, its answer (a consumer in Pridavex.Plugins.TelsaTia) sets the status, and after
    /// MaxAttempts tries the client is marked failed.
    /// </summary>
    public class EndpointRemediationHelper
    {
        public static readonly TimeSpan InstallingGraceDelay = TimeSpan.FromHours(1);
        public static readonly TimeSpan UninstallingGraceDelay = TimeSpan.FromHours(1);
        public const int MaxAttempts = 3;

        private const string ClientQuery = "SELECT cl.*, ISNULL(cs.DataStatus, 0) AS DataStatus, uii.osType, ISNULL(pi.PortalKey, '') AS PortalKey, ISNULL(albl.online, 0) AS Online\r\n" +
            "FROM belnetia.Clients cl LEFT OUTER JOIN dbo.userIpInfo uii on cl.Id= uii.agentGuid\r\n    LEFT OUTER JOIN belnetia.ClientStatus cs on cl.Id=cs.ClientId\r\n    LEFT OUTER JOIN belnetia.PortalInfo pi on cl.PortalId=pi.Id\r\n    LEFT OUTER JOIN vagentlabel albl ON albl.agentGuid = cl.Id\r\nWHERE cl.Id=@agentGuid";

        public EndpointRemediationHelper(DataRow row)
        {
            AgentGuid = row["Id"].ToString();
            PartitionId = Convert.ToDecimal(row["PartitionId"]);
            StatusId = Convert.ToInt32(row["StatusId"]);
            Status = Client.SubStatus.GetInstanceFromStatusText(row["Status"] as string);
            DataStatus = Convert.ToInt32(row["DataStatus"]);
            EndPointOsType = PridavexHelper.ParseOsType(row["osType"] as string);
            SiteKey = row["PortalKey"].ToString();
            Online = Convert.ToInt32(row["Online"]);
        }

        /// <summary>The helper for one client; throws when the client has no row.</summary>
        public static EndpointRemediationHelper GetInstanceForClient(string agentGuid)
        {
            var row = ADOGateway.FillDataTable(ClientQuery, ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(agentGuid)))
                .Rows.Cast<DataRow>().FirstOrDefault();
            if (row == null)
            {
                throw new ArgumentException($"No client row for agent[{agentGuid}]");
            }
            return new EndpointRemediationHelper(row);
        }

        public string AgentGuid { get; }
        public decimal PartitionId { get; }
        public int StatusId { get; private set; }
        public Client.SubStatus Status { get; private set; }
        public int DataStatus { get; }
        public string EndPointOsType { get; }
        public string SiteKey { get; }
        public int Online { get; }

        public void UpdateClientStatus(int statusId, string statusText = null)
        {
            new DataTasks().SetClientStatus(AgentGuid, statusId, statusText);
            StatusId = statusId;
            Status = Client.SubStatus.GetInstanceFromStatusText(statusText);
        }

        public void RunScriptForOs(int? macScriptId, int? win64OrBothScriptId, int? win32ScriptId = null, double incSecs = 0, bool throwIfUnresolved = true)
        {
            BelnetiaHelper.RunScriptForOs("*system*", AgentGuid, EndPointOsType, macScriptId, win64OrBothScriptId, win32ScriptId, incSecs, throwIfUnresolved);
        }

        /// <summary>Installing too long: check again whether it is installed (VerifyInstalledHealthCheckConsumer answers).</summary>
        public void ProcessInstallingRemediationTask()
        {
            Retry(Client.SubStatus.ReInstallingStatus, Client.StatusId_InstallFailure, Client.SubStatus.ReInstallingFailed,
                () => RunScriptForOs(ScriptId.WR_Mac_HealthCheck_IsInstalled, ScriptId.WR_Install_HealthCheck_6432));
        }

        /// <summary>Uninstalling too long: check again whether it is gone (VerifyInstalledHealthCheckConsumer answers).</summary>
        public void ProcessUninstallingRemediationTask()
        {
            Retry(Client.SubStatus.ReUninstallingStatus, Client.StatusId_UninstallFailure, Client.SubStatus.ReUninstallingFailed,
                () => RunScriptForOs(ScriptId.WR_Mac_HealthCheck_IsInstalled, ScriptId.WR_Install_HealthCheck_6432));
        }

        /// <summary>Installed, but the console doesn't know the endpoint: ask the endpoint for its status and site key again.</summary>
        public void ProcessEndpointApiErrorRemediationTask()
        {
            Retry(Client.SubStatus.SiteKeyValidatingStatus, StatusId, Client.SubStatus.SiteKeyValidatingFailed,
                () => RunScriptForOs(ScriptId.Belnetia_Mac_Get_Scan_Status, ScriptId.Belnetia_Registry_Status_64, ScriptId.Belnetia_Registry_Status_32));
        }

        /// <summary>Counts the tries in the status text; runs the check again, or marks the client failed after MaxAttempts.</summary>
        private void Retry(string subStatus, int failedStatusId, string failedSubStatus, Action runCheck)
        {
            var tries = Status.Matches(StatusId, subStatus) ? Status.Count ?? 0 : 0;
            if (tries >= MaxAttempts)
            {
                UpdateClientStatus(failedStatusId, new Client.SubStatus(failedStatusId, failedSubStatus).GetStatusText());
                return;
            }
            UpdateClientStatus(StatusId, new Client.SubStatus(StatusId, subStatus, tries + 1).GetStatusText());
            runCheck();
        }
    }
}
