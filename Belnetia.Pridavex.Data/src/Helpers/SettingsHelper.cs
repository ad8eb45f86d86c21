/*
 * Stores per-organization portal rows, the partition's API credentials and each admin's SSO
 * credentials in SQL through ADOGateway, and turns Hermes scheduled events on or off as the API is
 * enabled or disabled. SetBelnetiaApiSettings ties these together. After saving, it either removes
 * the hourly status task, clears the auth token cache, revalidates sites and starts the ten-minute
 * alert consumer, or does the reverse and marks the partition's portal rows valid. Site validation
 * fetches the remote site list through BelnetiaApiHelper and matches each stored PortalKey against
 * account key codes with dashes removed. It then writes SiteId and IsValid back through
 * UpdateSiteIdAndSetAsValid or SetSiteAsInvalid. Secrets pass through Crypto on the way in and
 * out, the GSM key is cached in the process for 30 minutes per partition, and most methods log
 * errors and return a failed result, null or a default instead of throwing.
 */
using Pridavex.Commons.DataAccess.ADO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data.UnityApi;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.API;
using Belnetia.Pridavex.Model.DTO;
using Belnetia.Pridavex.Model.Domain;
using System.Runtime.Caching;

namespace Belnetia.Pridavex.Data.Helpers
{
	/// <summary>
	/// Data access and scheduling for per-organization portal rows (belnetia.PortalInfo), partition
	/// API settings, per-admin SSO settings and the background jobs.
	/// </summary>
	public class SettingsHelper
	{
		private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Saves the portal key and install options of one organization and reports the outcome as
		/// a ResultInfo. Database errors are logged and come back as Success = false instead of
		/// being thrown.
		/// </summary>
		public ResultInfo SetPortalSettings(AdminSessionInfo userInfo, OrgPortalDto portalInfo)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@orgId", DbType.Decimal, portalInfo.orgId),
					ADOGateway.CreateParameter("@siteKey", DbType.String, portalInfo.PortalId),
					ADOGateway.CreateParameter("@siteId", DbType.String, portalInfo.siteId),
					ADOGateway.CreateParameter("@orgName", DbType.String, portalInfo.orgName),
					ADOGateway.CreateParameter("@installType", DbType.Int32, portalInfo.installType),
					ADOGateway.CreateParameter("@autoInstall", DbType.Int32, portalInfo.autoInstall),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId) };


				// Upsert keyed by OrgId alone. An insert gets a new GUID Id, the UTC time, the
				// name and the admin's partition. An existing row only has PortalKey, SiteId,
				// InstallType and AutoInstall replaced and IsValid set back to 1, so its Name and
				// PartitionId stay as stored.
				ADOGateway.ExecuteNonQuery(@"IF NOT EXISTS(SELECT 1 FROM belnetia.PortalInfo AS POR WHERE POR.OrgId = @orgId)
	                                BEGIN
		                                INSERT INTO [belnetia].[PortalInfo] ([Id], [PortalKey], [SiteId], [Name], [CreateDate], [PartitionId], [OrgId], [AutoInstall], [InstallType])
		                                VALUES (NEWID(), @siteKey, @siteId, @orgName, GETUTCDATE(), @partitionId, @orgId, @autoInstall, @installType)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.PortalInfo SET PortalKey = @siteKey, [SiteId] = @siteId,
                                                InstallType = @installType,
                                                AutoInstall = @autoInstall,
                                                IsValid = 1
                                        WHERE OrgId = @orgId
	                                END", adoParms);

				Logger.Debug("[{0}] - Succesffully Updated PortalInfo for: {1} with PortalKey value: {2}.", MethodBase.GetCurrentMethod().Name, portalInfo.orgName, portalInfo.PortalId);
				return new ResultInfo { Success = true, LogMessage = "Successfully saved portal settings." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to update Org Portal Key. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Sets SiteId and marks valid every row whose PortalKey matches exactly within the
		/// partition. When no row matches, nothing changes, but the result still reports success
		/// because the affected count is not read. UpdateSiteIdAndSetAsValid runs the same
		/// statement but rethrows, while this method returns errors in the ResultInfo.
		/// </summary>
		[Obsolete("Use BelnetiaSiteHelper.UpdateSiteIdAndSetAsValid")]
		public ResultInfo UpdatePortalInfoSiteId(decimal partitionId, PortalInfo portalInfo)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@siteKey", DbType.String, portalInfo.PortalKey),
					ADOGateway.CreateParameter("@siteId", DbType.String, portalInfo.SiteId),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.PortalInfo SET [SiteId] = @siteId, IsValid = 1
                                WHERE PortalKey = @siteKey AND PartitionId = @partitionId", adoParms);

				Logger.Debug("[{0}] - Succesffully Updated SiteId in PortalInfo for: {1} with SiteId value: {2}.", MethodBase.GetCurrentMethod().Name, portalInfo.PortalKey, portalInfo.SiteId);
				return new ResultInfo { Success = true, LogMessage = "Successfully updated SiteId in PortalInfo." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to update SiteId. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Deletes the portal row of one organization within the partition. Failures are only
		/// logged, so the caller cannot tell whether the row was removed.
		/// </summary>
		public void RemovePortalInfo(decimal partitionId, PortalInfo portalInfo)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@orgId", DbType.Decimal, portalInfo.OrgId),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				ADOGateway.ExecuteNonQuery(@"DELETE FROM belnetia.PortalInfo  WHERE OrgId = @orgId AND PartitionId = @partitionId", adoParms);

				Logger.Debug("Succesffully Removed PortalInfo for: {0}.", portalInfo.OrgId);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to remove PortalInfo; Error: {0}", ex);
			}
		}

		/// <summary>
		/// Clears SiteId and AutoInstall and flags as invalid the rows with an exact PortalKey
		/// match in the partition. This is the same statement as SetSiteAsInvalid, but errors are
		/// logged and swallowed instead of rethrown.
		/// </summary>
		public void SetPortalInfoToInvalid(decimal partitionId, PortalInfo portalInfo)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@portalKey", DbType.String, portalInfo.PortalKey),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.PortalInfo SET IsValid = 0, autoInstall = 0, SiteId = CAST(NULL As nvarchar(250))  WHERE PortalKey = @portalKey AND PartitionId = @partitionId", adoParms);

				Logger.Debug("Succesffully Updated PortalInfo for: {0}.", portalInfo.OrgId);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to Update PortalInfo; Error: {0}", ex);
			}
		}

		/// <summary>
		/// Sets IsValid = 1 on every portal row of the partition. SetBelnetiaApiSettings calls it
		/// when the API is switched off, which lifts the invalid flags that site validation left
		/// behind.
		/// </summary>
		public void ResetPortalInfoValidation(decimal partitionId)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.PortalInfo SET IsValid = 1 WHERE PartitionId = @partitionId", adoParms);

				Logger.Debug("Succesffully Reset PortalInfo validation; api is disabled.");
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to Reset PortalInfo validation; Error: {0}", ex);
			}
		}

		/// <summary>
		/// Deletes the portal row whose OrgId equals id, but only when its InstallType and
		/// partition also match. A row for the same org with another install type is kept. Errors
		/// come back as a failed ResultInfo.
		/// </summary>
		public ResultInfo RemovePortalConfig(AdminSessionInfo userInfo, int installType, decimal id)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@configId", DbType.Decimal, id),
					ADOGateway.CreateParameter("@installType", DbType.Int32, installType),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)};


				ADOGateway.ExecuteNonQuery(@"delete from belnetia.portalinfo where orgid=@configid and installtype=@installType and partitionId=@partitionId", adoParms);

				Logger.Debug("[{0}] - Succesffully Removed PortalInfo for: {1}.", MethodBase.GetCurrentMethod().Name, id);
				return new ResultInfo { Success = true, LogMessage = "Successfully saved portal settings." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to remove Portal Config. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Deletes an exclusion rule by Id, limited to the admin's partition. An Id from another
		/// partition matches no row yet still reports success. The table is addressed by a
		/// three-part name that includes the database.
		/// </summary>
		public ResultInfo DeleteExclusionRule(AdminSessionInfo userInfo, Guid exRuleId)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@exRuleId", DbType.Guid, exRuleId),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)};

				ADOGateway.ExecuteNonQuery(@"DELETE FROM [ksubscribers].[belnetia].[ExclusionRules] WHERE Id=@exRuleId AND partitionId=@partitionId", adoParms);

				Logger.Debug("Succesffully Removed ExclusionRule with Id: {0}.", exRuleId);
				return new ResultInfo { Success = true, LogMessage = "Successfully Finished  DeleteExclusionRule." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("Failed to DeleteExclusionRule. Error: {0}", ex);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Returns the partition's GSM key. It reads MemoryCache.Default first and queries
		/// portalapisettings on a miss, then caches the value with an absolute expiry 30 minutes
		/// ahead. Errors give an empty string.
		/// </summary>
		public string GetGsmKey(decimal partitionId)
		{
			try
			{
				// One cache entry per partition; for example, partition 12 uses the key
				// "wrgsmkey-12".
				var key = string.Format("wrgsmkey-{0}", partitionId);
				string gsmKey = MemoryCache.Default.Get(key) as string;

				// A cached empty string counts as a miss, so a partition without a key queries the
				// database on every call. SetBelnetiaApiSettings and ResetApiSettings do not evict
				// this entry, so a changed key shows up here only after the entry expires.
				if (string.IsNullOrEmpty(gsmKey))
				{
					var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
					gsmKey = ADOGateway.ExecuteScalarString("select GsmKey from belnetia.portalapisettings where partitionId=@partitionId", adoParms);

					MemoryCache.Default.Set(key, gsmKey, DateTime.Now.AddMinutes(30));
				}

				return gsmKey;
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] - Failed to get GSM Key for partition[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, partitionId, ex.Message);
				return "";
			}
		}

		/// <summary>
		/// Lists every portal row of the partition. Each NULL column becomes Guid.Empty, an empty
		/// string or 0. The rows are wrapped in a PortalDto whose recordsTotal is the row count; on
		/// failure, data is null and recordsTotal is 0.
		/// </summary>
		public PortalDto GetSiteKeyList(decimal partitionId)
		{
			try
			{
				var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
				var sql = @"SELECT id, portalkey, SiteId, orgId, isnull(installtype, 0) as installType, isnull(autoinstall, 0) as autoinstall 
                            from belnetia.PortalInfo 
                            WHERE partitionid = @partitionId";

				var infos = ADOGateway.FillDataTable(sql, adoParms).Rows.Cast<DataRow>().Select(row =>
					new PortalInfo
					{
						Id = row["Id"] != DBNull.Value ? Guid.Parse(row["Id"].ToString()) : Guid.Empty,
						PortalKey = row["PortalKey"] != DBNull.Value ? row["PortalKey"].ToString() : "",
						SiteId = row["SiteId"] != DBNull.Value ? row["SiteId"].ToString() : "",
						OrgId = row["orgid"] != DBNull.Value ? row["orgid"].ToString() : "",
						AutoInstall = row["autoInstall"] != DBNull.Value ? Convert.ToInt32(row["autoInstall"]) : 0,
						InstallType = row["installType"] != DBNull.Value ? Convert.ToInt32(row["installType"]) : 0
					}
				).ToList();

				return new PortalDto { data = infos, recordsTotal = infos.Count };
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] - Failed to query Org Portal Key. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				return new PortalDto { data = null, recordsTotal = 0 };
			}
		}

		/// <summary>
		/// Runs the same query as GetSiteKeyList but returns a bare list, and reads Id, PortalKey
		/// and OrgId without DBNull checks. Any failure returns null, so a caller that iterates the
		/// result directly gets a NullReferenceException.
		/// </summary>
		public List<PortalInfo> GetPortalInfoList(decimal partitionId)
		{
			try
			{
				var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
				var sql = @"SELECT id, portalkey, SiteId, orgId, isnull(installtype, 0) as installType, isnull(autoinstall, 0) as autoinstall 
                            from belnetia.PortalInfo 
                            WHERE partitionid = @partitionId";

				return ADOGateway.FillDataTable(sql, adoParms).Rows.Cast<DataRow>().Select(row =>
					new PortalInfo
					{
						Id = Guid.Parse(row["Id"].ToString()),
						PortalKey = row["PortalKey"].ToString(),
						SiteId = row["SiteId"] != DBNull.Value ? row["SiteId"].ToString() : "",
						OrgId = row["orgid"].ToString(),
						AutoInstall = row["autoInstall"] != DBNull.Value ? Convert.ToInt32(row["autoInstall"]) : 0,
						InstallType = row["installType"] != DBNull.Value ? Convert.ToInt32(row["installType"]) : 0
					}
				).ToList();
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] - Failed to get PortalInfo data. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Builds one page of the portal settings grid. Rows come from the admin's scoped
		/// organizations or machine groups, each left-joined to its portal row, and are then sorted
		/// and paged in memory. Any error returns null.
		/// </summary>
		public PortalDto GetPortalSettingsList(AdminSessionInfo userInfo, int draw, int start, int length, int limit, string sortingProperty, string sortingDir)
		{
			try
			{
				// The admin's saved "org-filter" default for this page decides whether the rows
				// are machine groups or organizations.
				AdminHelper helper = new AdminHelper();
				AppAdminWebDefault adminWebDefault = new AppAdminWebDefault { Application = "belnetia", Page = "belnetia-settings", KeyName = "org-filter" };
				string orgFilter = helper.GetAppAdminWebDefaultsByKeyName(userInfo, adminWebDefault);

				// Only "AutoInstall" survives as a sort column. An empty value or any other name,
				// such as "SiteId", falls back to Name.
				if (string.IsNullOrEmpty(sortingProperty))
				{
					sortingProperty = "Name";
				}
				else if (sortingProperty == "AutoInstall")
				{
					sortingProperty = "AutoInstall";
				}
				else
				{
					sortingProperty = "Name";
				}

				var sortProperty = new SortProperty { property = sortingProperty, direction = sortingDir };

				// Reflection picks the PortalInfo property used as the sort key, with Name as a
				// second fallback if the lookup finds nothing.
				var propInfo = typeof(PortalInfo).GetProperty(sortProperty.property) ?? typeof(PortalInfo).GetProperty("Name");

				string sql;

				var adoParms = new[] {
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
					ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName)};

				// In the group view, a group without a portal row gets installType 1; in the
				// organization view, the default is 0. OrgId on each item comes from rowId, the
				// group GUID or organization ID, not from pi.orgId, so rows without a portal row
				// still carry an id.
				if (orgFilter == "settings-view-group")
				{
					sql = @"SELECT pi.Id, pi.PortalKey, pi.SiteId, pi.IsValid, mg.MachGroup_Ref as orgName, pi.orgId as installId, mg.MachGroupGuid as rowId,
                                isnull(pi.installtype, 1) as installType, isnull(pi.autoinstall, 0) as autoinstall 
                                from dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) as mg
                                left join belnetia.PortalInfo pi on mg.MachGroupGuid = pi.OrgId";
				}
				else
				{
					sql = @"SELECT pi.Id, pi.PortalKey, pi.SiteId, pi.IsValid, org.OrgName, pi.orgId as installId, org.ID as rowId,
                                isnull(pi.installtype, 0) as installType, isnull(pi.autoinstall, 0) as autoinstall 
                                FROM dbo.fn_GetScopedOrganizationsForFilter(@partitionId, @scopeName) as org								
                                left join belnetia.PortalInfo pi ON org.ID = pi.OrgId";

				}

				// Because of the left join, a scoped entry without a PortalInfo row yields Id
				// Guid.Empty, an empty PortalKey and SiteId, and IsValid 1.
				var infos = ADOGateway.FillDataTable(sql, adoParms).Rows.Cast<DataRow>().Select(row =>
					new PortalInfo
					{
						Id = row["Id"] != DBNull.Value ? Guid.Parse(row["Id"].ToString()) : Guid.Empty,
						PortalKey = row["PortalKey"] != DBNull.Value ? row["PortalKey"].ToString() : "",
						SiteId = row["SiteId"] != DBNull.Value ? row["SiteId"].ToString() : "",
						OrgId = row["rowId"].ToString(),
						Name = row["orgName"].ToString(),
						AutoInstall = Convert.ToInt32(row["autoInstall"]),
						InstallType = Convert.ToInt32(row["installType"]),
						IsValid = row["IsValid"] != DBNull.Value ? Convert.ToInt32(row["IsValid"]) : 1
					}
				).ToList();

				List<PortalInfo> orderedList;

				// Any direction other than "asc", in any letter case, sorts descending. A null
				// sortingDir throws here and ends in the catch, which returns null.
				if (sortProperty.direction.ToLower() == "asc")
				{
					orderedList = infos.OrderBy(x => propInfo.GetValue(x, null)).ToList();
				}
				else
				{
					orderedList = infos.OrderByDescending(x => propInfo.GetValue(x, null)).ToList();
				}

				// Example: with 35 rows, start 10 and limit 10, data holds items 11 to 20 of the
				// sorted list, and recordsFiltered and recordsTotal are both 35. When start is
				// past the end, data is empty.
				return new PortalDto
				{
					data = orderedList.Skip(start).Take(limit).ToList(),
					draw = draw,
					recordsFiltered = infos.Count,
					recordsTotal = infos.Count
				};
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] - Failed to query Org Portal Key. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Upserts the SSO row keyed by PridavexAdminId. No partition column takes part, so each
		/// admin has a single row.
		/// </summary>
		public ResultInfo SetAdminSsoSettings(PortalSsoSettings ssoSettings, bool saveEnabledOnly)
		{
			try
			{
				DbParameter[] adoParms;
				string sql;

				// With saveEnabledOnly, only ssoEnabled is written. A new row gets no user name or
				// password, and an existing row keeps its stored credentials.
				if (saveEnabledOnly)
				{
					adoParms = new[] {
					ADOGateway.CreateParameter("@adminId", DbType.Int32, ssoSettings.PridavexAdminId),
					ADOGateway.CreateParameter("@ssoEnabled", DbType.Int32, ssoSettings.SsoEnabled) };

					sql = @"if not exists(select 1 from belnetia.PortalSsoSettings where PridavexAdminId=@adminId)
	                                BEGIN
		                                INSERT INTO [belnetia].[portalssosettings] ([PridavexAdminId], [ssoEnabled])
		                                VALUES (@adminId, @ssoEnabled)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.portalssosettings SET
                                                ssoenabled = @ssoEnabled
                                        WHERE PridavexAdminId = @adminId
	                                END";
				}
				else
				{
					// Otherwise the user name and password are both encrypted with Crypto before
					// storing, and GetAdminSsoSettings decrypts both on read.
					var crypto = new Crypto();
					adoParms = new[] {
					ADOGateway.CreateParameter("@adminId", DbType.Int32, ssoSettings.PridavexAdminId),
					ADOGateway.CreateParameter("@userName", DbType.String, crypto.Encrypt(ssoSettings.UserName)),
					ADOGateway.CreateParameter("@password", DbType.String, crypto.Encrypt(ssoSettings.Password)),
					ADOGateway.CreateParameter("@ssoEnabled", DbType.Int32, ssoSettings.SsoEnabled) };

					sql = @"if not exists(select 1 from belnetia.PortalSsoSettings where PridavexAdminId=@adminId)
	                                BEGIN
		                                INSERT INTO [belnetia].[portalssosettings] ([PridavexAdminId], [UserName], [Password], [ssoEnabled])
		                                VALUES (@adminId, @userName, @password, @ssoEnabled)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.portalssosettings SET
                                                username = @userName,
                                                password = @password,
                                                ssoenabled = @ssoEnabled
                                        WHERE PridavexAdminId = @adminId
	                                END";
				}

				ADOGateway.ExecuteNonQuery(sql, adoParms);

				Logger.Debug("[{0}] - Successfully Updated Portal SSO Settings for: {1}", MethodBase.GetCurrentMethod().Name, ssoSettings.PridavexAdminId);
				return new ResultInfo { Success = true, LogMessage = "Successfully saved portal settings." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to update portal sso settings. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Saves the API settings, then switches the background jobs to match ApiEnabled. The
		/// returned ResultInfo reflects the save and the status task change only; the results of
		/// the alert consumer calls are discarded.
		/// </summary>
		public ResultInfo SetBelnetiaApiSettings(PortalApiSettings apiSettings, bool saveEnabledOnly)
		{
			try
			{
				DbParameter[] adoParms;
				string sql;

				// With saveEnabledOnly, only an existing row is updated. If the partition has no
				// row, nothing is written, yet the job switching below still runs.
				if (saveEnabledOnly)
				{
					adoParms = new[] {
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, apiSettings.PartitionId),
					ADOGateway.CreateParameter("@apiEnabled", DbType.Int32, apiSettings.ApiEnabled) };

					sql = @"if exists(select 1 from belnetia.PortalApiSettings where partitionId=@partitionId)
	                            BEGIN
		                            UPDATE belnetia.portalapisettings
                                    SET  apienabled = @apiEnabled
                                    WHERE partitionId = @partitionId
	                            END";
				}
				else
				{
					// ClientId and GsmKey are stored as given, while ClientSecret, UserName and
					// Password are encrypted.
					var crypto = new Crypto();
					adoParms = new[] {
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, apiSettings.PartitionId),
					ADOGateway.CreateParameter("@clientId", DbType.String, apiSettings.ClientId),
					ADOGateway.CreateParameter("@clientSecret", DbType.String, crypto.Encrypt(apiSettings.ClientSecret)),
					ADOGateway.CreateParameter("@userName", DbType.String, crypto.Encrypt(apiSettings.UserName)),
					ADOGateway.CreateParameter("@password", DbType.String, crypto.Encrypt(apiSettings.Password)),
					ADOGateway.CreateParameter("@apiEnabled", DbType.Int32, apiSettings.ApiEnabled),
					ADOGateway.CreateParameter("@gsmKey", DbType.String, apiSettings.GsmKey) };

					sql = @"if not exists(select 1 from belnetia.PortalApiSettings where partitionId=@partitionId)
	                                BEGIN
		                                INSERT INTO [belnetia].[portalapisettings] ([ClientId], [ClientSecret], [UserName], [Password], [PartitionId], [ApiEnabled], [GsmKey])
		                                VALUES (@clientId, @clientSecret, @userName, @password, @partitionId, @apiEnabled, @gsmKey)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.portalapisettings SET clientid = @clientId,
                                                clientsecret = @clientSecret,
                                                username = @userName,
                                                password = @password,
                                                apienabled = @apiEnabled,
                                                [GsmKey] = @gsmKey
                                        WHERE partitionId = @partitionId
	                                END";
				}

				ADOGateway.ExecuteNonQuery(sql, adoParms);
				Logger.Debug("[{0}] - Succesffully Updated Portal Api Settings for: {1}", MethodBase.GetCurrentMethod().Name, apiSettings.PartitionId);

				ResultInfo result;
				// Any positive ApiEnabled takes the enabled branch here, whereas IsUnityApiEnabled
				// and GetTelsaTiaInfo treat only 1 as on. Enabling removes the hourly status task;
				// disabling recreates it with a one-hour interval.
				if (apiSettings.ApiEnabled > 0)
				{
					result = RemovePluginRegistryStatusTask();
				}
				else
				{
					result = StartPluginRegistryStatusTask(1);// consume agents 1 hour.
				}

				if (apiSettings.ApiEnabled > 0)
				{
					// On enable, the partition's auth token cache is cleared before
					// ValidateSiteData asks the remote API for sites. The alert consumer is then
					// scheduled every 10 minutes, which also empties AlertJobQueue.
					SessionManager sessionManager = new SessionManager();
					sessionManager.ClearAuthTokenCache(apiSettings.PartitionId);
					ValidateSiteData(apiSettings.PartitionId);
					StartPluginAlertJobConsumer(10);//consume minutes
				}
				else
				{
					// On disable, the partition's portal rows are marked valid again, and the
					// alert consumer event and queue are removed.
					ResetPortalInfoValidation(apiSettings.PartitionId);
					RemovePluginAlertJobConsumer();
				}

				// If the status task step failed, its own ResultInfo is returned as is, even
				// though the settings were already saved.
				if (result.Success == true)
				{
					return new ResultInfo { Success = true, LogMessage = "Successfully saved portal settings." };
				}
				else
				{
					return result;
				}
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to update portal api settings. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Reconciles PortalInfo rows with the remote site list. Example: PortalKey "ab-12" becomes
		/// "ab12"; if an AccountKeyCode is exactly "ab12" (the match is case-sensitive), that
		/// site's SiteId is written and the row is marked valid, otherwise the row is made invalid.
		/// Rows with an empty PortalKey are left alone, and nothing changes when the remote list is
		/// null or empty.
		/// </summary>
		public void ValidateSiteData(decimal partitionId)
		{
			try
			{
				BelnetiaApiHelper belnetiaApiHelper = new BelnetiaApiHelper();
				SitesList sitesList = belnetiaApiHelper.GetSites(partitionId);
				if (sitesList != null && sitesList.TotalCount > 0)
				{
					Dictionary<string, string> sites = new Dictionary<string, string>();
					foreach (Site belnetiaSite in sitesList.Sites)
					{
						// Dictionary.Add throws on a duplicate or null AccountKeyCode. The outer
						// catch then logs the error and ends validation before any row is touched.
						sites.Add(belnetiaSite.AccountKeyCode, belnetiaSite.SiteId);
					}

					// If GetPortalInfoList returns null, this loop throws and the outer catch logs
					// it.
					foreach (var orgPortal in GetPortalInfoList(partitionId))
					{
						if (!string.IsNullOrEmpty(orgPortal.PortalKey))
						{
							var normalizedKey = orgPortal.PortalKey.Replace("-", "");
							if (sites.ContainsKey(normalizedKey))
							{
								orgPortal.SiteId = sites[normalizedKey];
								// Each row's write has its own try, so one failed update does not
								// stop the remaining rows.
								try
								{
									UpdateSiteIdAndSetAsValid(orgPortal.PortalKey, partitionId, orgPortal.SiteId);
								}
								catch (Exception ex)
								{
									Logger.Error("An Exception has been throwng while trying to update site data for partition[{0}], keyCode[{1}]; Error: [{2}]",
										partitionId, orgPortal.PortalKey, ex);
								}
							}
							else
							{
								try
								{
									SetSiteAsInvalid(orgPortal.PortalKey, partitionId);
								}
								catch (Exception ex)
								{
									Logger.Error("An Exception has been throwng while trying to set site as invalid for partition[{0}], keyCode[{1}]; Error: [{2}]",
										partitionId, orgPortal.PortalKey, ex);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to validate Sites data partition[{0}]. Error: [{1}]", partitionId, ex);
			}
		}



		public ResultInfo RemovePluginRegistryStatusTask()
		{
			try
			{

				ADOGateway.ExecuteNonQuery(@"DECLARE @EventID INT, @Endpoint nvarchar(50)
                            SET @Endpoint = 'belnetia.TelsaTia.BelnetiaTasks'
                            SELECT @EventID=EventID FROM hermes.[Event] WHERE EventEndpoint = @Endpoint
                            DELETE FROM Hermes.EventInstanceHistory WHERE EventID = @EventID
                            DELETE FROM Hermes.EventInstance WHERE EventID = @EventID
                            DELETE FROM Hermes.Event WHERE EventID = @EventID");

				Logger.Debug("Hermes Plugin Removed - for agent status consumption, Belnetia API turned on.");

				return new ResultInfo { Success = true, LogMessage = "Hermes Plugin Removed - for agent status consumption, Belnetia API turned on." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("Failed: Hermes Plugin Removed - for agent status consumption, Belnetia API turned on. Error[{0}]", ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Replaces the Hermes event for the tasks endpoint with one that runs every inc hours,
		/// starting now. A negative inc becomes 1, while zero is passed through unchanged.
		/// </summary>
		public ResultInfo StartPluginRegistryStatusTask(int inc)
		{
			try
			{
				if (inc < 0)
				{
					inc = 1;
				}

				// inc is an int that is no longer negative, so the formatted SQL receives only
				// digits. The existing event is deleted first, so the IF NOT EXISTS branch creates
				// a fresh one, and repeated calls leave a single event with the latest increment.
				var sql = string.Format(@"DECLARE @EventID INT
                                    ,@Endpoint nvarchar(50)
                                    ,@FirstRunDate DATETIME
                                    ,@EventIntervalTypeId INT
                                    ,@RunIncrement INT

                            SET @Endpoint = 'belnetia.TelsaTia.BelnetiaTasks'

                            SELECT @EventID=EventID FROM hermes.[Event] WHERE EventEndpoint = @Endpoint
                            DELETE FROM Hermes.EventInstanceHistory WHERE EventID = @EventID
                            DELETE FROM Hermes.EventInstance WHERE EventID = @EventID
                            DELETE FROM Hermes.Event WHERE EventID = @EventID

                            SET @FirstRunDate = GETDATE()

                            SELECT  @EventIntervalTypeId = EventIntervalTypeId
                            FROM    hermes.vEventIntervalTypes
                            WHERE   EventTypeDesc = 'System'
                            AND     IntervalTypeDesc = 'HOUR'
                            SET @RunIncrement = {0}

                            IF NOT EXISTS (SELECT 1 FROM hermes.[Event] WHERE EventEndpoint = @Endpoint)
                            BEGIN
                                EXEC Hermes.AddUpdateEvent
                                        @EventID = 0,
                                        @EventDesc = 'belnetiaTasks',
                                        @EventEndpoint = @Endpoint,
                                        @Data = NULL,
                                        @DataFileSpec = NULL,
                                        @EventIntervalTypeID = @EventIntervalTypeId,
                                        @EffectiveDate = @FirstRunDate,
                                        @ExpirationDate = '12/31/2099',
                                        @IntervalIncrement = @RunIncrement,
                                        @CreateOwnerCalendarEntries = false,
                                        @NotifyOwnerOnStartAndCompletion = false,
                                        @NotifySubscribersOnCompletion = false,
                                        @OwnerUserName = '*System*',
                                        @OwnerCoveredPAssword = NULL,
                                        @StartNotificationNote = NULL,
                                        @CompletionNotificationNote = NULL,
                                        @SuspenseIntervalTypeID = NULL,
                                        @SuspenseIntervalIncrement = NULL,
                                        @SuspenseExpirationEventID = NULL,
                                        @SuspenseExpirationNote = NULL,
                                        @ErrorEventID = NULL,
                                        @errorNote = NULL,
                                        @PreparationEventID = NULL,
                                        @PreparationEventData = NULL,
                                        @Active = true,
                                        @UpdatedBy = '*System*',
                                        @OrgCalendarScheduleID = NULL,
                                        @RunCount = NULL,
                                        @PartitionId = 1
                            END", inc);

				ADOGateway.ExecuteNonQuery(sql);

				Logger.Debug("Hermes Plugin Added - for agent status consumption, Belnetia API turned off.");

				return new ResultInfo { Success = true, LogMessage = "Hermes Plugin Added - for agent status consumption, Belnetia API turned off." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("Failed: Hermes Plugin Aded - for agent status consumption, Belnetia API turned off. Error[{0}]", ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Replaces the Hermes event for the alerts consumer endpoint in the same way, but on a
		/// MINUTE interval, with 10 as the fallback for a negative inc. It also empties all of
		/// belnetia.AlertJobQueue, across every partition.
		/// </summary>
		public ResultInfo StartPluginAlertJobConsumer(int inc)
		{
			try
			{
				if (inc < 0)
				{
					inc = 10;
				}

				var sql = string.Format(@"DECLARE @EventID INT
                                    ,@Endpoint nvarchar(50)
                                    ,@FirstRunDate DATETIME
                                    ,@EventIntervalTypeId INT
                                    ,@RunIncrement INT

                            SET @Endpoint = 'belnetia.TelsaTia.BelnetiaAlertsConsumer'

                            SELECT @EventID=EventID FROM hermes.[Event] WHERE EventEndpoint = @Endpoint
                            DELETE FROM Hermes.EventInstanceHistory WHERE EventID = @EventID
                            DELETE FROM Hermes.EventInstance WHERE EventID = @EventID
                            DELETE FROM Hermes.Event WHERE EventID = @EventID
                            DELETE FROM [belnetia].[AlertJobQueue]

                            SET @FirstRunDate = GETDATE()

                            SELECT  @EventIntervalTypeId = EventIntervalTypeId
                            FROM    hermes.vEventIntervalTypes
                            WHERE   EventTypeDesc = 'System'
                            AND     IntervalTypeDesc = 'MINUTE'
                            SET @RunIncrement = {0}

                            IF NOT EXISTS (SELECT 1 FROM hermes.[Event] WHERE EventEndpoint = @Endpoint)
                            BEGIN
                                EXEC Hermes.AddUpdateEvent
                                        @EventID = 0,
                                        @EventDesc = 'belnetiaAlertsConsumer',
                                        @EventEndpoint = @Endpoint,
                                        @Data = NULL,
                                        @DataFileSpec = NULL,
                                        @EventIntervalTypeID = @EventIntervalTypeId,
                                        @EffectiveDate = @FirstRunDate,
                                        @ExpirationDate = '12/31/2099',
                                        @IntervalIncrement = @RunIncrement,
                                        @CreateOwnerCalendarEntries = false,
                                        @NotifyOwnerOnStartAndCompletion = false,
                                        @NotifySubscribersOnCompletion = false,
                                        @OwnerUserName = '*System*',
                                        @OwnerCoveredPAssword = NULL,
                                        @StartNotificationNote = NULL,
                                        @CompletionNotificationNote = NULL,
                                        @SuspenseIntervalTypeID = NULL,
                                        @SuspenseIntervalIncrement = NULL,
                                        @SuspenseExpirationEventID = NULL,
                                        @SuspenseExpirationNote = NULL,
                                        @ErrorEventID = NULL,
                                        @errorNote = NULL,
                                        @PreparationEventID = NULL,
                                        @PreparationEventData = NULL,
                                        @Active = true,
                                        @UpdatedBy = '*System*',
                                        @OrgCalendarScheduleID = NULL,
                                        @RunCount = NULL,
                                        @PartitionId = 1
                            END", inc);

				ADOGateway.ExecuteNonQuery(sql);

				Logger.Debug("Hermes AlertJob consumer Plugin.");

				return new ResultInfo { Success = true, LogMessage = "Hermes AlertJob consumer Plugin." };
			}
			catch (Exception ex)
			{
				// The failed ResultInfo carries no exception text; the full exception appears only
				// in the log.
				Logger.Error("Failed to add Hermes AlertJob consumer Plugin. Error: {0}", ex);
				return new ResultInfo { Success = false, LogMessage = "Failed to add Hermes AlertJob consumer Plugin" };
			}
		}

		/// <summary>
		/// Removes the alerts consumer event with its instances and history, then empties the whole
		/// AlertJobQueue. SetBelnetiaApiSettings calls it when the API is turned off.
		/// </summary>
		public ResultInfo RemovePluginAlertJobConsumer()
		{
			try
			{

				ADOGateway.ExecuteNonQuery(@"DECLARE @EventID INT, @Endpoint nvarchar(50)
                            SET @Endpoint = 'belnetia.TelsaTia.BelnetiaAlertsConsumer'
                            SELECT @EventID=EventID FROM hermes.[Event] WHERE EventEndpoint = @Endpoint
                            DELETE FROM Hermes.EventInstanceHistory WHERE EventID = @EventID
                            DELETE FROM Hermes.EventInstance WHERE EventID = @EventID
                            DELETE FROM Hermes.Event WHERE EventID = @EventID
                            DELETE FROM [belnetia].[AlertJobQueue]");

				Logger.Debug("Hermes Plugin [BelnetiaAlertsConsumer] Removed - Belnetia API turned off.");

				return new ResultInfo { Success = true, LogMessage = "Hermes [BelnetiaAlertsConsumer] Plugin Removed - Belnetia API turned off." };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("Failed: Hermes Plugin Removed - Belnetia API turned on. Error[{0}]", ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Loads the partition's API settings row. includeConfidential keeps the decrypted secrets,
		/// testCredentials also calls the remote API to fill CredStatus, and returnNullIfEmpty
		/// chooses between null and a disabled default when no row exists.
		/// </summary>
		public PortalApiSettings GetBelnetiaApiSettings(decimal partitionId, bool includeConfidential, bool testCredentials = false, bool returnNullIfEmpty = false)
		{
			try
			{
				var crypto = new Crypto();
				var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
				var dt = ADOGateway.FillDataTable(@"select GsmKey, clientid, clientsecret, username, password, apienabled from belnetia.portalapisettings 
                                where partitionId=@partitionId", adoParms);

				PortalApiSettings settings = null;

				// Only the first row is read if several exist.
				if (dt.Rows.Count > 0)
				{
					// UserName is always decrypted, while ClientSecret and Password are decrypted
					// only when includeConfidential or testCredentials is set, and are null
					// otherwise.
					settings = new PortalApiSettings
					{
						ApiEnabled = Convert.ToInt32(dt.Rows[0]["apienabled"]),
						ClientSecret = includeConfidential || testCredentials ? crypto.Decrypt(dt.Rows[0]["clientsecret"].ToString()) : null,
						ClientId = dt.Rows[0]["clientid"].ToString(),
						GsmKey = dt.Rows[0]["GsmKey"].ToString(),
						PartitionId = partitionId,
						Password = includeConfidential || testCredentials ? crypto.Decrypt(dt.Rows[0]["password"].ToString()) : null,
						UserName = crypto.Decrypt(dt.Rows[0]["username"].ToString())
					};

					// CredStatus is "disabled" when ApiEnabled is 0. Otherwise it starts as
					// "failed" and becomes "working" only when TestBelnetiaApiSettings succeeds;
					// an exception from the test leaves it at "failed".
					if (testCredentials)
					{
						if (settings.ApiEnabled == 0)
						{
							settings.CredStatus = "disabled";
						}
						else
						{
							settings.CredStatus = "failed";
							BelnetiaApiHelper belnetiaApiHelper = new BelnetiaApiHelper();
							try
							{
								var result = belnetiaApiHelper.TestBelnetiaApiSettings(partitionId, settings);
								if (result.Success == true)
								{
									settings.CredStatus = "working";
								}
							}
							catch
							{
								// do nothing.
							}
						}
					}


					// Secrets decrypted only for the test are blanked to empty strings here, so
					// testCredentials without includeConfidential never returns them.
					if (!includeConfidential)
					{
						settings.Password = string.Empty;
						settings.ClientSecret = string.Empty;
					}
				}
				else if (!(returnNullIfEmpty))
				{
					settings = new PortalApiSettings
					{
						CredStatus = "disabled",
						ApiEnabled = 0,
						ClientSecret = "",
						ClientId = "",
						PartitionId = partitionId,
						Password = "",
						UserName = ""
					};
				}

				return settings;
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] - Failed to load portal api settings. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				// Unlike most methods here, load and decrypt errors are rethrown after logging.
				throw;
			}
		}

		/// <summary>
		/// The checks run in order: the API must be enabled, the admin id must be positive, SSO
		/// must be enabled, and a user name must be stored. Only then is a link requested. If
		/// GetAdminSsoSettings returns null on a load error, the result is a failure.
		/// </summary>
		public PortalSsoLinkInfo GetAdminSsoLink(decimal partitionId, int adminId)
		{
			if (!IsUnityApiEnabled(partitionId))
			{
				return new PortalSsoLinkInfo
				{
					Success = false,
					ApiEnabled = false,
					LogMessage = "ApiNotEnabled",
					UserMessage = "Belnetia API Settings must be enable for Single Sign On.  Please configure the API.",
					WebConsoleUrl = ""
				};
			}
			else if (adminId > 0)
			{
				var belnetiaApiHelper = new BelnetiaApiHelper();
				var settings = GetAdminSsoSettings(partitionId, adminId, true);
				if (settings == null)
				{
					return new PortalSsoLinkInfo
					{
						Success = false,
						ApiEnabled = true,
						LogMessage = "SSOSettingsNotLoaded",
						UserMessage = "The Belnetia Console Single Sign On settings could not be loaded.",
						WebConsoleUrl = ""
					};
				}
				else if (settings.SsoEnabled == 0)
				{
					return new PortalSsoLinkInfo
					{
						Success = false,
						ApiEnabled = true,
						IsSsoConfigured = true,
						LogMessage = "SSODisabled",
						UserMessage = "The Belnetia Console Single Sign On is Disabled.",
						WebConsoleUrl = ""
					};
				}
				else if (string.IsNullOrEmpty(settings.UserName))
				{
					return new PortalSsoLinkInfo
					{
						Success = false,
						ApiEnabled = true,
						IsSsoConfigured = false,
						LogMessage = "SSONotConfigured",
						UserMessage = "The Belnetia Console Single Sign On Credentials are not setup correctly.  Please configure the administrator credentials.",
						WebConsoleUrl = ""
					};
				}
				else
					return belnetiaApiHelper.GetBelnetiaSsoLink(partitionId, settings);
			}
			else
				return new PortalSsoLinkInfo { Success = false, LogMessage = "Invalid Admin ID", WebConsoleUrl = "" };
		}

		/// <summary>
		/// Loads one admin's SSO row, filtering by admin id only; partitionId is used only for the
		/// credential test. Any error returns null, which GetAdminSsoLink turns into a failure.
		/// </summary>
		public PortalSsoSettings GetAdminSsoSettings(decimal partitionId, int adminId, bool includePassword = false, bool testCredentials = false)
		{
			try
			{
				var crypto = new Crypto();
				var adoParms = new[] { ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId) };
				var dt = ADOGateway.FillDataTable(@"select PridavexAdminId, username, password, isnull(ssoenabled, 0) as ssoenabled from belnetia.portalssosettings 
                                where PridavexAdminId=@adminId", adoParms);

				if (dt.Rows.Count > 0)
				{
					// The user name is always decrypted. The password is decrypted only when
					// includePassword or testCredentials is set, and is blanked afterward unless
					// includePassword is set.
					PortalSsoSettings settings = new PortalSsoSettings
					{
						PridavexAdminId = Convert.ToInt32(dt.Rows[0]["PridavexAdminId"]),
						Password = includePassword || testCredentials ? crypto.Decrypt(dt.Rows[0]["password"].ToString()) : null,
						UserName = crypto.Decrypt(dt.Rows[0]["username"].ToString()),
						SsoEnabled = Convert.ToInt32(dt.Rows[0]["ssoenabled"])
					};

					if (testCredentials)
					{
						// The CredStatus rules are the same as for the API settings: "disabled",
						// then "failed" unless TestBelnetiaSsoSettings succeeds and sets
						// "working".
						if (settings.SsoEnabled == 0)
						{
							settings.CredStatus = "disabled";
						}
						else
						{
							settings.CredStatus = "failed";
							BelnetiaApiHelper belnetiaApiHelper = new BelnetiaApiHelper();
							try
							{
								var result = belnetiaApiHelper.TestBelnetiaSsoSettings(partitionId, settings);
								if (result.Success == true)
								{
									settings.CredStatus = "working";
								}
							}
							catch
							{
								// do nothing.
							}
						}
					}

					if (!includePassword)
					{
						settings.Password = string.Empty;
					}

					return settings;
				}

				else
					return new PortalSsoSettings
					{
						CredStatus = "disabled",
						PridavexAdminId = adminId,
						Password = "",
						UserName = "",
						SsoEnabled = 0
					};
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] - Failed to load portal admin SSO settings. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Only a stored apienabled of exactly 1 counts as enabled. Any other value, or an error,
		/// gives false.
		/// </summary>
		public bool IsUnityApiEnabled(decimal partitionId)
		{
			try
			{
				var crypto = new Crypto();
				var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
				int isOn = ADOGateway.ExecuteScalarInt(@"select apienabled from belnetia.portalapisettings 
                                where partitionId=@partitionId", adoParms);

				return (isOn == 1);
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}] -Failed to load is API Enabled for partition[{1}]. Error: [{2}]", MethodBase.GetCurrentMethod().Name, partitionId, ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Builds the plugin status summary: the count of the partition's agents, the API flag and
		/// this assembly's version. Any error returns Success = false with the message.
		/// </summary>
		public PluginSettings GetTelsaTiaInfo(decimal partitionId)
		{
			try
			{
				var result = new PluginSettings();
				var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				// Counts agents whose belnetia.clients row belongs to the partition and has
				// StatusId 2, and which also have rows in machNameTab, vagentlabel and useripinfo.
				// The WHERE clause tests wr columns, so agents without a clients row are excluded
				// despite the LEFT OUTER JOIN.
				var sql = @"SELECT COUNT(*) 
                      from machNameTab mt JOIN vagentlabel albl ON albl.agentGuid = mt.agentGuid
                      JOIN useripinfo ip ON ip.agentguid=mt.agentguid LEFT OUTER JOIN belnetia.clients wr ON wr.id=mt.agentguid 
                        WHERE wr.StatusId = 2 AND wr.partitionId=@partitionId";

				result.ClientCount = ADOGateway.ExecuteScalarInt(sql, adoParms);

				adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
				sql = @"select isnull(apiEnabled, 0) as apiOn from belnetia.PortalApiSettings where partitionId=@partitionId";
				// As in IsUnityApiEnabled, only a stored value of 1 counts as enabled.
				result.ApiEnabled = ADOGateway.ExecuteScalarInt(sql, adoParms) == 1;

				// Only Major.Minor.Build of the executing assembly is reported; the revision part
				// is dropped.
				var version = Assembly.GetExecutingAssembly().GetName().Version;
				result.Version = string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);

				result.Success = true;
				return result;
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("Failed: Get Belnetia plugin settings for PartitionId[{0}]; Error[{1}]", partitionId, ex.Message);
				Logger.Error(logMessage);
				return new PluginSettings { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Deletes the partition's API settings row, then recreates the hourly status task. The
		/// task's result is ignored, so success is reported even if scheduling fails, and the
		/// cached GSM key stays until it expires.
		/// </summary>
		public ResultInfo ResetApiSettings(decimal partitionId)
		{
			try
			{
				var adoParms = new[] { ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };
				ADOGateway.ExecuteNonQuery(@"DELETE FROM belnetia.PortalApiSettings WHERE partitionId=@partitionId", adoParms);
				var logMessage = string.Format("Succesffully Deleted Api Settings for: {0}", partitionId);
				Logger.Debug(logMessage);

				// The alert consumer and the validity flags are not reset here, unlike the disable
				// path in SetBelnetiaApiSettings.
				StartPluginRegistryStatusTask(1);

				return new ResultInfo { Success = true, LogMessage = logMessage };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to Deleted Api Settings. Error: {1}", MethodBase.GetCurrentMethod().Name, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Deletes the admin's SSO row; GetAdminSsoSettings then returns the disabled default for
		/// that admin.
		/// </summary>
		public ResultInfo ResetSsoSettings(int adminId)
		{
			try
			{
				var adoParms = new[] { ADOGateway.CreateParameter("@adminId", DbType.Int32, adminId) };
				ADOGateway.ExecuteNonQuery(@"DELETE FROM belnetia.PortalSsoSettings WHERE PridavexAdminId=@adminId", adoParms);

				string logMessage = string.Format("Successfully Deleted Admin Belnetia Console Settings for: {0}", adminId);
				Logger.Debug(logMessage);
				return new ResultInfo { Success = true, LogMessage = logMessage };
			}
			catch (Exception ex)
			{
				string logMessage = string.Format("[{0}] - Failed to Deleted Admin Belnetia Console Settings. Admin: {1} Error: {2}", MethodBase.GetCurrentMethod().Name, adminId, ex.Message);
				Logger.Error(logMessage);
				return new ResultInfo { Success = false, LogMessage = logMessage };
			}
		}

		/// <summary>
		/// Converts agentGuid with Convert.ToDecimal, which uses the current culture. Non-numeric
		/// input throws to the caller, as do database errors. The SiteId comes from the agent's
		/// portal row returned by belnetia.fnGetAgentPortalRow.
		/// </summary>
		public string GetAgentSiteId(string agentGuid)
		{
			try
			{
				var guid = Convert.ToDecimal(agentGuid);
				var sql = "select SiteId from belnetia.fnGetAgentPortalRow(@agentGuid)";
				var adoParms = new[] { ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, guid) };

				return ADOGateway.ExecuteScalarString(sql, adoParms);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Uses the same decimal conversion as GetAgentSiteId, but passes the result in a parameter
		/// declared as String to the scalar function belnetia.fnGetAgentSiteKey. Errors propagate.
		/// </summary>
		public string GetAgentSiteKey(string agentGuid)
		{
			try
			{

				var sql = "SELECT belnetia.fnGetAgentSiteKey(@agentGuid)";
				var adoParms = new[] { ADOGateway.CreateParameter("@agentGuid", DbType.String, Convert.ToDecimal(agentGuid)) };

				return ADOGateway.ExecuteScalarString(sql, adoParms);
			}
			catch
			{
				throw;
			}

		}

		/// <summary>
		/// Sets SiteId and IsValid = 1 where PortalKey equals keyCode exactly within the partition.
		/// The validation loops pass the stored key, dashes included, so the match succeeds. Errors
		/// are rethrown for the caller's per-row catch.
		/// </summary>
		public void UpdateSiteIdAndSetAsValid(string keyCode, decimal partitionId, string siteId)
		{
			try
			{
				var adoParms = new[] {
				ADOGateway.CreateParameter("@keyCode", DbType.String, keyCode),
				ADOGateway.CreateParameter("@siteId", DbType.String, siteId),
				ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.PortalInfo SET [SiteId] = @siteId, IsValid = 1
                                WHERE PortalKey = @keyCode AND PartitionId = @partitionId", adoParms);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Flags the matching rows invalid, turns AutoInstall off and clears SiteId to NULL. Errors
		/// are rethrown to the caller.
		/// </summary>
		public void SetSiteAsInvalid(string keyCode, decimal partitionId)
		{
			try
			{
				var adoParms = new[] {
					ADOGateway.CreateParameter("@keyCode", DbType.String, keyCode),
					ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId) };

				ADOGateway.ExecuteNonQuery(@"UPDATE belnetia.PortalInfo SET IsValid = 0, autoInstall = 0, SiteId = CAST(NULL As nvarchar(250))  WHERE PortalKey = @keyCode AND PartitionId = @partitionId", adoParms);
			}
			catch
			{
				throw;
			}
		}

		/// <summary>
		/// Does the same reconciliation as ValidateSiteData, with three differences: both sides are
		/// lowercased with the invariant culture, empty AccountKeyCode values are skipped, and
		/// there is no outer catch. Errors from GetSites, from a duplicate key or from a null
		/// portal list therefore reach the caller.
		/// </summary>
		public void ValidateSites(decimal partitionId)
		{
			var belnetiaApiHelper = new BelnetiaApiHelper();
			SitesList sitesList = belnetiaApiHelper.GetSites(partitionId);
			if (sitesList == null || sitesList.TotalCount <= 0)
			{
				return;
			}


			var sites = new Dictionary<string, string>();
			foreach (var belnetiaSite in sitesList.Sites)
			{
				if (!string.IsNullOrEmpty(belnetiaSite.AccountKeyCode))
				{
					// Example: "AB-12" becomes "ab12". A second site whose code also normalizes to
					// "ab12", such as "ab12" itself, makes Add throw ArgumentException.
					var normalizedKey =
						belnetiaSite.AccountKeyCode.Replace("-", "").ToLower(CultureInfo.InvariantCulture);
					sites.Add(normalizedKey, belnetiaSite.SiteId);
				}
			}

			// A null result from GetPortalInfoList makes this foreach throw NullReferenceException
			// to the caller.
			foreach (var orgPortal in GetPortalInfoList(partitionId))
			{
				if (string.IsNullOrEmpty(orgPortal.PortalKey))
				{
					continue;
				}

				var normalizedKey =
					orgPortal.PortalKey.Replace("-", "").ToLower(CultureInfo.InvariantCulture);
				if (sites.ContainsKey(normalizedKey))
				{
					orgPortal.SiteId = sites[normalizedKey];
					try
					{
						// The lookup uses the normalized key, but the write passes the original
						// PortalKey so the SQL equality matches the stored text.
						UpdateSiteIdAndSetAsValid(orgPortal.PortalKey, partitionId, orgPortal.SiteId);
					}
					catch (Exception ex)
					{
						Logger.Error(
							"An Exception has been thrown while trying to update site data for partition[{0}], keyCode[{1}]; Error: [{2}]",
							partitionId, orgPortal.PortalKey, ex);
					}
				}
				else
				{
					try
					{
						SetSiteAsInvalid(orgPortal.PortalKey, partitionId);
					}
					catch (Exception ex)
					{
						Logger.Error(
							"An Exception has been thrown while trying to set site as invalid for partition[{0}], keyCode[{1}]; Error: [{2}]",
							partitionId, orgPortal.PortalKey, ex);
					}
				}
			}
		}
	}
}
