/*
 * Reads and writes per-partition monitor alert settings and alert history with parameterized SQL
 * run through ADOGateway. Each partition's settings live in a MonitorAlertProfile row for
 * ModuleId, joined to a MonitorAlertConfig row holding per-alert enabled flags and rearm minutes.
 * GetMonitorAlertProfile builds the model from these rows and from email templates, where a
 * partition's own template overrides the default. Both upsert paths call GetProfileIdForUpsert
 * first to learn whether to INSERT or UPDATE. HasLastAlert and HasQueuedAlert let a caller check
 * whether an agent's alert is within its rearm window or already queued, and InsertMonitorAlert
 * and UpsertLastAlert record the alert and its time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Pridavex.Commons.DataAccess.ADO;
using Belnetia.Pridavex.Model.Domain;
using Pridavex.Commons.Utility;
using Belnetia.Pridavex.Common;

namespace Belnetia.Pridavex.Alerts
{
    public class MonitorAlertRepo
    {

        /// <summary>
        /// Stored in each profile row and used in every lookup of it, so it must match both when
        /// writing and when reading.
        /// </summary>
        public const int ModuleId = 3;
        /// <summary>
        /// Written to profileName only when a profile row is inserted. The update statements never
        /// change the name.
        /// </summary>
        public const string ProfileName = "belnetia Default";
        /// <summary>
        /// Maps an alert id to the MonitorAlertConfig column that holds its rearm minutes. An empty
        /// string marks an alert with no rearm setting. UpdateMonitorAlertProfileDetail splices
        /// these values into the SQL text as both a column name and a parameter name, so each must
        /// be an exact column name. An alert id absent from this map makes that method's indexer
        /// throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<int, string> RearmMinutesFieldNames = new Dictionary<int, string> {
            { Model.BelnetiaAlerts.InstallFailedId, string.Empty },
            { Model.BelnetiaAlerts.UninstallFailedId, string.Empty },
            { Model.BelnetiaAlerts.ActiveThreatsId, "activeThreatsRearmMinutes" },
            { Model.BelnetiaAlerts.ScanRegistryFailedId, "scanRegistryFailedRearmMinutes" },
            { Model.BelnetiaAlerts.BelnetiaUninstalledId, "belnetiaUninstalledRearmMinutes" },
            { Model.BelnetiaAlerts.DuplicateMidDetectedId, "midCollisionRearmMinutes" },
            { Model.BelnetiaAlerts.UnityApiFailedId, "unityApiFailedRearmMinutes" },
        };

        /// <summary>
        /// Returns null when the partition has no profile for ModuleId. If the join returns several
        /// rows, only the first is used.
        /// </summary>
        public virtual MonitorAlertProfile GetMonitorAlertProfile(decimal partitionId)
        {
            DbParameter[] p = {
                    ADOGateway.CreateParameter("@moduleId", DbType.Int32, ModuleId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };
            DataTable dt = ADOGateway.FillDataTable(@"
SELECT mp.id, mp.ownerId, mp.modifyUserId, mp.createDate, mp.modifyDate,
    mp.createAlarm, mp.createTicket, mp.runScript, mp.scriptId, mp.sendEmail,
    mp.emailAddresses, mc.installfailed, mc.uninstallfailed, mc.activeThreats, mc.scanRegistryFailed, 
    mc.belnetiaUninstalled, mc.midCollision, mc.unityApiFailed,
    mc.activeThreatsRearmMinutes, mc.scanRegistryFailedRearmMinutes, mc.belnetiaUninstalledRearmMinutes,
    mc.midCollisionRearmMinutes, mc.unityApiFailedRearmMinutes
FROM belnetia.MonitorAlertProfile mp
JOIN belnetia.MonitorAlertConfig mc ON mp.Id = mc.monitorAlertProfileId 
WHERE mp.moduleId=@moduleId AND mp.partitionId=@partitionId", p);

            if (dt.Rows.Count == 0) {
                return null;
            }
            DataRow row = dt.Rows[0];
            // DataRow lookups by column name fall back to a case-insensitive match, so
            // "createalarm" finds the createAlarm column. Only modifyUserId, createDate and
            // modifyDate are mapped to null on DBNull. A DBNull in any of the other numeric or
            // boolean columns makes Convert throw.
            MonitorAlertProfile ap = new MonitorAlertProfile {
                PartitionId = partitionId,
                OwnerId = Convert.ToInt32(row["ownerId"]),
                ModifyUserId = (Convert.IsDBNull(row["modifyUserId"]) ? null : (int?) Convert.ToInt32(row["modifyUserId"])),
                CreateDate = (Convert.IsDBNull(row["createDate"]) ? null : (DateTime?) Convert.ToDateTime(row["createDate"])),
                ModifyDate = (Convert.IsDBNull(row["modifyDate"]) ? null : (DateTime?) Convert.ToDateTime(row["modifyDate"])),
                CreateAlarm = Convert.ToBoolean(row["createalarm"]),
                CreateTicket = Convert.ToBoolean(row["createticket"]),
                SendEmail = Convert.ToBoolean(row["sendemail"]),
                RunScript = Convert.ToBoolean(row["runscript"]),
                ScriptId = Convert.ToInt32(row["scriptid"]),
                EmailAddresses = Convert.ToString(row["emailaddresses"])
            };
            // Enabled flags are read for all seven alerts. Rearm minutes are read only for the
            // five alerts whose RearmMinutesFieldNames entry is non-empty.
            ap.SetAlertEnabled(Model.BelnetiaAlerts.InstallFailedId, Convert.ToBoolean(row["installFailed"]));
            ap.SetAlertEnabled(Model.BelnetiaAlerts.UninstallFailedId, Convert.ToBoolean(row["uninstallFailed"]));
            ap.SetAlertEnabled(Model.BelnetiaAlerts.ActiveThreatsId, Convert.ToBoolean(row["activeThreats"]));
            ap.SetAlertEnabled(Model.BelnetiaAlerts.ScanRegistryFailedId, Convert.ToBoolean(row["scanRegistryFailed"]));
            ap.SetAlertEnabled(Model.BelnetiaAlerts.BelnetiaUninstalledId, Convert.ToBoolean(row["belnetiaUninstalled"]));
            ap.SetAlertEnabled(Model.BelnetiaAlerts.DuplicateMidDetectedId, Convert.ToBoolean(row["midCollision"]));
            ap.SetAlertEnabled(Model.BelnetiaAlerts.UnityApiFailedId, Convert.ToBoolean(row["unityApiFailed"]));
            ap.SetAlertRearmMinutes(Model.BelnetiaAlerts.ActiveThreatsId, Convert.ToInt32(row["activeThreatsRearmMinutes"]));
            ap.SetAlertRearmMinutes(Model.BelnetiaAlerts.ScanRegistryFailedId, Convert.ToInt32(row["scanRegistryFailedRearmMinutes"]));
            ap.SetAlertRearmMinutes(Model.BelnetiaAlerts.BelnetiaUninstalledId, Convert.ToInt32(row["belnetiaUninstalledRearmMinutes"]));
            ap.SetAlertRearmMinutes(Model.BelnetiaAlerts.DuplicateMidDetectedId, Convert.ToInt32(row["midCollisionRearmMinutes"]));
            ap.SetAlertRearmMinutes(Model.BelnetiaAlerts.UnityApiFailedId, Convert.ToInt32(row["unityApiFailedRearmMinutes"]));
            

            //get the alert detail emails
            p = new DbParameter[] {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId)
            };

            // For each id from 6201 through 6207, returns the partition's row from alertTemplate
            // if one exists, otherwise the row from alertTemplateDefault. For example, if the
            // partition has overridden only 6203, the result holds six default rows plus the
            // partition's 6203 row.
            dt = ADOGateway.FillDataTable(
@"SELECT id, [subject], body
FROM dbo.alertTemplateDefault
WHERE id BETWEEN 6201 AND 6207 AND id NOT IN (
    SELECT ID FROM dbo.alertTemplate
	WHERE id BETWEEN 6201 AND 6207 AND partitionId=@partitionId)
UNION
SELECT id, [subject], body
FROM dbo.alertTemplate
WHERE id BETWEEN 6201 AND 6207 AND partitionId=@partitionId
"            
                , p);
            foreach (DataRow email in dt.Rows) {
                int alertId = Convert.ToInt32(email["id"]);
                // The template id is used directly as the alert id key into AlertDetails, so the
                // template ids must match the alert ids that the profile holds.
                MonitorAlertProfileDetail pd = ap.AlertDetails[alertId];
                pd.EmailSubjectTemplate = Convert.ToString(email["subject"]);
                pd.EmailBodyTemplate = Convert.ToString(email["body"]);
            }

            return ap;
        }

        /// <summary>
        /// Writes the profile-level action settings and the seven enabled flags in one transaction.
        /// Rearm minutes are left out here and are changed only through
        /// UpdateMonitorAlertProfileDetail.
        /// </summary>
        public virtual void UpsertMonitorAlertProfile(decimal partitionId, MonitorAlertProfile alertProfile)
        {
            bool newRec;
            decimal alertProfileId;
            // Sets newRec and alertProfileId. newRec chooses between the INSERT and the UPDATE
            // batch below.
            GetProfileIdForUpsert(partitionId, out newRec, out alertProfileId);

            // Boolean settings are sent as 0 or 1 bytes. A null or empty EmailAddresses is stored
            // as an empty string.
            DbParameter[] p = {
                    ADOGateway.CreateParameter("@profileId", DbType.Decimal, alertProfileId),
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, alertProfile.OwnerId),
                    ADOGateway.CreateParameter("@createAlarm", DbType.Byte, Convert.ToByte(alertProfile.CreateAlarm)),
                    ADOGateway.CreateParameter("@createTicket", DbType.Byte, Convert.ToByte(alertProfile.CreateTicket)),
                    ADOGateway.CreateParameter("@runScript", DbType.Byte, Convert.ToByte(alertProfile.RunScript)),
                    ADOGateway.CreateParameter("@sendEmail", DbType.Byte, Convert.ToByte(alertProfile.SendEmail)),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@moduleId", DbType.Int32, ModuleId),
                    ADOGateway.CreateParameter("@profileName", DbType.String, ProfileName),
                    ADOGateway.CreateParameter("@modifyUserId", DbType.Int32, alertProfile.ModifyUserId),
                    ADOGateway.CreateParameter("@scriptId", DbType.Int32, alertProfile.ScriptId),
                    ADOGateway.CreateParameter("@emailAddresses", DbType.String, (string.IsNullOrEmpty(alertProfile.EmailAddresses) ? string.Empty : alertProfile.EmailAddresses)),
                    ADOGateway.CreateParameter("@installFailed", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.InstallFailedId))),
                    ADOGateway.CreateParameter("@uninstallFailed", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.UninstallFailedId))),
                    ADOGateway.CreateParameter("@activeThreats", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.ActiveThreatsId))),
                    ADOGateway.CreateParameter("@scanRegistryFailed", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.ScanRegistryFailedId))),
                    ADOGateway.CreateParameter("@belnetiaUninstalled", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.BelnetiaUninstalledId))),
                    ADOGateway.CreateParameter("@midCollision", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.DuplicateMidDetectedId))),
                    ADOGateway.CreateParameter("@unityApiFailed", DbType.Byte, Convert.ToByte(alertProfile.GetAlertEnabled(Model.BelnetiaAlerts.UnityApiFailedId)))
                };

            string sql;
            // The new profile gets shareType 0 and scriptMachineId 0, and its config row gets an
            // id from dbo.fn_GenerateKid(). The rearm-minute columns are omitted, so they take the
            // table's defaults or NULL.
            if (newRec) {
                sql = @"
BEGIN TRANSACTION
    INSERT INTO belnetia.MonitorAlertProfile 
        (id, ownerId, modifyUserId, shareType, createDate, modifyDate, createAlarm, createTicket,
        emailAddresses, runScript, scriptId, sendEmail, scriptMachineId, partitionId, moduleId, profileName)
    VALUES (@profileId, @adminId, @modifyUserId, 0, getutcdate(), getutcdate(), @createAlarm, @createTicket,
        @emailAddresses, @runScript, @scriptId, @sendEmail, 0, @partitionId, @moduleId, @profileName);
            
    INSERT INTO belnetia.MonitorAlertConfig
        (id, monitorAlertProfileId, installFailed, uninstallFailed, activeThreats,
        scanRegistryFailed, belnetiaUninstalled, midCollision, unityApiFailed)
    VALUES (dbo.fn_GenerateKid(), @profileId, @installFailed, @uninstallFailed, @activeThreats,
        @scanRegistryFailed, @belnetiaUninstalled, @midCollision, @unityApiFailed);
COMMIT TRANSACTION
";

            } else {

                // The update leaves ownerId, createDate and profileName as first inserted. Only
                // modifyDate is refreshed from the server clock.
                sql = @"
BEGIN TRANSACTION
    UPDATE belnetia.MonitorAlertProfile SET 
        modifyUserId = @modifyUserId,
        modifyDate = getUTCDate(),
        createAlarm = @createAlarm,
        createTicket = @createTicket,
        runScript = @runScript,
        scriptId = @scriptId,
        sendEmail = @sendEmail,
        emailAddresses = @emailAddresses
    WHERE id=@profileId;

    UPDATE belnetia.MonitorAlertConfig SET 
        installFailed = @installFailed,
        uninstallFailed = @uninstallFailed,
        activeThreats = @activeThreats,
        scanRegistryFailed = @scanRegistryFailed,
        belnetiaUninstalled = @belnetiaUninstalled,
        midCollision = @midCollision,
        unityApiFailed = @unityApiFailed
    WHERE monitorAlertProfileId = @profileId;
COMMIT TRANSACTION
";

            }
            ADOGateway.ExecuteNonQuery(sql, p);

        }

        /// <summary>
        /// Saves one alert's email template. If the alert has a rearm column, it also saves the
        /// rearm minutes. These are two separate ExecuteNonQuery calls, so the template can be
        /// saved even if the rearm write then fails.
        /// </summary>
        public virtual void UpdateMonitorAlertProfileDetail(decimal partitionId, int adminId, MonitorAlertProfileDetail alertProfileDetail)
        {
            // Line breaks are normalized to "\n" before truncating to 2000 characters, so the
            // limit counts the normalized text. It is the same text the SQL below compares against
            // the default body. The subject is cut to 500 characters.
            string bodyTemplate = StringUtility.Truncate(StringUtility.NormalizeLineBreaks(alertProfileDetail.EmailBodyTemplate, "\n"), 2000);

            DbParameter[] p = {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@id", DbType.Int32, alertProfileDetail.AlertId),
                    ADOGateway.CreateParameter("@subject", DbType.String, StringUtility.Truncate(alertProfileDetail.EmailSubjectTemplate, 500)),
                    ADOGateway.CreateParameter("@body", DbType.String, bodyTemplate)
                };
            // If the submitted subject and body both equal the default for this id, the
            // partition's override row is deleted, so GetMonitorAlertProfile falls back to the
            // default. Otherwise the override row is updated if it exists and inserted if not.
            string sql = @"IF EXISTS (SELECT 1 FROM dbo.alertTemplateDefault
    WHERE id=@id AND [subject]=@subject AND body=@body)
BEGIN
	DELETE FROM dbo.alertTemplate
	WHERE id=@id AND partitionId=@partitionId
END ELSE BEGIN
	IF EXISTS (select 1 from dbo.alertTemplate
		WHERE id=@id AND partitionId=@partitionId)
		UPDATE dbo.alertTemplate
		SET [subject]=@subject,
		    body=@body
		WHERE id=@id AND partitionId=@partitionId
	ELSE
		INSERT dbo.alertTemplate
			(id, [subject], body, partitionId)
		VALUES (@id, @subject, @body, @partitionId)
END
";
            ADOGateway.ExecuteNonQuery(sql, p);


            // Throws KeyNotFoundException for an alert id not listed in RearmMinutesFieldNames.
            string rearmMinutesFieldName = RearmMinutesFieldNames[alertProfileDetail.AlertId];
            if (string.IsNullOrEmpty(rearmMinutesFieldName)) {
                //only a few alerts have a "rearm time" property
            } else {
                //update the rearm minutes profile setting
                decimal alertProfileId;
                bool newRec;
                // Saving a rearm time for a partition with no profile creates the profile here.
                GetProfileIdForUpsert(partitionId, out newRec, out alertProfileId);

                // The last parameter is named after its column, for example
                // "@activeThreatsRearmMinutes", so it matches the parameter name the SQL text
                // builds from the same string.
                p = new DbParameter[] { 
                    ADOGateway.CreateParameter("@profileId", DbType.Decimal, alertProfileId),
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                    ADOGateway.CreateParameter("@moduleId", DbType.Int32, ModuleId),
                    ADOGateway.CreateParameter("@profileName", DbType.String, ProfileName),
                    ADOGateway.CreateParameter("@modifyUserId", DbType.Int32, adminId),
                    ADOGateway.CreateParameter("@" + rearmMinutesFieldName, DbType.Int32, alertProfileDetail.RearmMinutes)                    
                };

                if (newRec) {
                    // The inserted profile carries only identity and audit columns, so its action
                    // flags take the table defaults. The config row sets only this one rearm
                    // column.
                    sql = @"
BEGIN TRANSACTION
    INSERT INTO belnetia.MonitorAlertProfile 
        (id, ownerId, modifyUserId, shareType, createDate, modifyDate, scriptMachineId, partitionId, moduleId, profileName)
    VALUES (@profileId, @adminId, @modifyUserId, 0, getutcdate(), getutcdate(), 0, @partitionId, @moduleId, @profileName);
            
    INSERT INTO belnetia.MonitorAlertConfig
        (id, monitorAlertProfileId, " + rearmMinutesFieldName + @")
    VALUES (dbo.fn_GenerateKid(), @profileId,  @" + rearmMinutesFieldName + @");
COMMIT TRANSACTION
";

                } else {
                    // Only the single rearm column and the profile's modify audit fields change.
                    // Enabled flags and the other rearm values are untouched.
                    sql = @"
BEGIN TRANSACTION
    UPDATE belnetia.MonitorAlertProfile SET 
        modifyUserId = @modifyUserId,
        modifyDate = getUTCDate()
    WHERE id=@profileId;

    UPDATE belnetia.MonitorAlertConfig SET 
        " + rearmMinutesFieldName + @" = @" + rearmMinutesFieldName + @"
    WHERE monitorAlertProfileId = @profileId;
COMMIT TRANSACTION
";

                }

                ADOGateway.ExecuteNonQuery(sql, p);

            }
        }
        

        /// <summary>
        /// Returns true when LastAlerts has a row for this agent, alert and partition dated at or
        /// after now minus rearmMinutes. For example, with rearmMinutes 60 at 12:00 UTC the cutoff
        /// is 11:00, so an alert recorded at 11:30 returns true and one at 10:45 returns false.
        /// With rearmMinutes 0, only rows dated at or after this moment count.
        /// </summary>
        public virtual bool HasLastAlert(decimal partitionId, int alertId, decimal agentGuid, int rearmMinutes)
        {
            DateTime utcNow = DateTime.UtcNow;
            DbParameter[] p = {
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId),
                ADOGateway.CreateParameter("@hotInterval", DbType.DateTime, utcNow.AddMinutes(-rearmMinutes))
            };
            string sql = @"
SELECT TOP 1 1
FROM belnetia.LastAlerts
WHERE AgentGuid = @agentGuid AND
    AlertId = @alertId AND
    PartitionId = @partitionId AND
    AlertDateTime >= @hotInterval
";
            // A rearm value of -1 drops the time filter, so any recorded alert counts however old
            // it is. @hotInterval is still passed but is not referenced.
            if (rearmMinutes == -1) {                
                sql = @"SELECT TOP 1 1 FROM belnetia.LastAlerts WHERE AgentGuid = @agentGuid AND AlertId = @alertId AND PartitionId = @partitionId";
            }
            
            // The query yields 1 when a row matches and no row otherwise. Only a result of at
            // least 1 counts as true.
            return (ADOGateway.ExecuteScalarInt(sql, p) >= 1);
        }

        /// <summary>
        /// Returns true when AlertJobQueue holds any entry for the same agent, partition and alert
        /// id, with no time limit.
        /// </summary>
        public virtual bool HasQueuedAlert(decimal partitionId, int alertId, decimal agentGuid)
        {
            DbParameter[] p = {
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId)
            };
            string sql = @"
SELECT TOP 1 1
FROM belnetia.AlertJobQueue
WHERE AgentGuid = @agentGuid AND
    PartitionId = @partitionId AND
    AlertId = @alertId
";

            return (ADOGateway.ExecuteScalarInt(sql, p) >= 1);
        }


        /// <summary>
        /// EventDateTime comes from the database server's GETUTCDATE(), not from the caller or the
        /// application clock.
        /// </summary>
        public virtual void InsertMonitorAlert(MonitorAlert ma)
        {

            DbParameter[] p = {
                ADOGateway.CreateParameter("@AgentGuid", DbType.Decimal, ma.AgentGuid),
                ADOGateway.CreateParameter("@PartitionId", DbType.Decimal, ma.PartitionId),
                ADOGateway.CreateParameter("@AlertId", DbType.Int32, ma.AlertId),
                ADOGateway.CreateParameter("@CreateAlarm", DbType.Byte, Convert.ToByte(ma.CreateAlarm)),
                ADOGateway.CreateParameter("@CreateTicket", DbType.Byte, Convert.ToByte(ma.CreateTicket)),
                ADOGateway.CreateParameter("@CreateEmail", DbType.Byte, Convert.ToByte(ma.CreateEmail)),
                ADOGateway.CreateParameter("@RunScript", DbType.Byte, Convert.ToByte(ma.RunScript)),
                ADOGateway.CreateParameter("@ScriptId", DbType.Int32, ma.ScriptId),
                ADOGateway.CreateParameter("@EmailAddresses", DbType.String, ma.EmailAddresses),
                ADOGateway.CreateParameter("@AlertSubject", DbType.String, ma.AlertSubject),
                ADOGateway.CreateParameter("@AlertBody", DbType.String, ma.AlertBody)
            };
            string sql = @"
INSERT INTO belnetia.MonitorAlerts
    (EventDateTime, AgentGuid, PartitionId, AlertId, CreateAlarm, CreateTicket, CreateEmail, RunScript, ScriptId, EmailAddresses, AlertSubject, AlertBody)
VALUES
    (GETUTCDATE(), @AgentGuid, @PartitionId, @AlertId, @CreateAlarm, @CreateTicket, @CreateEmail, @RunScript, @ScriptId, @EmailAddresses, @AlertSubject, @AlertBody)
";
            ADOGateway.ExecuteNonQuery(sql, p);

        }


        /// <summary>
        /// Keeps a single LastAlerts row per agent, alert and partition, overwriting its time. This
        /// is the row that HasLastAlert compares against the rearm cutoff. The time is supplied by
        /// the caller, unlike InsertMonitorAlert.
        /// </summary>
        public virtual void UpsertLastAlert(decimal partitionId, int alertId, decimal agentGuid, DateTime alertTimeUtc)
        {

            DbParameter[] p = {
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, agentGuid),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                ADOGateway.CreateParameter("@alertId", DbType.Int32, alertId),
                ADOGateway.CreateParameter("@alertTimeUtc", DbType.DateTime, alertTimeUtc)
            };
            string sql = @"
IF EXISTS (
    SELECT TOP 1 1
    FROM belnetia.LastAlerts
    WHERE AgentGuid = @agentGuid AND
        AlertId = @alertId AND
        PartitionId = @partitionId)
BEGIN
    UPDATE belnetia.LastAlerts SET
        AlertDateTime = @alertTimeUtc
    WHERE AgentGuid = @agentGuid AND
        AlertId = @alertId AND
        PartitionId = @partitionId
END ELSE BEGIN
    INSERT belnetia.LastAlerts 
        (AgentGuid, AlertId, PartitionId, AlertDateTime)
    VALUES
        (@agentGuid, @alertId, @partitionId, @alertTimeUtc)
END
";
            ADOGateway.ExecuteNonQuery(sql, p);

        }

        /// <summary>
        /// Looks up the partition's profile id for ModuleId. If none exists, it generates a new id
        /// and sets newRec to true so the caller inserts the row. Nothing is written here, so the
        /// new id exists only once the caller's INSERT commits.
        /// </summary>
        private void GetProfileIdForUpsert(decimal partitionId, out bool newRec, out decimal alertProfileId)
        {

            DbParameter[] p = {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                ADOGateway.CreateParameter("@moduleId", DbType.Int32, ModuleId)
            };
            string sql = @"
SELECT id
FROM belnetia.MonitorAlertProfile
WHERE partitionId=@partitionId AND moduleId=@moduleId";
            newRec = false;

            DataTable dt = ADOGateway.FillDataTable(sql, p);
            if (dt.Rows.Count > 0) {
                alertProfileId = Convert.ToDecimal(dt.Rows[0]["id"]);
            } else {
                // The generated id is random, not read from a sequence, so two calls for a
                // partition without a profile produce different ids.
                alertProfileId = Convert.ToDecimal(Util.GenerateRandomNumber(26));
                newRec = true;
            }

        }
    }
}
