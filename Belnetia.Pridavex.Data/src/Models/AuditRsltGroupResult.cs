/*
 * Lists audited user groups, each with its record id, group id, name and description, inside a
 * ResultInfo result that carries no total count.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltGroup
  {
    public int Id { get; set; }

    public int UserGroupId { get; set; }

    public string UserGroupName { get; set; }

    public string Description { get; set; }
  }

  public class AuditRsltGroupResult : ResultInfo
  {
    public IList<AuditRsltGroup> Data { get; set; }
  }
}
