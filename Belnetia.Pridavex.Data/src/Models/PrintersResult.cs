/*
 * Lists audited printers by name, port and model, with a count, inside a ResultInfo result.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltPrinter
  {
    public string PrinterName { get; set; }

    public string PortName { get; set; }

    public string Model { get; set; }
  }

  public class AuditRsltPrintersResult : ResultInfo
  {
    public int Total { get; set; }

    public IList<AuditRsltPrinter> Data { get; set; }
  }
}
