/*
 * Describes audited logical drives, with sizes held in whole megabytes, and a ResultInfo list of
 * them; the label properties format free, total and used space for display.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System;
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltDisk
  {
    public string DriveLetter { get; set; }

    public string Type { get; set; }

    public string FormatType { get; set; }

    public int FreeMb { get; set; }

    public int TotalMb { get; set; }

    /// <summary>
    /// Derived, not stored: 500 total and 120 free give 380.
    /// </summary>
    public int UsedMb
    {
      get { return this.TotalMb - this.FreeMb; }
    }

    public string FreeBytesLabel
    {
      get
      {
        return DisplayBytes(this.FreeMb);
      }
    }

    public string TotalBytesLabel
    {
      get
      {
        return DisplayBytes(this.TotalMb);
      }
    }

    public string UsedBytesLabel
    {
      get
      {
        return DisplayBytes(this.UsedMb);
      }
    }

    public string VolumeName { get; set; }

    /// <summary>
    /// Input is already megabytes: 1024 or less shows the whole number as MB, anything larger is
    /// divided by 1024 and rounded to one decimal as GB. Example: 1536 gives "1.5 GB" and 800 gives
    /// "800 MB".
    /// </summary>
    private static string DisplayBytes(int megaBytes)
    {
      var gBytes = Math.Round(megaBytes / (double)1024, 1);
      if (megaBytes <= 1024)
      {
        return string.Format("{0} MB", megaBytes);
      }

      return string.Format("{0} GB", gBytes);
    }
  }

  public class AuditRsltDisksResult : ResultInfo
  {
    public int Total { get; set; }

    public IList<AuditRsltDisk> Data { get; set; }
  }
}
