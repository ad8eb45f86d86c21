/*
 * Lists audited user accounts with logon name, full name and home directory, plus flags for
 * disabled, locked-out, and password required, expired and changeable, all wrapped in a ResultInfo
 * result with no total count.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltUserAccount
  {
    public int Id { get; set; }

    public string LogonName { get; set; }

    public string FullName { get; set; }

    public string Description { get; set; }

    public bool IsDisabled { get; set; }

    public bool IsLockedOut { get; set; }

    public bool IsPasswordRequired { get; set; }

    public bool IsPasswordExpired { get; set; }

    public bool IsPasswordChangeable { get; set; }

    public string HomeDir { get; set; }
  }

  public class AuditRsltUserAccountsResult : ResultInfo
  {
    public IList<AuditRsltUserAccount> Data { get; set; }
  }
}
