/*
 * Decides whether an agent event should raise an alert for a partition and, if so, sends it
 * through AlertEx dispatch. The public CreateAlert reads the partition's alert profile from the
 * database and looks up the agent's display name. It then checks the per-event flag for the alert
 * id and hands the profile and agent to the private overload, which fills the template parameters
 * and calls GenerateAlert. GenerateAlert turns the profile's action flags into a configured agent
 * alert, wraps it as Hermes-compatible XML and passes it to Dispatcher.Send. Database and dispatch
 * failures are logged rather than thrown.
 */
using Pridavex.AlertMgmtEx;
using Pridavex.AppFoundation.Models;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.HermesWebService;
using System;
using System.Linq;
using System.Data.Common;
using System.Data;
using Pridavex.AppFoundation;
using System.Reflection;
using AlertExCommon = Pridavex.AlertMgmtEx.Common;

namespace Belnetia.Pridavex.Alerts
{
    public class BelnetiaAlerts
    {
        /// <summary>
        /// Shared by all instances; each catch block in this class reports through it at Error
        /// level, naming the failing method via reflection.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Alert ids that have their own enable flag in the profile; the public CreateAlert
        /// switches on them and AlertType exposes them by name.
        /// </summary>
        private const int ALERT_INSTALL_FAILED = 6201;
        private const int ALERT_UNINSTALL_FAILED = 6202;
        private const int ALERT_ACTIVE_THREATS = 6203;

        /// <summary>
        /// One row of the partition's monitor alert profile joined with its config. AlertId is not
        /// read from the database; it is the id the caller asked for.
        /// </summary>
        private class BelnetiaAlertConfig
        {
            public int AlertId { get; set; }
            public bool CreateAlarm { get; set; }
            public bool CreateTicket { get; set; }
            public bool SendEmail { get; set; }
            public bool RunScript { get; set; }

            /// <summary>
            /// Per-event switches; only the first three are checked, each against one of the alert
            /// id constants above.
            /// </summary>
            public bool InstallFailed { get; set; }
            public bool UninstallFailed { get; set; }
            public bool ActiveThreats { get; set; }
            public bool LicensesUsed { get; set; }

            public decimal ScriptMachineId { get; set; }
            public string EmailAddresses { get; set; }
            public int ScriptId { get; set; }
            public int SystemAlertRearmMinutes { get; set; }
        }
        
        private class AgentInfo
        {
            public decimal AgentGuid { get; set; }
            public string DisplayName { get; set; }
        }

        /// <summary>
        /// Reads the agent's display name from machnametab. Returns null when no row matches,
        /// because First throws on an empty sequence and the catch logs it. Also returns null when
        /// the database call fails; if several rows match, the first one wins.
        /// </summary>
        private AgentInfo GetAgentInfo(decimal agentGuid)
        {
            DbParameter[] param =
            {
                    ADOGateway.CreateParameter("@agentGuid", System.Data.DbType.Decimal, agentGuid)
                };

            const string Query = "select displayname from machnametab where agentGuid=@agentGuid";

            AgentInfo agentInfo = null;

            try
            {
                agentInfo = ADOGateway.FillDataTable(Query, param).Rows.Cast<DataRow>().Select(row =>
                new AgentInfo()
                {
                    AgentGuid = agentGuid,
                    DisplayName = row["displayname"].ToString()
                }).First();
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed get agent info for Agent: [{1}]; Error: [{2}]", MethodBase.GetCurrentMethod().Name, agentGuid, ex.Message);
            }

            return agentInfo;
        }

