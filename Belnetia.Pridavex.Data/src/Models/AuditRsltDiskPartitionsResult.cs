/*
 * Describes audited disk partitions and a ResultInfo list of them; SizeLabel formats the byte size
 * in Size for display.
 */
namespace Belnetia.Pridavex.Data.Models
{
  using System;
  using System.Collections.Generic;
  using Belnetia.Pridavex.Common.Models;

  public class AuditRsltDiskPartition
  {
    public string PartitionName { get; set; }

    public string Type { get; set; }

    public int DiskIndex { get; set; }

    public int PartitionIndex { get; set; }

    public long Size { get; set; }

    public bool IsPrimaryPartition { get; set; }

    public bool IsBootable { get; set; }

    public bool IsActiveBootPartition { get; set; }

    public int Health { get; set; }

    public int FragmentationLevel { get; set; }

    public string SizeLabel
    {
      get
      {
        return DisplayBytes(this.Size);
      }
    }

    /// <summary>
    /// Rounds to MB first, then picks the unit: 1024 MB or less shows MB, more shows GB to one
    /// decimal. Example: 3,221,225,472 bytes gives 3072 MB, which is over 1024, so "3 GB";
    /// 524,288,000 bytes gives "500 MB". The decimal separator follows the current culture.
    /// </summary>
    private static string DisplayBytes(long bytes)
    {
      var megaBytes = Math.Round(bytes / (double)(1024 * 1024), 1);
      var gBytes = Math.Round(megaBytes / 1024, 1);
      if (megaBytes <= 1024)
      {
        return string.Format("{0} MB", megaBytes);
      }

      return string.Format("{0} GB", gBytes);
    }
  }

  public class AuditRsltDiskPartitionsResult : ResultInfo
  {
    public int Total { get; set; }

    public IList<AuditRsltDiskPartition> Data { get; set; }
  }
}
