/*
 * Builds and writes one audit entry to belnetia.ConfigLogs, recording the before and after state
 * of a change to a named table as indented JSON. The caller sets old and new values, then calls
 * WriteConfigLogEntry, which builds the ConfigLog once and inserts it. Values must be set before
 * the first EnsureConfigLog call, because the built ConfigLog is cached and later SetOldValue or
 * SetNewValue calls do not reach it.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
  using System;
  using System.Data;
  using System.Data.Common;
  using global::Pridavex.Commons.DataAccess.ADO;
  using Newtonsoft.Json;
  using Belnetia.Pridavex.Model.Domain;

  public class ConfigLogHelper
  {
    /// <summary>
    /// An empty string stands for no value, both before any Set call and after setting null.
    /// </summary>
    private string oldValueJson = string.Empty;
    private string newValueJson = string.Empty;
    private decimal partitionId;
    private string tableName;
    private int adminId;
    public ConfigLog configLog { get; private set; }

    /// <summary>
    /// The table name is checked after the other fields are assigned; null or empty throws
    /// ArgumentNullException.
    /// </summary>
    public ConfigLogHelper(decimal partitionId, int adminId, string tableName)
    {
      this.partitionId = partitionId;
      this.adminId = adminId;
      if (string.IsNullOrEmpty(tableName))
      {
        throw new ArgumentNullException("tableName");
      }

      this.tableName = tableName;
    }

    public void SetOldValue<T>(T oldValue)
      where T : class
    {
      this.oldValueJson = this.SerializeValue<T>(oldValue);
    }

    public void SetNewValue<T>(T newValue)
      where T : class
    {
      this.newValueJson = this.SerializeValue<T>(newValue);
    }

    public void EnsureConfigLog()
    {
      if (this.configLog != null)
      {
        return;
      }

      // CreatedDateTime is kept on the object only; the insert stamps its own time with
      // GETUTCDATE, so the stored time can differ slightly from this one.
      this.configLog = new ConfigLog
      {
        PartitionId = this.partitionId,
        TableName = this.tableName,
        AdminId = this.adminId,
        OldValue = this.oldValueJson,
        NewValue = this.newValueJson,
        CreatedDateTime = DateTime.UtcNow
      };
    }

    /// <summary>
    /// Calling this twice inserts two rows with the same values, since the cached ConfigLog is
    /// reused.
    /// </summary>
    public void WriteConfigLogEntry()
    {
      this.EnsureConfigLog();
      this.InsertConfigLog(this.configLog);
    }

    private string SerializeValue<T>(T value)
      where T : class
    {
      if (value == null)
      {
        return string.Empty;
      }

      return JsonConvert.SerializeObject(value, Formatting.Indented);
    }

    private void InsertConfigLog(ConfigLog cl)
    {
      DbParameter[] parameters =
      {
        ADOGateway.CreateParameter("@PartitionId", DbType.Decimal, cl.PartitionId),
        ADOGateway.CreateParameter("@AdminId", DbType.Int32, cl.AdminId),
        ADOGateway.CreateParameter("@TableName", DbType.String, cl.TableName),
        ADOGateway.CreateParameter("@OldValue", DbType.String, cl.OldValue),
        ADOGateway.CreateParameter("@NewValue", DbType.String, cl.NewValue),
      };

      // Database errors are not caught here; they propagate to the caller of WriteConfigLogEntry.
      var query = @"
INSERT INTO belnetia.ConfigLogs
    (PartitionId, CreatedDateTime, AdminId, TableName, OldValue, NewValue)
VALUES
    (@PartitionId, GETUTCDATE(), @AdminId, @TableName, @OldValue, @NewValue)
";

      ADOGateway.ExecuteNonQuery(query, parameters);
    }
  }
}
