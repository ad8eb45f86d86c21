/*
 * Reads and saves per-admin machine-filter preferences and view definitions, builds search lists
 * for organization, group and view pickers, and installs database objects from SQL files listed in
 * XML maps. Each lookup wraps one parameterized query sent through ADOGateway. On any exception it
 * logs the error and returns an empty string, a default object, a failed result or null instead of
 * throwing. Installation goes from ApplySchema to ApplySchemaCore. That first runs the add-on SQL
 * files named in one XML file, then reads map.xml from a schema folder and calls ProcessFiles once
 * per object type in a fixed order, joining each step's text log. After a map pass it can ask a
 * local web endpoint to stop and then start a service. The static logger is the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Web;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Newtonsoft.Json;
using NLog;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Models;
using System.Xml.Linq;
using System.Net;
using System.IO;
using System.Threading;

namespace Belnetia.Pridavex.Api.Helpers
{
    /// <summary>
    /// Has no instance fields, so an instance carries nothing between calls; the static members
    /// work without one.
    /// </summary>
    public class PridavexHelper
    {
        #region Logging
        /// <summary>
        /// Lookup failures are logged at Error level in some methods and at Debug level in others,
        /// so some failures show only when debug logging is on.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        #endregion

        public PridavexHelper()
        {

        }

        /// <summary>
        /// Reads userProfiles from the serverInfo row whose servername also appears in siteParams.
        /// There is no try/catch here, unlike the other lookups, so database errors reach the
        /// caller.
        /// </summary>
        public static string GetUserProfilesPath()
        {
            const string sql = @" SELECT userProfiles
                FROM serverInfo WHERE servername IN (SELECT servername FROM siteParams)";
            return ADOGateway.ExecuteScalarString(sql);
        }

        /// <summary>
        /// Returns the group name for a machgroupguid. Any exception is logged and turned into an
        /// empty string, so an empty result can mean a failed query as well as an empty name.
        /// </summary>
        public string GetGroupName(decimal groupId)
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@groupId", DbType.Decimal, groupId)
                };
                const string sql = "select groupname from dbo.machgroup where machgroupguid=@groupId";

                return ADOGateway.ExecuteScalarString(sql, sqlParameters);
            }
            catch (Exception e)
            {
                // The log line carries the method name and the id that was asked for, so a failure
                // can be matched to its input.
                Logger.Error($"****** [{System.Reflection.MethodBase.GetCurrentMethod().Name}]-[{groupId}] Error: [{e.Message}]");
                return "";
            }

        }

        /// <summary>
        /// Same pattern as GetGroupName, reading the ref column of the org table for the given id;
        /// errors give an empty string.
        /// </summary>
        public string GetOrgName(decimal orgId)
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@orgId", DbType.Decimal, orgId)
                };
                const string sql = "select ref from kasadmin.org where id=@orgId";

                return ADOGateway.ExecuteScalarString(sql, sqlParameters);
            }
            catch (Exception e)
            {
                Logger.Error($"****** [{System.Reflection.MethodBase.GetCurrentMethod().Name}]-[{orgId}] Error: [{e.Message}]");
                return "";
            }
        }

        /// <summary>
        /// Returns the admin's saved filter, or an all-empty filter (empty strings, zero ids) when
        /// there is no row or the query throws. Only MachineFilter, GroupFilter and ActiveViewId
        /// are read from the row, so GroupFilterId and RowsPerPage keep their type defaults on that
        /// path.
        /// </summary>
        public AdminMachFilter GetAdminMachFilter(AdminSessionInfo userInfo)
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId)
                };
                // ISNULL turns a null active view into 0, because Convert.ToInt32 below throws on
                // DBNull.
                const string sql = "select machineidfil, groupidfil, ISNULL(activeviewid, 0) as activeviewid from dbo.adminmachfil where adminid=@adminId";
                var dataTable = ADOGateway.FillDataTable(sql, sqlParameters);

                IList<AdminMachFilter> adminMachFilterList = (from DataRow row in dataTable.Rows
                    select new AdminMachFilter
                    {
                        // ToString on a null column gives an empty string, so the two text columns
                        // need no ISNULL, unlike the integer column.
                        MachineFilter = row["machineidfil"].ToString(),
                        GroupFilter = row["groupidfil"].ToString(),
                        ActiveViewId = Convert.ToInt32(row["activeviewid"])
                    }).ToList();

                // If several rows share the admin id, the first returned row wins; the query has
                // no ORDER BY, so which row that is depends on the database.
                if (adminMachFilterList.Count > 0)
                {
                    return adminMachFilterList[0];
                }
                else
                {
                    return new AdminMachFilter
                    {
                        MachineFilter = "",
                        GroupFilter = "",
                        GroupFilterId = 0,
                        ActiveViewId = 0,
                        RowsPerPage = 0
                    };

                }

            }
            catch (Exception e)
            {
                Logger.Error($"****** [{System.Reflection.MethodBase.GetCurrentMethod().Name}]-[{userInfo.SessionInfo}] Error: [{e.Message}]");
                // Same default as the no-row case, so callers get an identical empty filter
                // whether nothing was saved or the read failed.
                return new AdminMachFilter
                {
                    MachineFilter = "",
                    GroupFilter = "",
                    GroupFilterId = 0,
                    ActiveViewId = 0,
                    RowsPerPage = 0
                };
            }
            
        }

        /// <summary>
        /// Writes the filter both as the admin's stored default and onto the current session row,
        /// as one batch of two UPDATE statements. Neither statement inserts, so a missing row stays
        /// missing; Success true only means no exception was thrown.
        /// </summary>
        public ResultInfo SetAdminMachineFilter(AdminSessionInfo userInfo, AdminMachFilter filter)
        {
            try
            {
                var kasHelper = new Data.Helpers.PridavexHelper();
                // The saved group text is resolved from GroupFilterId by the data-layer helper and
                // overwrites whatever GroupFilter the caller sent, on the caller's own object. An
                // id of 0 or less clears it; for example, GroupFilterId 0 saves groupidfil as an
                // empty string.
                filter.GroupFilter = filter.GroupFilterId > 0 ? kasHelper.GetGroupOrOrgName(userInfo.PartitionId, filter.GroupFilterId) : "";

                // One parameter set serves both statements. The session update also matches
                // adminid, so a session id that belongs to another admin changes nothing.
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                    ADOGateway.CreateParameter("@machFilter", DbType.String, filter.MachineFilter),
                    ADOGateway.CreateParameter("@groupFilter", DbType.String, filter.GroupFilter),
                    ADOGateway.CreateParameter("@activeViewId", DbType.Int32, filter.ActiveViewId),
                    ADOGateway.CreateParameter("@sessionId", DbType.Int32, userInfo.SessionId)
                };
                const string sql = @"update dbo.adminmachfil set machineidfil=@machFilter, 
                                                        groupidfil=@groupFilter, 
                                                        activeviewid=@activeViewId where adminid=@adminId;
                            update dbo.appsession set machineidfil=@machFilter, 
                                                    groupidfil=@groupFilter, 
                                                    activeviewid=@activeViewId where appsessionid=@sessionId and adminid=@adminId";
                // Both updates go to the server in a single command text.
                ADOGateway.ExecuteNonQuery(sql, sqlParameters);
                return new ResultInfo
                {
                    Success = true,
                    LogMessage = $"Successfully saved Admin-{userInfo.AdminName} machine filter preferences"
                };
            }
            catch (Exception e)
            {
                // Any failure, including in the group-name lookup above, gives Success false with
                // a fixed message; the exception text goes only to the log.
                Logger.Error($"****** [{System.Reflection.MethodBase.GetCurrentMethod().Name}]-[{userInfo.SessionInfo}] Error: [{e.Message}]");
                return new ResultInfo
                {
                    Success = false,
                    LogMessage = $"Failed to saved Admin-{userInfo.AdminName} machine filter preferences"
                };
            }
            
        }

        /// <summary>
        /// Builds a picker list mixing organizations and machine groups within the admin's
        /// partition and scope, tagged "o" or "g" so the caller knows which kind of id each entry
        /// holds. On success the object returned is a Select2PickerWithTypeResult, so callers read
        /// NameList through that type. On failure it is a plain ResultInfo with Success false.
        /// </summary>
        public ResultInfo GetAdminGroupList(AdminSessionInfo userInfo, string search = "")
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@scopeName", DbType.String, userInfo.ScopeName),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                    ADOGateway.CreateParameter("@groupName", DbType.String, $"%{search}%")
                };
                // UNION drops rows identical in id, ref and type. The type column keeps an
                // organization and a group with the same id and name as two entries. Sorting on
                // ref interleaves both kinds alphabetically.
                const string sql = @"select id, org_ref as ref, 'o' as type from dbo.fn_GetScopedOrganizationsForFilter(@partitionId, @scopeName)
                                where org_ref like @groupName
                                union
                            select machgroupguid as id, machgroup_ref as ref, 'g' as type from dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null)
                                where machgroup_ref like @groupName
                            order by ref";
                var dataTable = ADOGateway.FillDataTable(sql, sqlParameters);
                var selectDataList = (from DataRow row in dataTable.Rows
                    select new Select2PickerWithType
                    {
                        // Ids of either kind are turned into their text form for the picker.
                        id = row["id"].ToString(),
                        text = row["ref"].ToString(),
                        type = row["type"].ToString()
                    }).ToList();

                return new Select2PickerWithTypeResult
                {
                    NameList = selectDataList
                };
            }
            catch (Exception e)
            {
                Logger.Debug("****** {0}-{1} Error: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, userInfo.SessionInfo, e.Message);
                return new ResultInfo
                {
                    Success = false
                };
            }
        }

        /// <summary>
        /// Returns the view's overriding machine filter, and selects a row only when useMachFil is
        /// above zero for that view. Errors are logged at Debug level and give an empty string.
        /// </summary>
        public static string GetViewMachineFilter(int viewId)
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@viewId", DbType.Int32, viewId)
                };
                const string sql = "SELECT [overMachFil] FROM [dbo].[viewDef] where viewid=@viewId and useMachFil > 0";
                return ADOGateway.ExecuteScalarString(sql, sqlParameters);
            }
            catch (Exception e)
            {
                Logger.Debug("****** {0}-viewId: {1} Error: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, viewId, e.Message);
                return "";
            }
        }

        /// <summary>
        /// Maps the one viewDef row for viewId onto a PridavexView. FirstOrDefault gives null when
        /// no row matches, and the catch gives null on any error, so null covers both cases.
        /// </summary>
        public PridavexView GetViewInfo(int viewId)
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@viewId", DbType.Int32, viewId)
                };
                // Only patchFileShareAgentGuid is wrapped in isnull. A null in any other column
                // read below with Convert.ToInt32, ToBoolean or ToDecimal throws on DBNull, and
                // the whole view comes back as null.
                const string sql = @"SELECT [viewId]
                                  ,[adminId]
                                  ,[viewName]
                                  ,[useMachFil]
                                  ,[overMachFil]
                                  ,[useGroupFil]
                                  ,[groupIdFil]
                                  ,[showCheckin]
                                  ,[onLineMin]
                                  ,[useGateway]
                                  ,[onlyGateway]
                                  ,[useIpFil]
                                  ,[ipFil]
                                  ,[useOs]
                                  ,[useOsVer]
                                  ,[osVer]
                                  ,[useScriptPending]
                                  ,[scriptId]
                                  ,[useScriptResult]
                                  ,[useScriptSince]
                                  ,[scriptMin]
                                  ,[useColFil]
                                  ,[colIdFil]
                                  ,[readWrite]
                                  ,[shareAll]
                                  ,[showReboot]
                                  ,[rebootMin]
                                  ,[useAppName]
                                  ,[appFilter]
                                  ,[useAppVer]
                                  ,[verFilter]
                                  ,[advFilter]
                                  ,[advFilterId]
                                  ,[usePatchFil]
                                  ,[missingPatches]
                                  ,[useViewColFil]
                                  ,[usePatchPolicy]
                                  ,[usePatchScanPending]
                                  ,[usePatchScanResult]
                                  ,[usePatchScanSince]
                                  ,[patchScanMin]
                                  ,[usePatchRebootPending]
                                  ,[usePatchAutoUpdateConfig]
                                  ,[patchAutoUpdateConfig]
                                  ,[usePatchRebootConfig]
                                  ,[patchRebootConfig]
                                  ,[usePatchTestStatus]
                                  ,[patchTestStatus]
                                  ,[usePatchFileSrcConfig]
                                  ,[patchFileSrcConfig]
                                  ,[usePatchUnscanned]
                                  ,[usePatchMissingKB]
                                  ,[patchMissingKB]
                                  ,[showSuspended]
                                  ,[useAgentCredentialStatus]
                                  ,[agentCredentialStatus]
                                  ,[useMonsetFilter]
                                  ,[MonsetID]
                                  ,[useSNMPsetFilter]
                                  ,[SNMPsetID]
                                  ,[expressViewFlag]
                                  ,[usePatchFileShare]
                                  ,[usePatchFileShareSet]
                                  ,isnull([patchFileShareAgentGuid], 0) as patchFileShareAgentGuid
                                  ,[usePatchOnlineScanFail]
                                  ,[useDefaultPatchScanSource]
                                  ,[usePatchInstalledKB]
                                  ,[patchInstalledKB]
                                  ,[useWuaDisabled]
                                  ,[usePatchWuauservFailures]
                                  ,[usePatchInstallFailures]
                                  ,[andMachineLabelsFlag]
                              FROM [dbo].[viewDef] where viewid=@viewId";
                var dataTable = ADOGateway.FillDataTable(sql, sqlParameters);
                return (from DataRow row in dataTable.Rows
                    select new PridavexView
                    {
                        // ViewId is copied from the argument, not the row. The names used to read
                        // the row differ in case from the SELECT list, for example adminid for
                        // adminId; DataTable column lookup ignores case, so these still resolve,
                        // but a renamed column fails here at runtime.
                        ViewId = viewId,
                        AdminId = Convert.ToInt32(row["adminid"]),
                        ViewName = row["ViewName"].ToString(),
                        UseMachFil = Convert.ToInt32(row["UseMachFil"]),
                        OverMachFil = row["OverMachFil"].ToString(),
                        UseGroupFil = Convert.ToInt32(row["UseGroupFil"]),
                        GroupIdFil = row["GroupIdFil"].ToString(),
                        ShowCheckin = Convert.ToInt32(row["ShowCheckin"]),
                        OnLineMin = Convert.ToInt32(row["OnLineMin"]),
                        UseGateway = Convert.ToInt32(row["UseGateway"]),
                        OnlyGateway = row["OnlyGateway"].ToString(),
                        UseIpFil = Convert.ToInt32(row["UseIpFil"]),
                        IpFil = row["IpFil"].ToString(),
                        UseOs = Convert.ToInt32(row["UseOs"]),
                        UseOsVer = Convert.ToInt32(row["UseOsVer"]),
                        OsVer = row["OsVer"].ToString(),
                        UseScriptPending = Convert.ToInt32(row["UseScriptPending"]),
                        ScriptId = Convert.ToInt32(row["ScriptId"]),
                        UseScriptResult = Convert.ToInt32(row["UseScriptResult"]),
                        UseScriptSince = Convert.ToInt32(row["UseScriptSince"]),
                        ScriptMin = Convert.ToInt32(row["ScriptMin"]),
                        UseColFil = Convert.ToInt32(row["UseColFil"]),
                        ColIdFil = Convert.ToInt32(row["ColIdFil"]),
                        ReadWrite = Convert.ToInt32(row["ReadWrite"]),
                        ShareAll = Convert.ToInt32(row["ShareAll"]),
                        ShowReboot = Convert.ToInt32(row["ShowReboot"]),
                        RebootMin = Convert.ToInt32(row["RebootMin"]),
                        UseAppName = Convert.ToInt32(row["UseAppName"]),
                        AppFilter = row["AppFilter"].ToString(),
                        UseAppVer = Convert.ToInt32(row["UseAppVer"]),
                        VerFilter = row["VerFilter"].ToString(),
                        AdvFilter = Convert.ToInt32(row["AdvFilter"]),
                        AdvFilterId = Convert.ToInt32(row["AdvFilterId"]),
                        UsePatchFil = Convert.ToInt32(row["UsePatchFil"]),
                        MissingPatches = Convert.ToInt32(row["MissingPatches"]),
                        UseViewColFil = Convert.ToInt32(row["UseViewColFil"]),
                        UsePatchPolicy = Convert.ToInt32(row["UsePatchPolicy"]),
                        UsePatchScanPending = Convert.ToInt32(row["UsePatchScanPending"]),
                        UsePatchScanResult = Convert.ToInt32(row["UsePatchScanResult"]),
                        UsePatchScanSince = Convert.ToInt32(row["UsePatchScanSince"]),
                        PatchScanMin = Convert.ToInt32(row["PatchScanMin"]),
                        UsePatchRebootPending = Convert.ToInt32(row["UsePatchRebootPending"]),
                        UsePatchAutoUpdateConfig = Convert.ToInt32(row["UsePatchAutoUpdateConfig"]),
                        PatchAutoUpdateConfig = Convert.ToInt32(row["PatchAutoUpdateConfig"]),
                        UsePatchRebootConfig = Convert.ToInt32(row["UsePatchRebootConfig"]),
                        PatchRebootConfig = Convert.ToInt32(row["PatchRebootConfig"]),
                        UsePatchTestStatus = Convert.ToInt32(row["UsePatchTestStatus"]),
                        PatchTestStatus = Convert.ToInt32(row["PatchTestStatus"]),
                        UsePatchFileSrcConfig = Convert.ToInt32(row["UsePatchFileSrcConfig"]),
                        PatchFileSrcConfig = row["PatchFileSrcConfig"].ToString(),
                        UsePatchUnscanned = Convert.ToInt32(row["UsePatchUnscanned"]),
                        UsePatchMissingKB = Convert.ToInt32(row["UsePatchMissingKB"]),
                        PatchMissingKb = row["PatchMissingKb"].ToString(),
                        ShowSuspended = Convert.ToInt32(row["ShowSuspended"]),
                        UseAgentCredentialStatus = Convert.ToInt32(row["UseAgentCredentialStatus"]),
                        AgentCredentialStatus = Convert.ToInt32(row["AgentCredentialStatus"]),
                        UseMonsetFilter = Convert.ToInt32(row["UseMonsetFilter"]),
                        MonsetID = Convert.ToInt32(row["MonsetID"]),
                        UseSnmPsetFilter = Convert.ToInt32(row["UseSnmPsetFilter"]),
                        SNMPsetID = Convert.ToInt32(row["SNMPsetID"]),
                        ExpressViewFlag = Convert.ToBoolean(row["ExpressViewFlag"]),
                        UsePatchFileShare = Convert.ToInt32(row["UsePatchFileShare"]),
                        UsePatchFileShareSet = Convert.ToInt32(row["UsePatchFileShareSet"]),
                        PatchFileShareAgentGuid = Convert.ToDecimal(row["PatchFileShareAgentGuid"]),
                        UsePatchOnlineScanFail = Convert.ToInt32(row["UsePatchOnlineScanFail"]),
                        UseDefaultPatchScanSource = Convert.ToInt32(row["UseDefaultPatchScanSource"]),
                        UsePatchInstalledKb = Convert.ToInt32(row["UsePatchInstalledKb"]),
                        PatchInstalledKb = row["PatchInstalledKb"].ToString(),
                        UseWuaDisabled = Convert.ToInt32(row["UseWuaDisabled"]),
                        UsePatchWuauservFailures = Convert.ToInt32(row["UsePatchWuauservFailures"]),
                        UsePatchInstallFailures = Convert.ToInt32(row["UsePatchInstallFailures"]),
                        AndMachineLabelsFlag = Convert.ToBoolean(row["AndMachineLabelsFlag"])
                    }).FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.Debug("****** {0}-viewId: {1} Error: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, viewId, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lists the views the admin can use as machine filters, narrowed by the same %search% rule
        /// and sorted by name. On error this returns null rather than a failed ResultInfo, unlike
        /// GetAdminGroupList.
        /// </summary>
        public Select2PickerResult GetAdminViewList(AdminSessionInfo userInfo, string search = "")
        {
            try
            {
                var sqlParameters = new[]
                {
                    ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                    ADOGateway.CreateParameter("@viewName", DbType.String, $"%{search}%")
                };
                const string sql = @"select viewid, viewname from dbo.fn_getMachineFilterViews( @adminId )
                            where viewname like @viewName  
                            order by viewname";
                var dataTable = ADOGateway.FillDataTable(sql, sqlParameters);
                var selectDataList = (from DataRow row in dataTable.Rows
                    select new Select2Picker
                    {
                        id = row["viewid"].ToString(),
                        text = row["viewname"].ToString()
                    }).ToList();
                return new Select2PickerResult
                {
                    NameList = selectDataList
                };
            }
            catch (Exception e)
            {
                Logger.Debug("****** {0}-{1} Error: {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, userInfo.SessionInfo, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Picks the schema folder and add-on file for a product and calls ApplySchemaCore with the
        /// service restart turned on. A null productName throws from ToLower, since nothing here
        /// catches it.
        /// </summary>
        public ResultInfo ApplySchema(string productName)
        {
            // The product name is matched without regard to case. Any unknown name returns a
            // result with Success false and a failure message, and nothing is installed.
            switch (productName.ToLower())
            {
                case "belnetia":
                    // The same word names the DBinstall subfolder that holds map.xml; the add-on
                    // XML is looked for under install in the web pages path.
                    return ApplySchemaCore("belnetia", "kaddon_belnetia.xml", true);
                default:
                    return new ResultInfo {Success = false, LogMessage = $"Failure - product[{productName}] not found"};
            }
        }

        /// <summary>
        /// Add-ons always run first, before map.xml is checked, so they run even when the method
        /// then fails for a missing map. Success true only means map.xml was found; failures of
        /// single files show only as "***Failed" lines in LogMessage. Load errors from either XML
        /// file are not caught and reach the caller.
        /// </summary>
        public ResultInfo ApplySchemaCore(string schemaPath, string kaddon, bool cyclePluginService)
        {
            var applyLog = "";
            var pathWebPages = PridavexPaths.GetPathWebPages();
            // With a web pages root W this gives W\install\<kaddon>.
            var xFile = System.IO.Path.Combine(pathWebPages, @"install\", kaddon);
            Logger.Debug("*** Start -  Process KAddon for {0}", kaddon);
            applyLog += ProcessKaddOns(xFile);
            Logger.Debug("*** Complete -  Process KAddon for {0}", kaddon);
            var pathPridavex = PridavexPaths.GetPathPridavexRoot(); 
            // Gives <root>\DBinstall\<schemaPath>; the separator is written into the string as a
            // backslash.
            var schemaFilePath = System.IO.Path.Combine(pathPridavex, $@"DBinstall\{schemaPath}");

            xFile = System.IO.Path.Combine(schemaFilePath, "map.xml");
            Logger.Debug("*** Start - Apply Schema for {0}", schemaPath);
            if (File.Exists(xFile))
            {
                var xDoc = XDocument.Load(xFile);
                // The types run in this fixed order, so a file can rely on objects of earlier
                // types already existing. For example, every View file runs after every Table
                // file.
                applyLog += ProcessFiles(xDoc, "Schema", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "Table", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "Function", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "StoredProcedure", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "Constraint", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "Script", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "Index", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "Trigger", schemaFilePath);
                applyLog += ProcessFiles(xDoc, "View", schemaFilePath);

                //restart Pridavex plugin service once done
                if (cyclePluginService)
                    RestartService("Pridavex Plugin Host Service", 5000);//5 seconds delay
            }
            else
            {
                // The add-on log gathered above is not part of this failure result, but each
                // add-on step was already written to the logger.
                Logger.Error("Database install map.xml file does not exist");
                return new ResultInfo
                {
                    Success = false,
                    LogMessage = "Database install map.xml file does not exist"
                };
            }

            Logger.Debug("*** Complete - Apply Schema for {0}", schemaPath);
            return new ResultInfo
            {
                Success = true,
                LogMessage = applyLog
            };
        }

        /// <summary>
        /// Takes every File element anywhere in the map whose ObjType equals fileType exactly, case
        /// included, keeps document order, and runs each file's SQL. A File element of any type
        /// without ObjType or ObjName makes .Value throw outside the per-file try, so the exception
        /// leaves this method and ApplySchemaCore.
        /// </summary>
        private string ProcessFiles(XDocument xmlDoc, string fileType, string filePath)
        {
            var mapList = (from x in xmlDoc.Descendants("File")
                where x.Attribute("ObjType").Value.Equals(fileType)
                select new SchemaMap
                {
                    Type = fileType,
                    Name = x.Attribute("ObjName").Value,
                    FilePath = x.Value
                }).ToList();
            var sbLog = new StringBuilder();
            foreach (var map in mapList)
            {
                // A rooted path in the map replaces filePath entirely, as Path.Combine does with a
                // rooted second argument.
                var file = System.IO.Path.Combine(filePath, map.FilePath);
                // The try is per file: a failure is logged and the loop goes on with the next
                // entry.
                try
                {
                    if (System.IO.File.Exists(file))
                    {
                        // The whole file is read and later sent to the server as one command text.
                        var sr = new StreamReader(file);
                        var sql = sr.ReadToEnd();

                        // Only the first 200 characters are checked, lowercased. A file starting
                        // "CREATE PROCEDURE dbo.x" with no "drop procedure" in that span gets the
                        // drop below first. For a 150-character file, Math.Min gives 150, so
                        // Substring never runs past the end. Two spaces between the words do not
                        // match.
                        if (map.Type.ToLower() == "storedprocedure" && sql.Substring(0, Math.Min(200, sql.Length)).ToLower().IndexOf("create procedure", StringComparison.Ordinal) > -1 && sql.Substring(0, Math.Min(200, sql.Length)).ToLower().IndexOf("drop procedure", StringComparison.Ordinal) == -1)
                        {
                            // The check uses object_id and IsProcedure, so nothing is dropped when
                            // the name is missing or belongs to an object that is not a procedure.
                            ADOGateway.ExecuteNonQuery($@"
                                    IF EXISTS (select * from dbo.sysobjects where id = object_id(N'{map.Name}') 
                                        and OBJECTPROPERTY(id, N'IsProcedure') = 1)
                                    DROP PROCEDURE {map.Name};
                                ");
                            Logger.Debug("[ApplySchema] - Execute Drop TYPE: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                            sbLog.AppendLine($"Execute Drop TYPE: {map.Type}; NAME: {map.Name}; FILE: {map.FilePath}");
                        }

                        // This follows the same rule for triggers: a leading "create trigger"
                        // without a "drop trigger" in the first 200 characters drops the named
                        // trigger first when it exists, so a first install creates it.
                        if (map.Type.ToLower() == "trigger" && sql.Substring(0, Math.Min(200, sql.Length)).ToLower().IndexOf("create trigger", StringComparison.Ordinal) > -1 && sql.Substring(0, Math.Min(200, sql.Length)).ToLower().IndexOf("drop trigger", StringComparison.Ordinal) == -1)
                        {
                            // The existence test uses the name passed as a parameter and checks
                            // only that some object has that name, not that it is a trigger.
                            ADOGateway.ExecuteNonQuery($"IF OBJECT_ID(@name) IS NOT NULL drop trigger {map.Name}; ", ADOGateway.CreateParameter("@name", DbType.String, map.Name));
                            Logger.Debug("[ApplySchema] - Execute Drop TYPE: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                            sbLog.AppendLine($"Execute Drop TYPE: {map.Type}; NAME: {map.Name}; FILE: {map.FilePath}");
                        }

                        // This follows the same rule for functions. As with triggers, the function
                        // is dropped only when it exists.
                        if (map.Type.ToLower() == "function" && sql.Substring(0, Math.Min(200, sql.Length)).ToLower().IndexOf("create function", StringComparison.Ordinal) > -1 && sql.Substring(0, Math.Min(200, sql.Length)).ToLower().IndexOf("drop function", StringComparison.Ordinal) == -1)
                        {
                            ADOGateway.ExecuteNonQuery($"IF OBJECT_ID(@name) IS NOT NULL drop function {map.Name}; ", ADOGateway.CreateParameter("@name", DbType.String, map.Name));
                            Logger.Debug("[ApplySchema] - Execute Drop TYPE: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                            sbLog.AppendLine($"Execute Drop TYPE: {map.Type}; NAME: {map.Name}; FILE: {map.FilePath}");
                        }

                        // An empty file is reported as failed and not sent. A file holding only
                        // whitespace has length above zero and is sent.
                        if (sql.Length > 0)
                        {
                            ADOGateway.ExecuteNonQuery(sql);
                            Logger.Debug("[ApplySchema] - Execute TYPE: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                            sbLog.AppendLine($"Execute TYPE: {map.Type}; NAME: {map.Name}; FILE: {map.FilePath}");
                        }
                        else
                        {
                            Logger.Error("[ApplySchema] - ***Failed - File empty TYPE: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                            sbLog.AppendLine($"***Failed - File empty TYPE: {map.Type}; NAME: {map.Name}; FILE: {map.FilePath}");
                        }
                    }
                    else
                    {
                        // A missing file is logged and recorded in the returned text; the loop
                        // continues.
                        Logger.Error("[ApplySchema] - ***Failed - file not found for TYPE: {0}; NAME: {1} FILE: {2}", map.Type, map.Name, map.FilePath);
                        sbLog.AppendLine($"***Failed - file not found for TYPE: {map.Type}; NAME: {map.Name}; FILE: {map.FilePath}");
                    }
                }
                catch (Exception e)
                {
                    // If a drop above succeeded and the file's own SQL then fails, the object
                    // stays dropped; the error message goes into both the log and the returned
                    // text.
                    Logger.Error("[ApplySchema] - ***Failed[ERR: {0}] - execution TYPE: {1}; NAME: {2} FILE: {3}", e.Message, map.Type, map.Name, map.FilePath);
                    sbLog.AppendLine($"***Failed[ERR: {e.Message}] - execution TYPE: {map.Type}; NAME: {map.Name} FILE: {map.FilePath}");
                }
            }

            // One line per drop, run or failure, which ApplySchemaCore appends to its log.
            return sbLog.ToString();
        }

        /// <summary>
        /// Runs each sql_addon_def entry of the add-on XML, sorted by its order attribute, with
        /// sqlFile resolved against the web pages path. A missing XML file runs nothing and returns
        /// an empty log.
        /// </summary>
        private string ProcessKaddOns(string filePath)
        {
            var sqlAddOnLogger = new StringBuilder();
            // This holds the web pages path, the base for every sqlFile below.
            var pathPridavex = PridavexPaths.GetPathWebPages();
            if (File.Exists(filePath))
            {
                var xDoc = XDocument.Load(filePath);

                // Matches sql_addon_def at any depth. The sort compares the attribute text, not a
                // number: orders 1, 2, 10 run as 1, 10, 2. A missing order or sqlFile attribute
                // throws here, outside the loop's try.
                var sqlAddOnFiles = (from x in xDoc.Descendants()
                        where x.Name == "sql_addon_def" 
                        orderby x.Attribute("order").Value
                        select new KaddOnSqlFiles
                        {
                            SqlFile = x.Attribute("sqlFile").Value
                        }).ToList();

                // Each file runs on its own; a failure is logged and the next file still runs.
                foreach (var addOnSqlFile in sqlAddOnFiles)
                {
                    try
                    {
                        var pathKaddOnSql = System.IO.Path.Combine(pathPridavex, addOnSqlFile.SqlFile);
                        if (System.IO.File.Exists(pathKaddOnSql))
                        {
                            var sr = new StreamReader(pathKaddOnSql);
                            var sqlStatement = sr.ReadToEnd();
                            // The whole file goes to the server as one command text.
                            ADOGateway.ExecuteNonQuery(sqlStatement);
                            Logger.Debug("[KAddOn] - Execute FILE: {0}", pathKaddOnSql);
                            sqlAddOnLogger.AppendLine($"[KAddOn] - Execute FILE: {pathKaddOnSql}");
                        }
                        else
                        {
                            Logger.Error("[KAddOn] - ***Failed - file not found for FILE: {0}", pathKaddOnSql);
                            sqlAddOnLogger.AppendLine($"[KAddOn] - ***Failed - file not found for FILE: {pathKaddOnSql}");
                        }
                    }
                    catch (Exception e)
                    {
                        // The failure line names the sqlFile value as written in the XML, while
                        // the success line names the combined full path.
                        Logger.Error("[KAddon] - ***Failed[ERR: {0}] - execution FILE: {1}", e.Message, addOnSqlFile.SqlFile);
                        sqlAddOnLogger.AppendLine($"***Failed[ERR: {e.Message}] - execution FILE: {addOnSqlFile.SqlFile}");
                    }

                }
            }

            return sqlAddOnLogger.ToString();
        }

        private void ValidateSchema(XDocument xmlDoc)
        {
            var mapList = (from x in xmlDoc.Descendants("File")
                select new SchemaMap
                {
                    Type = x.Attribute("ObjType").Value,
                    Name = x.Attribute("ObjName").Value,
                    FilePath = x.Value
                }).ToList();
            foreach (var map in mapList)
            {
                try
                {
                    var sql = $"select count(*) from ";
                    if (sql.Length > 0)
                    {
                        ADOGateway.ExecuteNonQuery(sql);
                        Logger.Debug("[ApplySchema] - Execute TYPE: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                    }
                    else
                    {
                        Logger.Error("[ApplySchema] - ***Failed - File empty type: {0}; NAME: {1}; FILE: {2}", map.Type, map.Name, map.FilePath);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("[ApplySchema] - ***Failed[ERR: {0}] - execution TYPE: {1}; NAME: {2} FILE: {3}", e.Message, map.Type, map.Name, map.FilePath);
                }

            }
        }

        /// <summary>
        /// Sends an HTTP GET with service and action=stop to a local web endpoint, sleeps, then
        /// sends the same request with action=start. The wait is a fixed sleep, not a check that
        /// the service stopped. Any error is logged and swallowed, so when the stop request throws
        /// the start request is skipped, and ApplySchemaCore still reports success.
        /// </summary>
        private void RestartService(string serviceName, int timeoutMilliseconds)
        {
            try
            {
                var client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.QueryString.Add("service", serviceName);
                client.QueryString.Add("action", "stop");
                // DownloadString throws WebException on an HTTP error status, which lands in the
                // catch.
                var result = client.DownloadString("http://localhost/gicore/gikaseyaworker.asp");
                client.Dispose();
                // The delay blocks the calling thread; with the 5000 passed by ApplySchemaCore
                // that is five seconds.
                Thread.Sleep(timeoutMilliseconds);

                // A new client is built because the first was disposed, and its query string is
                // filled again for the start call.
                client = new WebClient();
                client.Encoding = Encoding.UTF8;
                client.QueryString.Add("service", serviceName);
                client.QueryString.Add("action", "start");
                result = client.DownloadString("http://localhost/gicore/gikaseyaworker.asp");
                client.Dispose();
            }
            catch (Exception e)
            {
                Logger.Error("Restart Service - Unable to restart Service[{0}]: Error[{1}]", serviceName, e.Message);
            }
        }
        
    }
}
