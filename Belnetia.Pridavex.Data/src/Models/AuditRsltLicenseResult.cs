/*
 * Lists audited software licenses with publisher, product, license code, product key and version;
 * the install date is kept as text. The whole list is wrapped in a ResultInfo result named
 * AuditRsltLicenseData.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltLicense
  {
    public int Id { get; set; }

    public string Publisher { get; set; }

    public string ProductName { get; set; }

    public string LicenseCode { get; set; }

    public string ProductKey { get; set; }

    public string Version { get; set; }

    public string InstallDate { get; set; }
  }

  public class AuditRsltLicenseData : ResultInfo
  {
    public IList<AuditRsltLicense> Data { get; set; }
  }
}
