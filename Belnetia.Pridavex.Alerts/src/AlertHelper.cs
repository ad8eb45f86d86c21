/*
 * Decides whether a monitoring alert should be raised for a partition and agent, and if so inserts
 * a row into the alert job queue table. TryQueueBelnetiaAlert loads the partition's alert profile
 * through the repository, passes it to ShouldRaiseAlert, and then calls QueueBelnetiaAlert.
 * ShouldRaiseAlert checks, in order, that a profile exists, that the alert is enabled, that at
 * least one action is usable, and that no matching alert is already queued. Unless the alert is
 * forced, it also checks that no earlier alert falls within the rearm window. Every lookup goes
 * through the one repository held by the instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Pridavex.Commons.DataAccess.ADO;
using Newtonsoft.Json;
using NLog;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.Domain;

namespace Belnetia.Pridavex.Alerts
{
    public class AlertHelper
    {
        /// <summary>
        /// Used for the profile lookup, the duplicate-queue check and the rearm check; it is never
        /// null after the constructor runs.
        /// </summary>
        protected MonitorAlertRepo _repo;

        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public string AssignGiMonitorSet(decimal agentGuid, int monitorSetId)
        {
            return "Success";
        }

        /// <summary>
        /// A null argument is replaced with a new MonitorAlertRepo, so callers may omit it or
        /// inject their own.
        /// </summary>
        public AlertHelper(MonitorAlertRepo repo = null)
        {
            if (repo == null)
            {
                repo = new MonitorAlertRepo();
            }

            _repo = repo;
        }

        /// <summary>
        /// Returns null when the partition has no saved profile; the warning is logged, and
        /// ShouldRaiseAlert treats null as "do not raise".
        /// </summary>
        public MonitorAlertProfile GetAlertProfile(decimal partitionId)
        {
            var map = _repo.GetMonitorAlertProfile(partitionId);

            if (map == null)
            {
                var warning = "The tenant has not yet saved a MonitorAlertProfile -- alert conditions are being ignored. PartitionId: " + partitionId;
                Logger.Warn(warning);
            }

            return map;
        }

        /// <summary>
        /// forceAlert skips only the rearm-interval check, not the enabled, action or
        /// duplicate-queue checks. Returns true once queueing is attempted, even if the insert
        /// fails, because QueueBelnetiaAlert logs and swallows errors.
        /// </summary>
        public bool TryQueueBelnetiaAlert(decimal partitionId, int alertId, decimal agentGuid, IReadOnlyDictionary<string, string> additionalTemplateParameters = null, bool forceAlert = false)
        {
            var map = GetAlertProfile(partitionId);

            var raiseAlert = ShouldRaiseAlert(map, alertId, agentGuid, true, forceAlert);
            if (!raiseAlert)
            {
                return raiseAlert;
            }

            QueueBelnetiaAlert(partitionId, agentGuid, alertId, additionalTemplateParameters);
            return true;
        }

        /// <summary>
        /// Queue the belnetia alert for system(Partition) with default settings. 
        /// </summary>
        /// <param name="alertId"></param>
        /// <returns></returns>
        public bool TryQueueDefaultBelnetiaSystemAlert(int alertId, IReadOnlyDictionary<string, string> additionalTemplateParameters = null)
        {
            // Duplicate and rearm checks for these alerts are keyed on agent GUID 0 and the
            // default partition id.
            decimal agentGuid = 0;
            var partitionId = Model.BelnetiaAlerts.DefaultPartitionId;
            return TryQueueBelnetiaAlert(partitionId, alertId, agentGuid, additionalTemplateParameters);
        }


        /// <summary>
        /// Email counts only when enabled and the address list is not blank, and a script only when
        /// enabled with a non-zero id. For example, SendEmail true with EmailAddresses "  " gives
        /// createEmail false.
        /// </summary>
        protected void GetEnablesEffective(MonitorAlertProfile map, out bool createEmail, out bool runScript)
        {
            createEmail = (map.SendEmail && !string.IsNullOrWhiteSpace(map.EmailAddresses));
            runScript = (map.RunScript && map.ScriptId != 0);
        }

        protected bool ShouldRaiseAlert(MonitorAlertProfile map, int alertId, decimal agentGuid, bool checkAlertQueue, bool forceAlert = false)
        {
            if (map == null)
            {
                return false;
            }

            var isAlertEnabled = map.GetAlertEnabled(alertId);
            if (!isAlertEnabled)
            {
                // Noop if the ALERT was not enabled.
                return false;
            }

            // Handle adapters that do both email/script only.
            bool createEmail;
            bool runScript;

            GetEnablesEffective(map, out createEmail, out runScript);

            // For example, with CreateAlarm false, CreateTicket false, SendEmail true but no
            // addresses, and RunScript false, nothing would be done, so the alert is rejected.
            if ((map.CreateAlarm || map.CreateTicket) == false && createEmail == false && runScript == false)
            {
                // Noop if ALL of: createAlarm, createTicket, createEmail, runScript were false,
                return false;
            }

            // The duplicate-queue check comes before the forceAlert shortcut, so even a forced
            // alert is not queued again while one is pending.
            var partitionId = map.PartitionId;

            // For standard monitors, avoid spamming the alert queue with duplicates.
            if (checkAlertQueue && _repo.HasQueuedAlert(partitionId, alertId, agentGuid))
            {
                Logger.Info($"Alert condition ignored due to already being in queue for AlertId: {alertId} AgentGuid: {agentGuid}; PartitionId: {partitionId}; MethodName: {System.Reflection.MethodBase.GetCurrentMethod().Name}");
                return false;
            }

            if (forceAlert)
            {
                return true;
            }

            // The repository is asked whether a previous alert for the same partition, alert and
            // agent exists within this many minutes.
            var thresholdMinutes = map.GetAlertRearmMinutes(alertId);

            if (_repo.HasLastAlert(partitionId, alertId, agentGuid, thresholdMinutes))
            {
                Logger.Info($"Alert condition ignored due to suppression interval for AlertId: {alertId} AgentGuid: {agentGuid}; PartitionId: {partitionId}; MethodName: {System.Reflection.MethodBase.GetCurrentMethod().Name}");
                return false;
            }

            return true;
        }

        private void QueueBelnetiaAlert(decimal partitionId, decimal agentGuid, int alertId, IReadOnlyDictionary<string, string> additionalTemplateParameters)
        {
            try
            {
                string templateParameters = null;
                // A null or empty dictionary produces no JSON, so templateParameters stays null.
                // For example, {"host":"a"} serializes to {"host":"a"}.
                if (additionalTemplateParameters != null && additionalTemplateParameters.Count > 0)
                {
                    templateParameters = JsonConvert.SerializeObject(additionalTemplateParameters);
                }

                var parms = new[]
                {
                    ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId),
                    ADOGateway.CreateParameter("@templateParameters", DbType.String, templateParameters),
                };

                // The database generates Id and CreateDate (NEWID, UTC time), and every supplied
                // value is passed as a parameter.
                ADOGateway.ExecuteNonQuery($@"INSERT INTO belnetia.AlertJobQueue (Id, AgentGuid, PartitionId, AlertId, CreateDate, TemplateParameters) 
                    VALUES (NEWID(), @agentGuid, @partitionId, @alertId, GETUTCDATE(), @templateParameters) ", parms);
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and nothing is rethrown.
                Logger.Error("[{0}]: Failed to queue alert:[{1}]; for Agent: [{2}]; Error:[{3}]", System.Reflection.MethodBase.GetCurrentMethod().Name, alertId, agentGuid, e.Message);
            }
        }
    }
}
