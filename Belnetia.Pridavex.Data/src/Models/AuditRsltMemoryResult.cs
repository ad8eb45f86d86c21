/*
 * Wraps audited memory modules, typed through the AuditRsltMemory alias for the Simm model, with
 * Total, TotalMemory and a MemorySize string, in a ResultInfo result.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;
  using AuditRsltMemory = Belnetia.Pridavex.Api.Models.Simm;

  public class AuditRsltMemoryResult : ResultInfo
  {
    public int Total { get; set; }

    public int TotalMemory { get; set; }

    public string MemorySize { get; set; }

    public IList<AuditRsltMemory> Data { get; set; }
  }
}
