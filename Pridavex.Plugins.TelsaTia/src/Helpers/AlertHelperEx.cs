/*
 * Raises agent or system alerts for a partition and records them. TryCreateBelnetiaAlert loads the
 * partition's alert profile and asks ShouldRaiseAlert whether to raise. If so, CreateAlert looks
 * up the agent's display name and builds template parameters. GenerateAlert then sets the alarm,
 * ticket, email and script actions and sends the alert through Dispatcher as a Hermes XML payload.
 * After sending, CreateAlert stores a MonitorAlert row and the last-alert time through _repo, and
 * it logs any failure instead of throwing.
 */
using Pridavex.AlertMgmtEx;
using System.Collections.Generic;
using System.Text;
using Belnetia.Pridavex.Alerts;
using System.Linq;
using Pridavex.Commons.DataAccess.ADO;
using System;
using Pridavex.Commons.Utility.HermesWebService;
using System.Reflection;
using Pridavex.AppFoundation;
using Belnetia.Pridavex.Model.Domain;

namespace Pridavex.Plugins.TelsaTia.Helpers
{

    public class AlertHelperEx : AlertHelper
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        public AlertHelperEx(MonitorAlertRepo repo = null)
            : base(repo)
        {
        }

        /// <summary>
        /// Returns false only when ShouldRaiseAlert declines; once that passes the result is true
        /// even if CreateAlert then fails, because CreateAlert logs and swallows its errors. Alarm
        /// and ticket flags come straight from the profile, while the email and script flags come
        /// from GetEnablesEffective.
        /// </summary>
        public bool TryCreateBelnetiaAlert(decimal partitionId, int alertId, decimal agentGuid, bool checkAlertQueue = true, IReadOnlyDictionary<string, string> additionalTemplateParameters = null, bool forceAlert = false)
        {
            var alertProfile = GetAlertProfile(partitionId);
            var shouldRaiseAlert = ShouldRaiseAlert(alertProfile, alertId, agentGuid, checkAlertQueue, forceAlert);
            if (!shouldRaiseAlert)
                return false;
            GetEnablesEffective(alertProfile, out bool createEmail, out bool runScript);
            

            CreateAlert(alertProfile: alertProfile, agentGuid: agentGuid, alertId: alertId, additionalTemplateParameters: additionalTemplateParameters,
                createAlarm: alertProfile.CreateAlarm, createTicket: alertProfile.CreateTicket, createEmail: createEmail, runScript: runScript);
            return true;
        }

