/*
 * Describes one organization or group node with its identity, contact and location fields plus
 * agent and incident counters, and wraps a counted list of them in the ResultInfo envelope.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
	public class OrgGroup
	{
		/// <summary>
		/// Identifiers and foreign keys are strings, so matching on them compares text.
		/// </summary>
		public string ID { get; set; }
		public string OGType { get; set; }
		public string Name { get; set; }
		public string Ref { get; set; }
		public string ParentId { get; set; }
		public string PartitionId { get; set; }
		public string website { get; set; }
		public string ReverseName { get; set; }
		public string orgRootFK { get; set; }
		public string orgGroupFK { get; set; }
		public string primaryPhone { get; set; }
		public string emailAddress { get; set; }
		public string latitude { get; set; }
		public string longitude { get; set; }
		/// <summary>
		/// generatedLocation is the only short, while latitude and longitude are strings that need
		/// parsing before any distance math.
		/// </summary>
		public short generatedLocation { get; set; }
		public string mailingAddressFK { get; set; }
		public string streetLine { get; set; }
		public string localGovmt { get; set; }
		public string usState { get; set; }
		public string countryFK { get; set; }
		public string PostalCode { get; set; }
		/// <summary>
		/// Depth, subcount and the agent and incident counters below are strings, so adding "3" and
		/// "4" gives "34" unless each is converted first.
		/// </summary>
		public string Depth { get; set; }
		public string subcount { get; set; }
        public string nonPriorityAgents { get; set; }
        public string nonPriorityAgentsOffline { get; set; }
        public string nonPriorityAgentsInAlarm { get; set; }
        public string priorityAgents { get; set; }
        public string priorityAgentsOffline { get; set; }
        public string priorityAgentsInAlarm { get; set; }
        public string priorityAgentsInRecovery { get; set; }
        public string priorityAgentsAcknowledged { get; set; }
        public string totalIncidents { get; set; }
        public string numberOfServers { get; set; }
        public string numberOfWorkstations { get; set; }
	}

	public class OrgGroupListResult : ResultInfo
	{
		public int Total { get; set; }
		public IList<OrgGroup> Orgs { get; set; }
	}
}
