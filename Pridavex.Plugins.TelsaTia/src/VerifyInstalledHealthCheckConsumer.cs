/*
 * Reconciles an agent's stored belnetia status with the IsInstalledCheck.txt flag file it
 * returned. FlagFileConsumer turns the file into isInstalled, and EndpointRemediationHelper
 * supplies the stored status. The switch routes Installing, Installed and Uninstalling to handlers
 * that either move the status on, record a retry sub-status, or finalize. The handlers read the
 * fields Process sets, so they depend on Process having filled them first. Other statuses change
 * nothing. There is no catch, so a handler exception leaves Process without deleting the file or
 * returning.
 */
using System;
using System.Data;
using System.Data.Common;
using Hermes;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using System.IO;

using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Alerts;
using static Belnetia.Pridavex.Model.Domain.Client;
using static Belnetia.Pridavex.Model.BelnetiaAlerts;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for VerifyInstalledHealthCheckConsumer
    /// </summary>
    public class VerifyInstalledHealthCheckConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(VerifyInstalledHealthCheckConsumer).FullName);
        /// <summary>
        /// These fields are set at the start of Process, read by the handlers and overwritten on
        /// every call.
        /// </summary>
        private RequestData reqDataObj;
        private string flagFileFullName;
        private bool isInstalled;
        private EndpointRemediationHelper erh;

        public override bool Process()
        {
            Logger.Info("Started VerifyInstalledHealthCheckConsumer...");

            reqDataObj = Deserializer.DeserializeToRequestDataObject(hermes.MTTransaction.Request.Data);
            reqDataObj.PartitionId = SQLHelper.GetAgentPartitionId(reqDataObj.AgentGuid);

            flagFileFullName = Path.Combine(PridavexPaths.GetPathUserProfiles(), $"{reqDataObj.AgentGuid}\\getfiles\\belnetia\\IsInstalledCheck.txt");

            var flagFileConsumer = new FlagFileConsumer();
            // True means the agent reported belnetia as present, and each handler compares this
            // with the stored status.
            isInstalled = flagFileConsumer.Consume(flagFileFullName);

            erh = EndpointRemediationHelper.GetInstanceForClient(reqDataObj.AgentGuid);
            switch (erh.StatusId)
            {
                case (int)Status.Installing:
                    Process_Installing();
                    break;

                case (int)Status.Installed:
                    Process_Installed();
                    break;

                case (int)Status.Uninstalling:
                    Process_Uninstalling();
                    break;

            }

            // Deletion runs only after the switch completes without throwing. A failed handler
            // therefore leaves the flag file in place.
            File.Delete(flagFileFullName);
            Logger.Info("Finished VerifyInstalledHealthCheckConsumer...");
            return true;
        }

        /// <summary>
        /// A positive flag completes the install: the status becomes Installed, and then
        /// DoBelnetiaInstalledFinalize runs as "*system*" with the helper's partition and OS type.
        /// A negative flag keeps the status at Installing and stores the 'reinstalling' sub-status
        /// text.
        /// </summary>
        private void Process_Installing()
        {
            if (isInstalled)
            {
                erh.UpdateClientStatus((int) Status.Installed);
                BelnetiaInstallConsumer.DoBelnetiaInstalledFinalize("*system*", erh.AgentGuid, erh.PartitionId.ToString(), erh.EndPointOsType);
            }
            else
            {
                var subStatus = new SubStatus((int)Status.Installing, "reinstalling");
                erh.UpdateClientStatus(subStatus.StatusId, subStatus.GetStatusText());
            }
        }

        /// <summary>
        /// A negative flag means the installed endpoint is gone: the status becomes
        /// RemovedOrUninstalled and an uninstalled alert is queued. A positive flag leaves
        /// everything as it is.
        /// </summary>
        private void Process_Installed()
        {
            if (!isInstalled)
            {
                Logger.Info("WSAB EndPoint has been uninstalled or removed...started updating client data....");

                erh.UpdateClientStatus((int)Status.RemovedOrUninstalled);
                Logger.Info("WSAB EndPoint has been uninstalled or removed...finished updating client data.");

                // decimal.Parse throws on a non-numeric agent or partition id. That exception
                // leaves Process before the flag file is deleted.
                if (CreateAlert(decimal.Parse(reqDataObj.AgentGuid), decimal.Parse(reqDataObj.PartitionId)))
                {
                    Logger.Info("An alert has been successfully seeded into the database.");
                }

            }
        }

        /// <summary>
        /// A positive flag keeps the status at Uninstalling with the 'reuninstalling' text. A
        /// negative flag sets RemovedOrUninstalled and then finalizes the uninstall with true.
        /// </summary>
        private void Process_Uninstalling()
        {
            if (isInstalled)
            {
                var subStatus = new SubStatus((int)Status.Uninstalling, "reuninstalling");
                erh.UpdateClientStatus(subStatus.StatusId, subStatus.GetStatusText());
            }
            else
            {
                erh.UpdateClientStatus((int)Status.RemovedOrUninstalled);
                BelnetiaUninstallConsumer.DoBelnetiaUninstalledFinalize(reqDataObj.AgentGuid, true);
            }
        }

        /// <summary>
        /// Queues a BelnetiaUninstalledId alert and returns the queue call's result. The last
        /// argument is false when an uninstalled alert already exists since the client's install
        /// date, and true otherwise.
        /// </summary>
        private bool CreateAlert(decimal agentGuid, decimal partitionId)
        {
            var ah = new AlertHelper(null);
            if (HasRecentBelnetiaUninstalledAlert(agentGuid, partitionId, BelnetiaUninstalledId))
            {
                // Don't get a new event ID, same issue with different AG should have same event ID
                return ah.TryQueueBelnetiaAlert(partitionId, BelnetiaUninstalledId, agentGuid, null, false);
            }
            else
            {
                return ah.TryQueueBelnetiaAlert(partitionId, BelnetiaUninstalledId, agentGuid, null, true);
            }
            
        }

        /// <summary>
        /// Returns true when belnetia.LastAlerts holds this alert for the agent and partition at or
        /// after the client's InstallDate. If the client row is missing, the subquery yields NULL
        /// and no alert row qualifies. Any exception also returns false, which sends CreateAlert
        /// down its true branch.
        /// </summary>
        private bool HasRecentBelnetiaUninstalledAlert(decimal agentGuid, decimal partitionId, int alertId)
        {
            try
            {
                var prms = new DbParameter[] 
                { 
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid), 
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId), 
                    ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId)
                };
                // Both sides are cast to smalldatetime, which rounds to the minute. For example,
                // an install at 10:05:40 becomes 10:06. An alert at 10:05:20 becomes 10:05 and
                // does not count, while one at 10:06:10 becomes 10:06 and does.
                const string qry = @"SELECT TOP 1 1 FROM belnetia.LastAlerts
                WHERE AgentGuid = @agentGuid AND AlertId = @alertId 
                AND PartitionId = @partitionId AND CAST(AlertDateTime AS smalldatetime) >= ( SELECT CAST([InstallDate] AS smalldatetime) FROM [ksubscribers].[belnetia].[Clients]
                WHERE Id = @agentGuid AND PartitionId = @partitionId)";

                return ADOGateway.ExecuteScalarInt(qry, prms) >= 1;
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
