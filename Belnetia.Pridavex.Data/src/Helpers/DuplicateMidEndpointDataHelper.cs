/*
 * Keeps a table of agent and partition pairs flagged for duplicate machine ids. Each method runs
 * one parameterized SQL statement, or two for the alert step, through ADOGateway. The class has no
 * fields, so all state lives in the table. Add writes a row with a fresh NEWID() key, and
 * CreateAlertForDuplicateMid then reads that row's CreatedAlert column, queues an alert through
 * AlertHelper and sets the column. The alert step therefore only does anything for pairs that Add
 * has stored.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using global::Pridavex.Commons.DataAccess.ADO;
  using Belnetia.Pridavex.Alerts;

  /// <summary>
  /// Tracks endpoints flagged for duplicate machine ids, one row per agent and partition.
  /// </summary>
  public class DuplicateMidEndpointDataHelper
  {
    /// <summary>
    /// Rows are keyed by the pair, so one agent can be flagged in several partitions at once, each
    /// with its own row and alert flag.
    /// </summary>
    public void Add(decimal agentGuid, decimal partitionId)
    {
      // The existence check makes repeated adds for the same pair do nothing.
      var query = @"
IF NOT EXISTS(SELECT 1 FROM [belnetia].[DuplicatedMidEndPoints] WHERE [EndpointAgentGuid] = @agentGuid AND [PartitionId] = @partitionId)
	                        BEGIN
		                        INSERT INTO [belnetia].[DuplicatedMidEndPoints] ( [Id], [EndpointAgentGuid], [PartitionId]) VALUES (NEWID(), @agentGuid, @partitionId)
	                        END";

      DbParameter[] dbParameters =
      {
        ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),       
      };

      ADOGateway.ExecuteNonQuery(query, dbParameters);
    }

    /// <summary>
    /// The batch always selects exactly one value, 1 or 0, so comparing the scalar with 1 turns it
    /// straight into a bool.
    /// </summary>
    public bool IsExist(decimal agentGuid, decimal partitionId)
    { 
      var query = @"IF EXISTS(SELECT 1 FROM [belnetia].[DuplicatedMidEndPoints] WHERE [EndpointAgentGuid] = @agentGuid AND [PartitionId] = @partitionId)
	                        BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END";

      DbParameter[] dbParameters =
      {
        ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
      };

      return ADOGateway.ExecuteScalarInt(query, dbParameters) == 1;
    }

    /// <summary>
    /// Trigger alert for duplicate Mids if not sent before
    /// </summary>
    /// <param name="agentGuid"></param>
    /// <param name="partitionId"></param>
    /// <returns></returns>
    public bool CreateAlertForDuplicateMid(decimal agentGuid, decimal partitionId)
    { 
      // Matches only rows still marked CreatedAlert = 0, so the alert is sent at most once for
      // each flag.
      var query = @"IF EXISTS(SELECT 1 FROM [belnetia].[DuplicatedMidEndPoints] WHERE [EndpointAgentGuid] = @agentGuid AND [PartitionId] = @partitionId AND [CreatedAlert] = 0)
	                        BEGIN SELECT 1 END ELSE BEGIN SELECT 0 END";

      DbParameter[] dbParameters =
      {
        ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
      };

      // A result of 1 means a row for the pair still has CreatedAlert = 0. A result of 0 covers
      // both an already alerted row and a missing row.
      var triggerAlert = ADOGateway.ExecuteScalarInt(query, dbParameters);

      if (triggerAlert == 1)
      {
        AlertHelper alertHelper = new AlertHelper();

        // The flag is set only after queueing succeeds, so a failed queue gets retried on the next
        // call.
        if (alertHelper.TryQueueBelnetiaAlert(partitionId, Model.BelnetiaAlerts.DuplicateMidDetectedId, agentGuid) == true)
        {

          // Only the matching pair is marked, so later calls for it skip queueing and return true.
          query = @"UPDATE [belnetia].[DuplicatedMidEndPoints] SET [CreatedAlert] = 1 WHERE [EndpointAgentGuid] = @agentGuid AND [PartitionId] = @partitionId";
          DbParameter[] updateParameters =
          {
              ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
              ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
          };
          ADOGateway.ExecuteNonQuery(query, updateParameters);
          return true;
        }
        // False is returned only when queueing failed; the row keeps CreatedAlert = 0 in that
        // case.
        return false;
      }

      // Also true when no row exists at all.
      return true;
    }

    /// <summary>
    /// Only this pair's row is removed; rows for the same agent in other partitions remain.
    /// </summary>
    public void Delete(decimal agentGuid, decimal partitionId)
    {
      var query = "DELETE FROM [belnetia].[DuplicatedMidEndPoints] WHERE [EndpointAgentGuid] = @agentGuid AND [PartitionId] = @partitionId";
      DbParameter[] dbParameters =
        {
          ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
          ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
        };

      ADOGateway.ExecuteNonQuery(query, dbParameters);
    }

    /// <summary>
    /// Removes the agent from every partition.
    /// </summary>
    public void Delete(decimal agentGuid)
    {
      var query = "DELETE FROM [belnetia].[DuplicatedMidEndPoints] WHERE [EndpointAgentGuid] = @agentGuid";
      DbParameter[] dbParameters =
        {
          ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
        };

      ADOGateway.ExecuteNonQuery(query, dbParameters);
    }

    /// <summary>
    /// Returns the flagged agent guids for one partition. The list is empty when nothing matches or
    /// the gateway gives back no table.
    /// </summary>
    public List<decimal> GetAll(decimal partitionId)
    {
      List<decimal> items = new List<decimal>();

      // The parameter array is built up front but is only passed on the filtered path.
      DbParameter[] dbParameters =
      {
        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
      };
      var query = "SELECT [EndpointAgentGuid] FROM [belnetia].[DuplicatedMidEndPoints] WHERE [PartitionId] = @partitionId";
      DataTable data;
      // Passing -1 for partitionId returns the agents from all partitions.
      if (partitionId == -1)
      {
        query = "SELECT [EndpointAgentGuid] FROM [belnetia].[DuplicatedMidEndPoints]";
        data = ADOGateway.FillDataTable(query);
      }
      else
      {
        data = ADOGateway.FillDataTable(query, dbParameters);
      }

      // A null table or row collection is treated the same as no rows.
      if ((data == null) || (data.Rows == null))
      {
        return items;
      }

      var dbNull = System.DBNull.Value;
      foreach (DataRow row in data.Rows)
      {
        // Rows whose agent guid is DBNull are skipped, so the list can be shorter than the row
        // count.
        if (row["EndpointAgentGuid"] != dbNull)
        {
          // The value is turned into its string form and parsed back into a decimal before it is
          // added.
          var agentGuid = decimal.Parse(row["EndpointAgentGuid"].ToString());
          items.Add(agentGuid);
        }
      }

      return items;
    }
  }
}
