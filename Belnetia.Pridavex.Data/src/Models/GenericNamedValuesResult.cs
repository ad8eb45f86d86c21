/*
 * Generic key, label and value rows for display, returned in a ResultInfo result with a total and
 * AuditConnectionInfo connection details.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;
  using Belnetia.Pridavex.Api.Models;

  public class GenericNamedValues
  {
    public string Key { get; set; }
    public string Label { get; set; }
    public string Value { get; set; }
  }

  public class GenericNamedValuesResult : ResultInfo
  {
    public int Total { get; set; }
    public IList<GenericNamedValues> Data { get; set; }

    public AuditConnectionInfo ConnInfo { get; set; }
  }
}
