/*
 * Lists audited network shares, with a count, inside a ResultInfo result.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltShare
  {
    public string ShareName { get; set; }

    public string Description { get; set; }

    public string Path { get; set; }

    /// <summary>
    /// The numeric share type, kept alongside its text form in Type.
    /// </summary>
    public int TypeRaw { get; set; }

    public string Type { get; set; }

    public string UseSystemMaxConnectionLimit { get; set; }

    public string MaxConnectionLimit { get; set; }
  }

  public class AuditRsltSharesResult : ResultInfo
  {
    public int Total { get; set; }

    public IList<AuditRsltShare> Data { get; set; }
  }
}
