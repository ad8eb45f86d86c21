/*
 * Queries the belnetia.PortalInfo table through ADOGateway with parameterized SQL, returning the
 * distinct site ids in a partition, the partitions that own any site, or the site id for one
 * portal key. Each method logs and returns null when the query throws, so callers must tell null
 * (failure) apart from an empty list (no rows).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using NLog;
using Pridavex.Commons.DataAccess.ADO;

namespace Belnetia.Pridavex.Data.Helpers
{
  /// <summary>
  /// Reads portal sites from belnetia.PortalInfo; rows with an empty siteid are ignored by every
  /// query here.
  /// </summary>
  public class PortalInfoHelper
  {
    private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

    public IList<string> GetSiteIdList(decimal partitionId)
    {
      try
      {
        // len(siteid) > 0 drops rows whose siteid is empty, and DISTINCT keeps each site once even
        // when several portal rows share it.
        var sql = "SELECT distinct(siteid) FROM belnetia.PortalInfo WHERE len(siteid) > 0 and partitionId = @partitionId";
        return (from DataRow d in ADOGateway.FillDataTable(sql, ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)).Rows
                select d.Field<string>("siteid")).ToList();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to get siteId list. Error: {0}", ex.Message);
        return null;
      }
    }

    public IList<decimal> GetPartitionIdList()
    {
      try
      {
        var sql = "SELECT distinct(partitionId) FROM belnetia.PortalInfo WHERE len(siteid) > 0";
        // Field<decimal> needs a non-null partitionId; a null value throws, and the catch turns
        // that into a null result.
        return (from DataRow d in ADOGateway.FillDataTable(sql).Rows
                select d.Field<decimal>("partitionId")).ToList();
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to get PartitionId list. Error: {0}", ex.Message);
        return null;
      }
    }

    public string GetSiteId(string siteKey, decimal partitionId)
    {
      try
      {
        // The caller's siteKey is matched against the PortalKey column, not against siteid.
        var sql = "SELECT DISTINCT(siteid) FROM belnetia.PortalInfo WHERE len(siteid) > 0 and partitionId = @partitionId AND PortalKey = @portalKey";
        return ADOGateway.ExecuteScalarString(sql, ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId), ADOGateway.CreateParameter("@portalKey", DbType.String, siteKey));
      }
      catch (Exception ex)
      {
        Logger.Error(ex, "Failed to get siteId for {0}. Error: {1}", siteKey, ex.Message);
        return null;
      }
    }
  }
}