        /// <summary>
        /// Joins parameters as "name: value" pairs separated by ", ", so two parameters a=1 and b=2
        /// give "a: 1, b: 2"; null or empty input gives an empty string.
        /// </summary>
        private static string TemplateParametersToLoggingString(TemplateParameters tps)
        {
            if (tps == null || tps.Count == 0)
                return string.Empty;
            var sb = new StringBuilder();
            foreach (var p in tps.Parameters)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(p.ParamName + ": " + p.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The template always starts with "id" (the display name or "(unknown)") and "ts" (local
        /// time to the minute), then adds the caller's parameters in dictionary order.
        /// </summary>
        private void CreateAlert(MonitorAlertProfile alertProfile, decimal agentGuid, int alertId, IReadOnlyDictionary<string, string> additionalTemplateParameters,
            bool createAlarm, bool createTicket, bool createEmail, bool runScript)
        {
            try
            {
                var agentInfo = GetAgentInfo(agentGuid);

                var tps = new TemplateParameters();
                AlertExHelpers.AddTemplateParameter(tps, "id", AgentInfo.GetDisplayNameOrUnknown(agentInfo));
                AlertExHelpers.AddTemplateParameter(tps, "ts", DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                if (additionalTemplateParameters != null)
                {
                    foreach (var kvp in additionalTemplateParameters)
                    {
                        AlertExHelpers.AddTemplateParameter(tps, kvp.Key, kvp.Value);
                    }
                }

                // A disabled email or script action is stored as an empty address list or script
                // id 0, and GenerateAlert skips the script action for id 0.
                var emailAddresses = createEmail ? alertProfile.EmailAddresses : string.Empty;
                var scriptId = runScript ? alertProfile.ScriptId : 0; 
                // The script targets the same agent the alert is about.
                var scriptAgentGuid = agentGuid; 

                // Taken before sending so the stored row and the last-alert record share one UTC
                // time, whereas the "ts" template value is local time.
                var eventDateTime = DateTime.UtcNow;
                GenerateAlert(alertId, agentGuid, tps, createAlarm, createTicket, createEmail, emailAddresses, scriptId, scriptAgentGuid);
                var monitorAlert = new MonitorAlert
                {
                    AlertId = alertId,
                    AgentGuid = agentGuid,
                    CreateAlarm = createAlarm,
                    CreateEmail = createEmail,
                    EmailAddresses = emailAddresses,
                    CreateTicket = createTicket,
                    EventDateTime = eventDateTime,
                    RunScript = runScript,
                    ScriptId = scriptId,
                    PartitionId = alertProfile.PartitionId,
                    AlertSubject = alertProfile.AlertDetails[alertId].EmailSubjectTemplate,
                    AlertBody = alertProfile.AlertDetails[alertId].EmailBodyTemplate
                };
                // Both writes happen only after Dispatcher.Send returns; an exception while
                // sending skips them and goes to the catch below.
                _repo.InsertMonitorAlert(monitorAlert);
                _repo.UpsertLastAlert(alertProfile.PartitionId, alertId, agentGuid, eventDateTime);
                Logger.Info("Created new alert request AlertId[{0}]; Agent[{1}-{2}]; TemplateParams[{3}]",
                    alertId, agentGuid, AgentInfo.GetDisplayNameOrUnknown(agentInfo), TemplateParametersToLoggingString(tps));
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Error creating new alert AlertId[{1}]; Agent[{2}]; Error[{3}]", MethodBase.GetCurrentMethod().Name, alertId, agentGuid, ex.Message);
            }
        }

        private void GenerateAlert(int alertId, decimal agentGuid, TemplateParameters templateParams,
            bool createAlarm, bool createTicket, bool createEmail, string emailAddresses,
            int scriptId, decimal scriptAgentGuid)
        {
            IBaseAlertEx alert;
            string alertClass;
            // An agent GUID of 0 means a system alert, which never gets a script action even when
            // scriptId is set.
            if (agentGuid != 0)
            {
                alert = AlertExUtil.CreateAgentAlertEx(alertId, agentGuid.ToString());
                alertClass = Common.GENERALALERTS_CLASS_AGENT;
                if ( scriptId > 0 && scriptAgentGuid != 0)
                {
                    AlertExUtil.ConfigureScriptAction(alert, true, scriptId, scriptAgentGuid.ToString());
                }
            }
            else
            {
                alert = AlertExUtil.CreateSystemAlertEx(alertId);
                alertClass = Common.GENERALALERTS_CLASS_SYSTEM;
            }

            AlertExUtil.ConfigureAlarmAction(alert, createAlarm);
            AlertExUtil.ConfigureTicketAction(alert, createTicket); 
            AlertExUtil.ConfigureEmailAction(alert, createEmail, emailAddresses);

            alert.AlertTemplateParameters = templateParams;

            // The alert is wrapped twice: first as a Hermes data payload, then in an XML envelope
            // naming plugin, class, conduit and the alert's partition, and the same names route
            // Dispatcher.Send.
            var hermesWrapper = HermesWebServiceHelpers.CreateHermesDataPayload(alert);
            var xmlWrapper = HermesWebServiceHelpers.CreateXMLWrapperForHermesCompatibleAlerts(hermesWrapper, Common.GENERALALERTS_PLUGIN, alertClass, Common.GENERALALERTS_CONDUIT, Convert.ToString(alert.PartitionId));

            Dispatcher.Send(Common.GENERALALERTS_PLUGIN, alertClass, Common.GENERALALERTS_CONDUIT, xmlWrapper, new Pridavex.AppFoundation.Models.Partition(alert.PartitionId));
        }
        
        class AgentInfo
        {
            /// <summary>
            /// Lets callers use a name without null checks, so a missing agent shows as
            /// "(unknown)".
            /// </summary>
            public static string GetDisplayNameOrUnknown(AgentInfo ai)
            {
                if (ai != null)
                    return ai.DisplayName;
                else
                    return "(unknown)";
            }
            public decimal AgentGuid { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Returns the display name from the first matching machnametab row, or null when no row
        /// matches or the query throws, with the error logged rather than rethrown.
        /// </summary>
        private AgentInfo GetAgentInfo(decimal agentGuid)
        {
            var param = ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid);
            const string query = "select displayname from machnametab where agentGuid=@agentGuid";
            AgentInfo agentInfo = null;
            try
            {
                agentInfo = ADOGateway.FillDataTable(query, param).Rows.Cast<System.Data.DataRow>().Select(row => new AgentInfo
                {
                    AgentGuid = agentGuid,
                    DisplayName = row["displayname"].ToString()
                }).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed get agent info for Agent: [{1}]; Error: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, agentGuid, ex.Message);
            }
            return agentInfo;
        }
    }
}