        /// <summary>
        /// Create a belnetia alert
        /// </summary>
        /// <param name="alertId"></param>
        /// <param name="agentGuid"></param>
        /// <param name="partitionId"></param>
        public void CreateAlert(int alertId, decimal agentGuid, decimal partitionId)
        {
            // Null means either no profile row for module 3 in this partition or a failed read; in
            // both cases nothing is sent.
            BelnetiaAlertConfig alertConfig = GetBelnetiaAlertProfile(alertId, partitionId);

            if (alertConfig != null)
            {
                // May return null; the null is passed on, so reading DisplayName in the helper
                // throws, and the catch there logs it as an error and no alert is sent.
                AgentInfo agentInfo = GetAgentInfo(agentGuid);

                bool isAlertEnabled = false;

                // Example: alert 6202 with UninstallFailed false ends here with nothing sent. Any
                // id other than the three constants is sent whenever a profile exists.
                switch (alertId)
                {
                    case ALERT_INSTALL_FAILED: isAlertEnabled = alertConfig.InstallFailed; break;
                    case ALERT_UNINSTALL_FAILED: isAlertEnabled = alertConfig.UninstallFailed; break;
                    case ALERT_ACTIVE_THREATS: isAlertEnabled = alertConfig.ActiveThreats; break;
                    default: isAlertEnabled = true; break;
                }

                if (isAlertEnabled)
                {
                    CreateAlert(alertConfig, agentInfo, partitionId);
                }
            }
        }

