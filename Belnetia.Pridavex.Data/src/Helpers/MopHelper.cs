namespace Belnetia.Pridavex.Data.Helpers
{
  using System.Data;
  using System.Data.Common;
  using global::Pridavex.Commons.DataAccess.ADO;

  /// <summary>
  /// Mops up the plug-in's client data of a partition that the host no longer backs: the rows of agents that were
  /// deleted from the host (no longer in machNameTab).
  /// </summary>
  public class MopHelper
  {
    public void MopClientsData(decimal partitionId)
    {
      var query = @"DELETE FROM [belnetia].[ClientStatus] WHERE [ClientId] IN (SELECT [Id] FROM [belnetia].[Clients] WHERE [PartitionId] = @partitionId AND [Id] NOT IN (SELECT [agentGuid] FROM [dbo].[machNameTab]));
                    DELETE FROM [belnetia].[ThreatHistory] WHERE [ClientId] IN (SELECT [Id] FROM [belnetia].[Clients] WHERE [PartitionId] = @partitionId AND [Id] NOT IN (SELECT [agentGuid] FROM [dbo].[machNameTab]));
                    DELETE FROM [belnetia].[DuplicatedMidEndPoints] WHERE [PartitionId] = @partitionId AND [EndpointAgentGuid] NOT IN (SELECT [agentGuid] FROM [dbo].[machNameTab]);
                    DELETE FROM [belnetia].[Clients] WHERE [PartitionId] = @partitionId AND [Id] NOT IN (SELECT [agentGuid] FROM [dbo].[machNameTab])";
      DbParameter[] dbParameters =
      {
        ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
      };

      ADOGateway.ExecuteNonQuery(query, dbParameters);
    }
  }
}
