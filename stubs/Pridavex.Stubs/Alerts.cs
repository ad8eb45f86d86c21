// Stand-in for the host vendor's alert libraries (Pridavex.AlertMgmtEx, Pridavex.Commons.Utility.HermesWebService,
// Pridavex.AppFoundation): an alert with its actions (alarm, ticket, email, agent procedure) and template
// parameters, its message for the host's general-alerts plug-in, and Dispatcher.Send, which hands the message
// to the host. Here Send records each message as one XML file in the folder named by the setting BELNETIA_ALERTS.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Pridavex.AlertMgmtEx;
using Pridavex.AppFoundation.Models;
using Pridavex.Commons.DataAccess.ADO;

namespace Pridavex.AlertMgmtEx
{
    public class TemplateParameter
    {
        public string ParamName { get; set; }
        public string Value { get; set; }
    }

    public class TemplateParameters
    {
        public List<TemplateParameter> Parameters { get; } = new List<TemplateParameter>();
        public int Count => Parameters.Count;
    }

    public static class AlertExHelpers
    {
        public static void AddTemplateParameter(TemplateParameters templateParameters, string name, string value) =>
            templateParameters.Parameters.Add(new TemplateParameter { ParamName = name, Value = value });
    }

    public interface IBaseAlertEx
    {
        TemplateParameters AlertTemplateParameters { get; set; }
        decimal PartitionId { get; }
    }

    public abstract class BaseAlertEx : IBaseAlertEx
    {
        public int AlertId { get; internal set; }
        public decimal PartitionId { get; internal set; }
        public TemplateParameters AlertTemplateParameters { get; set; }
        internal readonly Dictionary<string, XElement> Actions = new Dictionary<string, XElement>();

        internal XElement ToXml(string kind, string agentGuid) => new XElement("AlertEx",
            new XAttribute("type", kind), new XAttribute("alertId", AlertId), new XAttribute("agentGuid", agentGuid ?? ""),
            new XAttribute("partitionId", PartitionId), Actions.Values,
            (AlertTemplateParameters?.Parameters ?? new List<TemplateParameter>())
                .Select(p => new XElement("TemplateParameter", new XAttribute("name", p.ParamName ?? ""), new XAttribute("value", p.Value ?? ""))));
    }

    public class AgentAlertEx : BaseAlertEx
    {
        public string AgentGuid { get; internal set; }
    }

    public class SystemAlertEx : BaseAlertEx
    {
    }

    public static class AlertExUtil
    {
        /// <summary>An alert about an agent, in the agent's partition (dbo.machNameTab).</summary>
        public static AgentAlertEx CreateAgentAlertEx(int alertId, string agentGuid) => new AgentAlertEx
        {
            AlertId = alertId,
            AgentGuid = agentGuid,
            PartitionId = Convert.ToDecimal(SQLHelper.GetAgentPartitionId(agentGuid))
        };

        /// <summary>A system alert in the host's default partition (1).</summary>
        public static SystemAlertEx CreateSystemAlertEx(int alertId) => new SystemAlertEx { AlertId = alertId, PartitionId = 1 };

        public static SystemAlertEx CreateConfiguredSystemAlertEx(int alertId, string partitionId) =>
            new SystemAlertEx { AlertId = alertId, PartitionId = Convert.ToDecimal(partitionId) };

        public static void ConfigureAlarmAction(IBaseAlertEx alert, bool enabled) => Action(alert, "Alarm", enabled);

        public static void ConfigureTicketAction(IBaseAlertEx alert, bool enabled) => Action(alert, "Ticket", enabled);

        public static void ConfigureEmailAction(IBaseAlertEx alert, bool enabled, string emailAddresses) =>
            Action(alert, "Email", enabled, new XAttribute("addresses", emailAddresses ?? ""));

        public static void ConfigureScriptAction(IBaseAlertEx alert, bool enabled, int scriptId, string scriptAgentGuid) =>
            Action(alert, "Script", enabled, new XAttribute("scriptId", scriptId), new XAttribute("agentGuid", scriptAgentGuid ?? ""));

        public static string SerializeAlertExIntoEndpointPayload(SystemAlertEx alert) => alert.ToXml("System", null).ToString();

        static void Action(IBaseAlertEx alert, string name, bool enabled, params XAttribute[] settings) =>
            ((BaseAlertEx)alert).Actions[name] = new XElement(name, new XAttribute("enabled", enabled), settings);
    }

    public static class Common
    {
        public const string GENERALALERTS_PLUGIN = "GeneralAlerts";
        public const string GENERALALERTS_CLASS_AGENT = "AgentAlert";
        public const string GENERALALERTS_CLASS_SYSTEM = "SystemAlert";
        public const string GENERALALERTS_CONDUIT = "AlertEx";
    }
}

namespace Pridavex.Commons.Utility.HermesWebService
{
    public static class HermesWebServiceHelpers
    {
        public static string CreateHermesDataPayload(IBaseAlertEx alert) => alert is AgentAlertEx agent
            ? agent.ToXml("Agent", agent.AgentGuid).ToString()
            : AlertExUtil.SerializeAlertExIntoEndpointPayload((SystemAlertEx)alert);

        public static string CreateXMLWrapperForHermesCompatibleAlerts(string payload, string plugin, string alertClass, string conduit, string partitionId) =>
            new XElement("HermesMessage", new XAttribute("plugin", plugin), new XAttribute("class", alertClass),
                new XAttribute("conduit", conduit), new XAttribute("partitionId", partitionId ?? ""), XElement.Parse(payload)).ToString();
    }
}

namespace Pridavex.AppFoundation.Models
{
    public class Partition
    {
        public Partition(decimal id)
        {
            Id = id;
        }

        public decimal Id { get; }
    }
}

namespace Pridavex.AppFoundation
{
    public static class Dispatcher
    {
        /// <summary>Records the message as a new file in $BELNETIA_ALERTS (the folder is made when missing).</summary>
        public static void Send(string plugin, string alertClass, string conduit, string xml, Partition partition)
        {
            var folder = Environment.GetEnvironmentVariable("BELNETIA_ALERTS");
            if (string.IsNullOrEmpty(folder))
                throw new InvalidOperationException("BELNETIA_ALERTS (the folder of dispatched alerts) is not set");
            Directory.CreateDirectory(folder);
            var message = new XElement("Send", new XAttribute("plugin", plugin), new XAttribute("class", alertClass),
                new XAttribute("conduit", conduit), new XAttribute("partitionId", partition.Id), XElement.Parse(xml));
            message.Save(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".xml"));
        }
    }
}
