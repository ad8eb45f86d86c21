/*
 * Carries one machine group with its parent and organization links as strings, and its partition
 * as a decimal.
 */
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
	public class Group
	{
		public string GroupGuid { get; set; }
		public string GroupName { get; set; }
		public string ReverseName { get; set; }
		public string GroupId { get; set; }
		public string ParentGroupGuid { get; set; }
		public string OrgFk { get; set; }
		public decimal PartitionId { get; set; }
	}
}
