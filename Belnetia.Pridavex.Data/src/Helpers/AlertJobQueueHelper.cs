/*
 * Reads the belnetia AlertJobQueue table into AlertJob objects and deletes single queue rows by
 * Id, through the shared ADOGateway. GetAll returns every row oldest first by CreateDate and maps
 * NULL columns to fallback values. Both methods catch and log each exception instead of throwing,
 * so callers see null or false on failure.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.Common;
  using System.Linq;
  using global::Pridavex.Commons.DataAccess.ADO;
  using Newtonsoft.Json;

  public class AlertJob
  {
    public Guid Id { get; set; }

    public decimal AgentGuid { get; set; }

    public int AlertId { get; set; }

    public decimal PartitionId { get; set; }

    public IReadOnlyDictionary<string,string> TemplateParameters;
  }

  public class AlertJobQueueHelper
  {
    private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Turns the stored JSON object text into a string-to-string map; null or empty text gives
    /// null, not an empty map. Malformed JSON throws, which GetAll catches, so one bad row makes
    /// the whole call return null.
    /// </summary>
    IReadOnlyDictionary<string, string> TemplateParametersToDictionary(string templateParameters)
    {
      if (string.IsNullOrEmpty(templateParameters))
      {
        return null;
      }

      return JsonConvert.DeserializeObject<Dictionary<string, string>>(templateParameters);
    }

    public List<AlertJob> GetAll()
    {
      try
      {
        var query = @"
SELECT [Id], [AgentGuid], [PartitionId], [AlertId], [TemplateParameters]
FROM [belnetia].[AlertJobQueue]
ORDER BY CreateDate";

        var data = ADOGateway.FillDataTable(query);
        // NULL columns fall back to Guid.Empty, -1 for AgentGuid and PartitionId, and 0 for
        // AlertId; Convert.ToString turns a NULL TemplateParameters into an empty string, which
        // the helper maps to null.
        var items = data.Rows.Cast<DataRow>().Select(
              row => new AlertJob
              {
                Id = row["Id"] != DBNull.Value ? Guid.Parse(row["Id"].ToString()) : Guid.Empty,
                AgentGuid = row["AgentGuid"] != DBNull.Value ? decimal.Parse(row["AgentGuid"].ToString()) : -1,
                PartitionId = row["PartitionId"] != DBNull.Value ? decimal.Parse(row["PartitionId"].ToString()) : -1,
                AlertId = row["AlertId"] != DBNull.Value ? Convert.ToInt32(row["AlertId"]) : 0,
                TemplateParameters = TemplateParametersToDictionary(Convert.ToString(row["TemplateParameters"])),
        });

        // ToList runs the deferred projection here, inside the try, so parse errors are caught and
        // logged rather than surfacing later in the caller.
        return items.ToList();
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to get AlertJob data. Error: {0}", ex);
      }

      // Reached only after a logged failure; an empty table gives an empty list instead.
      return null;
    }

    /// <summary>
    /// Delete AlertJob
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool Delete(Guid id)
    {
      try
      {
        DbParameter[] dbParameters =
            {
              ADOGateway.CreateParameter("@id", DbType.Guid, id)
            };

        var deleteQueryText = "DELETE FROM [belnetia].[AlertJobQueue] WHERE [Id] = @id";
        // The affected row count is not read, so an id that matches no row still reports true.
        ADOGateway.ExecuteNonQuery(deleteQueryText, dbParameters);

        Logger.Debug("Succesffully deleted from AlertJobQueue with Id: {0}.", id);
        return true;
      }
      catch (Exception ex)
      {
        Logger.Error("Failed to deleted from  AlertJobQueue. Error: {0}", ex);
      }

      return false;
    }
  }
}
