/*
 * Lists audited PCI and disk hardware, giving the vendor, product, class, quantity and notes for
 * each entry, wrapped in a ResultInfo result.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class PciAndDiskHardware
  {
    public string DisplayName { get; set; }

    public int NoHwAudit { get; set; }

    public string VendorName { get; set; }

    public string ProductName { get; set; }

    public string ProductClass { get; set; }

    public int Quantity { get; set; }

    public string Notes { get; set; }
  }

  public class PciAndDiskHardwareResult : ResultInfo
  {
    public IList<PciAndDiskHardware> Data { get; set; }
  }
}