        /// <summary>
        /// Create an alert using AlertEx mechanism.
        /// </summary>
        /// <param name="alertConfig"></param>
        /// <param name="agentInfo"></param>
        /// <param name="partitionId"></param>
        private void CreateAlert(BelnetiaAlertConfig alertConfig, AgentInfo agentInfo, decimal partitionId)
        {
            try
            {
                if (alertConfig != null)
                {
                    // The template gets the agent's display name as "id" and the current local
                    // time, formatted as year-month-day hours:minutes, as "ts".
                    TemplateParameters templateParams = new TemplateParameters();
                    AlertExHelpers.AddTemplateParameter(templateParams, "id", agentInfo.DisplayName);
                    AlertExHelpers.AddTemplateParameter(templateParams, "ts", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"));

                    // The script id is forced to 0 when RunScript is off, which is how
                    // GenerateAlert knows to skip the script action; the agent guid travels as its
                    // decimal string.
                    this.GenerateAlert(alertConfig.AlertId, agentInfo.AgentGuid.ToString(), templateParams, alertConfig.CreateAlarm,
                                        alertConfig.CreateTicket, alertConfig.SendEmail, alertConfig.EmailAddresses, alertConfig.RunScript ? alertConfig.ScriptId : 0, alertConfig.ScriptMachineId);

                    // Logged at Info level only after GenerateAlert returns without throwing.
                    Logger.Info("Created new alert request AlertId[{0}]; Agent[{1}-{2}]", alertConfig.AlertId, agentInfo.AgentGuid, agentInfo.DisplayName);
                }
            }
            catch (Exception ex)
            {
                // Failures in building or sending are logged as errors and not rethrown,
                // so the public CreateAlert never throws because of dispatch.
                Logger.Error("[{0}]: Error creating new alert AlertId[{1}]; Agent[{2}-{3}]; Error[{4}]", MethodBase.GetCurrentMethod().Name, alertConfig.AlertId,
                                agentInfo != null ? agentInfo.AgentGuid : 0m, agentInfo != null ? agentInfo.DisplayName : null, ex.Message);
            }
        }

        /// <summary>
        /// Loads the partition's module 3 profile joined with its config. Returns null on no rows
        /// or on any failure, including a NULL in a flag or script id column. Convert rejects those
        /// with an exception that the catch below logs.
        /// </summary>
        private BelnetiaAlertConfig GetBelnetiaAlertProfile(int alertId, decimal partitionId)
        {
            DbParameter[] param =
                {
                    ADOGateway.CreateParameter("@partitionId", System.Data.DbType.Decimal, partitionId)
                };

            // ISNULL turns a missing rearm value into 0; no other column is guarded that way.
            const string Query = @"select mp.createalarm, mp.createticket, mp.runscript, mp.scriptid, mp.sendemail, mp.scriptmachineid, mp.emailaddresses, 
		                mc.installfailed, mc.uninstallfailed, mc.activeThreats, mc.licensesused,
						ISNULL(mc.systemalertrearmminutes, 0) as rearmminutes from belnetia.MonitorAlertProfile mp
		                join belnetia.MonitorAlertConfig mc ON mc.monitorAlertProfileId=mp.id
                        where mp.moduleId=3 and mp.partitionId=@partitionId";

            BelnetiaAlertConfig alertConfig = null;

            try
            {
                DataTable dt = ADOGateway.FillDataTable(Query, param);
                // An empty result leaves alertConfig null without logging anything.
                if (dt.Rows.Count > 0)
                {
                    // Flag columns arrive as numbers, and each goes through Int16 to bool, so 0 is
                    // false and any other value is true. Only the first row is used if the join
                    // returns several.
                    alertConfig = dt.Rows.Cast<DataRow>().Select(row =>
                    new BelnetiaAlertConfig()
                    {
                        AlertId = alertId,
                        CreateAlarm = System.Convert.ToBoolean(System.Convert.ToInt16(row["createalarm"])),
                        CreateTicket = System.Convert.ToBoolean(System.Convert.ToInt16(row["createticket"])),
                        SendEmail = System.Convert.ToBoolean(System.Convert.ToInt16(row["sendemail"])),
                        RunScript = System.Convert.ToBoolean(System.Convert.ToInt16(row["runscript"])),
                        InstallFailed = System.Convert.ToBoolean(System.Convert.ToInt16(row["installfailed"])),
                        UninstallFailed = System.Convert.ToBoolean(System.Convert.ToInt16(row["uninstallfailed"])),
                        ActiveThreats = System.Convert.ToBoolean(System.Convert.ToInt16(row["activeThreats"])),
                        LicensesUsed = System.Convert.ToBoolean(System.Convert.ToInt16(row["licensesused"])),
                        ScriptId = System.Convert.ToInt32(row["scriptid"].ToString()),
                        EmailAddresses = row["emailaddresses"].ToString(),
                        ScriptMachineId = System.Convert.ToDecimal(row["scriptmachineid"].ToString()),
                        SystemAlertRearmMinutes = System.Convert.ToInt32(row["rearmminutes"])
                    }).First();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed alert profile for AlertId[{1}]; Error[{2}]", MethodBase.GetCurrentMethod().Name, alertId, ex.Message);
            }

            return alertConfig;
        }
        
        /// <summary>
        /// Builds an agent-class AlertEx request and sends it to the general alerts plugin on the
        /// agent class and conduit, in the partition carried by the created alert object.
        /// </summary>
        private void GenerateAlert(int alertId, string agentGuid, TemplateParameters templateParams, bool bAlarm,
                                                                bool bTicket, bool bEmail, string emailAddresses, int scriptId, decimal scriptAgentGuid)
        {
            // Dispatches only if at least one action would fire; a positive scriptId (0 when the
            // profile's RunScript is off) turns the script action on.
            if (bAlarm | bTicket | bEmail | (scriptId > 0))
            {
                AgentAlertEx alertEx = AlertExUtil.CreateAgentAlertEx(alertId, agentGuid);

                // The alarm, ticket and email actions are each set on or off explicitly. The email
                // list is empty whenever email is off or no addresses are stored.
                AlertExUtil.ConfigureAlarmAction(alertEx, bAlarm);
                AlertExUtil.ConfigureTicketAction(alertEx, bTicket);
                AlertExUtil.ConfigureEmailAction(alertEx, bEmail, ((bEmail) && (emailAddresses != null) ? emailAddresses : string.Empty));

                if (scriptId > 0)
                {
                    string sScriptMachineGuid = "";
                    // A script machine id of 0 or less becomes an empty string rather than "0".
                    if (scriptAgentGuid > 0)
                        sScriptMachineGuid = scriptAgentGuid.ToString();
                    AlertExUtil.ConfigureScriptAction(alertEx, true, scriptId, sScriptMachineGuid);
                }
                alertEx.AlertTemplateParameters = templateParams;

                // The payload is serialized from alertEx, so the template parameter assignment
                // must stay before this call.
                string generateAlertXMLData = HermesWebServiceHelpers.CreateXMLWrapperForHermesCompatibleAlerts(
                                                     HermesWebServiceHelpers.CreateHermesDataPayload(alertEx), AlertExCommon.GENERALALERTS_PLUGIN,
                                                     AlertExCommon.GENERALALERTS_CLASS_AGENT, AlertExCommon.GENERALALERTS_CONDUIT, Convert.ToString(alertEx.PartitionId) 
                                                     );
                // Send repeats the plugin, class, conduit and partition already given to the XML
                // wrapper.
                Dispatcher.Send(AlertExCommon.GENERALALERTS_PLUGIN,
                                AlertExCommon.GENERALALERTS_CLASS_AGENT,
                                AlertExCommon.GENERALALERTS_CONDUIT,
                                generateAlertXMLData,
                                new Partition(alertEx.PartitionId));
            }
        }

        /// <summary>
        /// Email-only counterpart for system alerts. Nothing is sent unless bEmail is true. The
        /// alert is created from a partition id string instead of an agent guid, serialized through
        /// AlertExUtil and sent on the system class.
        /// </summary>
        private void GenerateSystemAlert(int alertId, TemplateParameters templateParams, string partitionId,
                                                                bool bEmail, string emailAddresses)
        {
            if (bEmail)
            {
                SystemAlertEx systemAlertEx = AlertExUtil.CreateConfiguredSystemAlertEx(alertId, partitionId);

                AlertExUtil.ConfigureEmailAction(systemAlertEx, bEmail, ((bEmail) && (emailAddresses != null) ? emailAddresses : string.Empty));
               

                systemAlertEx.AlertTemplateParameters = templateParams;

                string generateAlertXMLData = HermesWebServiceHelpers.CreateXMLWrapperForHermesCompatibleAlerts(
                                                     AlertExUtil.SerializeAlertExIntoEndpointPayload(systemAlertEx), AlertExCommon.GENERALALERTS_PLUGIN,
                                                     AlertExCommon.GENERALALERTS_CLASS_SYSTEM, AlertExCommon.GENERALALERTS_CONDUIT, Convert.ToString(systemAlertEx.PartitionId));
                Dispatcher.Send(AlertExCommon.GENERALALERTS_PLUGIN,
                                AlertExCommon.GENERALALERTS_CLASS_SYSTEM,
                                AlertExCommon.GENERALALERTS_CONDUIT,
                                generateAlertXMLData,
                                new Partition(systemAlertEx.PartitionId));
            }
        }

        /// <summary>
        /// Named alert kinds pairing an id with a name; the first three reuse the ids the public
        /// CreateAlert switches on.
        /// </summary>
        public class AlertType : IAlertType
        {
            public static readonly AlertType InstallFailed = new AlertType(ALERT_INSTALL_FAILED, "InstallFailed");
            public static readonly AlertType UninstallFailed = new AlertType(ALERT_UNINSTALL_FAILED, "UninstallFailed");
            public static readonly AlertType ActiveThreats = new AlertType(ALERT_ACTIVE_THREATS, "ActiveThreats");
            public static readonly AlertType AnalyzeFailed;
            public static readonly AlertType AllLicensesUsed;
            public static readonly AlertType ScanRegistryFailed;
            public static readonly AlertType ScanRegistryBackupFailed;

            public AlertType(int value, string name)
            {
                Value = value;
                Name = name;
            }

            public int Value { get; private set; }
            public string Name { get; private set; }
      }

        /// <summary>
        /// Id-plus-name contract that AlertType implements.
        /// </summary>
        public interface IAlertType
        {
            int Value { get; }
            string Name { get; }
        }
    }
}
