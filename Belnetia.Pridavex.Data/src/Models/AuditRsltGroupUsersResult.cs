/*
 * Lists group memberships from an audit: which logon name belongs to which group, and whether that
 * group is the user's primary one, wrapped in a ResultInfo result.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltGroupUser
  {
    public int Id { get; set; }

    public string UserGroupName { get; set; }

    public string LogonName { get; set; }

    public int UserGroupId { get; set; }

    public bool IsPrimaryGroup { get; set; }
  }

  public class AuditRsltGroupUserResult : ResultInfo
  {
    public IList<AuditRsltGroupUser> Data { get; set; }
  }
}
