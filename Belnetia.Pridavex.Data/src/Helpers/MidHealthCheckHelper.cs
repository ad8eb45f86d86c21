/*
 * Two read-only queries over belnetia.Clients work as a pair. FindDuplicateMachineId returns each
 * triple of device MID, instance MID and partition held by more than one client, with how many
 * hold it. GetEndPointsFromMids takes one such triple back to the client rows that share it.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using global::Pridavex.Commons.DataAccess.ADO;
  using Belnetia.Pridavex.Model;

  /// <summary>
  /// Finds the MID pairs (device and instance) that more than one client of a partition reports, and the clients that
  /// share one pair.
  /// </summary>
  public class MidHealthCheckHelper
  {
    public List<DuplicateMachineId> FindDuplicateMachineId()
    {
      var items = new List<DuplicateMachineId>();
      // Null and empty MIDs are filtered out first, so clients without ids don't collapse into one
      // large group. For example, three clients of partition 5 with the same pair give one item
      // with Count 3.
      var query = @"SELECT [DeviceMID], [InstanceMID], [PartitionId], COUNT(*) AS [Count] FROM [belnetia].[Clients]
                    WHERE ISNULL([DeviceMID], '') <> '' AND ISNULL([InstanceMID], '') <> ''
                    GROUP BY [DeviceMID], [InstanceMID], [PartitionId] HAVING COUNT(*) > 1";
      foreach (DataRow row in ADOGateway.FillDataTable(query).Rows)
      {
        items.Add(new DuplicateMachineId
        {
          DeviceMID = row["DeviceMID"].ToString(),
          InstanceMID = row["InstanceMID"].ToString(),
          PartitionId = decimal.Parse(row["PartitionId"].ToString()),
          Count = int.Parse(row["Count"].ToString())
        });
      }

      return items;
    }

    public List<EndpointWithMidsCollision> GetEndPointsFromMids(string deviceMid, string instanceMid, decimal partitionId)
    {
      var items = new List<EndpointWithMidsCollision>();
      DbParameter[] dbParameters =
      {
        ADOGateway.CreateParameter("@deviceMid", DbType.String, deviceMid),
        ADOGateway.CreateParameter("@instanceMid", DbType.String, instanceMid),
        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
      };
      // Exact match on all three values, so rows of other partitions never mix in. There is no MID
      // filter here, and a NULL column never equals the parameter.
      var query = @"SELECT [Id], [PartitionId], [DeviceMID], [InstanceMID] FROM [belnetia].[Clients]
                    WHERE [DeviceMID] = @deviceMid AND [InstanceMID] = @instanceMid AND [PartitionId] = @partitionId";
      foreach (DataRow row in ADOGateway.FillDataTable(query, dbParameters).Rows)
      {
        items.Add(new EndpointWithMidsCollision
        {
          Id = decimal.Parse(row["Id"].ToString()),
          PartitionId = decimal.Parse(row["PartitionId"].ToString()),
          DeviceMid = row["DeviceMID"].ToString(),
          InstanceMid = row["InstanceMID"].ToString()
        });
      }

      return items;
    }
  }
}
