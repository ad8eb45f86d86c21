/*
 * Lists startup applications found by an audit, with each one's command and user, inside a
 * ResultInfo result that carries no total.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltStartupApp
  {
    public int Id { get; set; }
    public string AppName { get; set; }

    public string AppCommand { get; set; }

    public string UserName { get; set; }
  }

  public class AuditRsltStartupAppsResult : ResultInfo
  {
    public IList<AuditRsltStartupApp> Data { get; set; }
  }
}
