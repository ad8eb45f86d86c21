/*
 * Reads, saves and turns into SQL the exclusion rules kept in belnetia.exclusionRules, each scoped
 * to a partition and tied to a view definition. GetExclusionsList and GetExclusionRule map rows
 * into ExclusionRule objects for listing and editing, and SetExclusionRule inserts or updates one
 * rule in a single batch. GetGlobalExclusionSql walks the partition's active rules and emits "and
 * ... not in (...)" fragments against each rule's dbo.fvFilterView view, calling
 * IsValidPridavexView first so views that do not exist are skipped. Every method except
 * IsValidPridavexView catches its own exceptions, logs them and returns null, an empty string or a
 * failed ResultInfo.
 */
using System;
using System.Data;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;

using NLog;

using Pridavex.Commons.DataAccess.ADO;

using Belnetia.Pridavex.Common;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Common.Models.Paging;


namespace Belnetia.Pridavex.Data.Helpers
{
    public class ExclusionsHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returns one page in the shape a paged table request expects: draw is echoed back, start
        /// is the number of sorted rows skipped and limit the number kept. The whole partition list
        /// is loaded, sorted in memory and only then paged, so recordsTotal and recordsFiltered
        /// both hold the full row count.
        /// </summary>
        public ExclusionRuleList GetExclusionsList(AdminSessionInfo userInfo, int draw, int start, int length, int limit, string sortingProperty, string sortingDir)
        {
            try
            {
                // An empty or null sort property falls back to Name.
                if (string.IsNullOrEmpty(sortingProperty))
                {
                    sortingProperty = "Name";
                }

                var sortProp = new SortProperty
                {
                    property = sortingProperty,
                    direction = sortingDir
                };

                // Sorting goes through reflection, so a property name that ExclusionRule does not
                // have, including one that differs only in case, falls back to Name instead of
                // throwing.
                var propInfo = typeof(ExclusionRule).GetProperty(sortProp.property) ?? typeof(ExclusionRule).GetProperty("Name");
                
                var dbParams = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId),
                };

               // The inner join leaves out rules whose view has no row in dbo.viewdef. Text is
               // shortened for display: a 40-character name becomes its first 35 characters plus
               // "...", and a name of exactly 35 characters also gets "..." because only lengths
               // under 35 are kept as is; descriptions are cut at 50 and view names at 30 the same
               // way. Null dates become 0, other dates Unix time.
               var erList = ADOGateway.FillDataTable(@"SELECT ex.Id, ex.Name, ex.Description, ex.CreateDate, ex.ModifyDate, ex.ModifyUserId, ISNULL(ex.viewId, 0) as viewId, 
                                ISNULL(ex.isactive, 0) as isActive, isNull(vw.viewName, '') as viewName
                            from belnetia.exclusionrules ex 
                            join dbo.viewdef vw ON vw.viewId = ex.ViewId
                            WHERE ex.partitionId = @partitionId", dbParams).Rows
                    .Cast<DataRow>().Select(row => new ExclusionRule
                    {
                        Id = row["Id"] != DBNull.Value ? Guid.Parse(row["Id"].ToString()) : Guid.Empty,
                        Name =  row["Name"].ToString().Length < 35 ? row["Name"].ToString() 
                            : row["Name"].ToString().Substring(0,35) + "...",
                        Description = row["Description"].ToString().Length < 50 ? row["Description"].ToString()
                            : row["Description"].ToString().Substring(0, 50) + "...",
                        IsActive = Convert.ToBoolean(row["isActive"]),
                        ViewId = Convert.ToInt32(row["viewId"]),
                        ViewName = row["viewName"].ToString().Length <30 ? row["viewName"].ToString()
                        : row["viewName"].ToString().Substring(0,30) + "...",
                        CreateDateTime = Convert.IsDBNull(row["createdate"]) ? 0 : Convert.ToDateTime(row["createdate"].ToString()).ToUnixTime(),
                        ModifyDateTime = Convert.IsDBNull(row["modifydate"]) ? 0 : Convert.ToDateTime(row["modifydate"].ToString()).ToUnixTime(),
                        ModifyUserId = Convert.ToInt32(row["modifyuserid"]),
                    })
                    .ToList();
                    List<ExclusionRule> sortedList;
                    // Any direction other than "asc", in any letter case, sorts descending; a null
                    // direction throws and the catch turns that into a null result. Sorting uses
                    // the shortened values, so two long names that share their first 35 characters
                    // compare as equal.
                    if (sortProp.direction.ToLower() == "asc")
                    {
                        sortedList = erList.OrderBy(x => propInfo.GetValue(x, null)).ToList();
                    }
                    else
                    {
                        sortedList = erList.OrderByDescending(x => propInfo.GetValue(x, null)).ToList();
                    }
               
                    return new ExclusionRuleList
                    {
                        data = sortedList.Skip(start).Take(limit).ToList(),
                        draw = draw,
                        recordsFiltered = erList.Count,
                        recordsTotal = erList.Count

                    };
            }
            catch (Exception exc)
            {
                // Callers get null, not an empty list, when the query or the row mapping fails.
                Logger.Error("[{0}] - Failed to query to load exclusion rules. Error: {1}", MethodBase.GetCurrentMethod().Name, exc.Message);
                return null;
            }
        }

        /// <summary>
        /// Loads one rule by id within the caller's partition, with its full name and description;
        /// returns null both when no row matches and when the query fails.
        /// </summary>
        public ExclusionRule GetExclusionRule(AdminSessionInfo userInfo, Guid id)
        {
            try
            {
                var dbParams = new DbParameter[]
                {
                    ADOGateway.CreateParameter("@id", DbType.Guid, id),
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)
                };

                return ADOGateway.FillDataTable(@"select Id, Name, Description, viewId, isActive from belnetia.exclusionRules WHERE id = @id and partitionId = @partitionId", dbParams).Rows
                    .Cast<DataRow>().Select(row => new ExclusionRule
                    {
                        Id = row["Id"] != DBNull.Value ? Guid.Parse(row["Id"].ToString()) : Guid.Empty,
                        Name = row["Name"].ToString(),
                        Description = row["description"].ToString(),
                        ViewId = Convert.ToInt32(row["viewId"]),
                        IsActive = Convert.ToBoolean(row["isActive"]),
                    })
                    .FirstOrDefault();
            }
            catch (Exception exc)
            {
                var err = string.Format("[{0}] - Failed to retrieve exclusion rule Error: {1}", MethodBase.GetCurrentMethod().Name, exc.Message);
                Logger.Error(err);
                return null;
            }
        }

        /// <summary>
        /// Saves a rule in one batch: when no row has excRule.Id the server inserts a new row keyed
        /// by NEWID(), so the given id is not stored, and otherwise it updates that row only if it
        /// also belongs to the caller's partition. The existence check looks at id alone, while the
        /// update also filters by partition.
        /// </summary>
        public ResultInfo SetExclusionRule(AdminSessionInfo userInfo, ExclusionRuleDto excRule)
        {
            try
            {
                var dbParams = new DbParameter[]
                {
                     ADOGateway.CreateParameter("@id", DbType.Guid, excRule.Id),
                     ADOGateway.CreateParameter("@name", DbType.String, excRule.Name),
                     ADOGateway.CreateParameter("@description", DbType.String, excRule.Description),
                     ADOGateway.CreateParameter("@adminId", DbType.Int32, userInfo.AdminId),
                     ADOGateway.CreateParameter("@viewId", DbType.Int32, excRule.ViewId),
                     ADOGateway.CreateParameter("@isActive", DbType.Int32, excRule.isActive),
                     ADOGateway.CreateParameter("@partitionId", DbType.Decimal, userInfo.PartitionId)
                };


                // Both branches return the row's Id through OUTPUT, and Guid.Parse needs that
                // value; a batch that returns no GUID throws here and is reported as Success =
                // false with the logged message.
                var ruleId =  Guid.Parse(ADOGateway.ExecuteScalarString(
                                @"IF NOT EXISTS(SELECT 1 FROM belnetia.ExclusionRules where id = @id)
	                                BEGIN
		                                INSERT INTO belnetia.ExclusionRules (Id, Name, description, viewId, CreateDate, ModifyUserId, PartitionId, isActive) OUTPUT inserted.Id
		                                VALUES (NEWID(), @name, @description, @viewId, GETUTCDATE(), @adminId, @partitionId, @isActive)
	                                END
                                ELSE
	                                BEGIN
		                                UPDATE belnetia.ExclusionRules SET Name = @name, 
                                                Description= @description,
                                                ViewId = @viewId,
                                                ModifyDate = GETUTCDATE(),
                                                ModifyUserId = @adminId,
                                                isActive = @isActive
                                        OUTPUT inserted.Id
                                        WHERE id = @id and partitionId = @partitionId
	                                END;
                                ", dbParams));

                Logger.Debug(
                    "[{0}] - Successfully Updated Exclusion Rule for: {1}.",
                    MethodBase.GetCurrentMethod().Name,
                    excRule.Name);
                return new ResultInfo { Success = true, LogMessage = "Successfully saved exclusion." };
            }
            catch (Exception exc)
            {
                var err = string.Format("[{0}] - Failed to update Exclusion Rule. Error: {1}",
                    MethodBase.GetCurrentMethod().Name, exc.Message);
                Logger.Error(err);
                return new ResultInfo { Success = false, LogMessage = err };
            }
        }

        /// <summary>
        /// Returns SQL text to append to a WHERE clause on a table with an agentGuid column; each
        /// fragment starts with " and ", so an empty result leaves the outer query unchanged and
        /// several fragments are all ANDed. tableAlias is written verbatim as the qualifier of
        /// agentGuid.
        /// </summary>
        public string GetGlobalExclusionSql(string tableAlias, decimal partitionId)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                var dbParams = new[]
                               {
                                   ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                               };

                // this returns a list of pridavex views that are subject to exclusions
                // with the necessary metadata to construct the query strings
                var exclusionViews = ADOGateway.FillDataTable(@"select distinct ex.viewId, isnull(vw.useMachFil, 0) as useMachFilter, ISNULL(vw.overMachFil, '') as overMachFilter,
                                    ISNULL(vw.useGroupFil, 0) as useGroupFil, ISNULL(vw.groupIdFil, '') as groupIdFil from belnetia.exclusionRules ex
                                    join dbo.viewdef vw on vw.viewId=ex.viewid where ex.partitionId = @partitionId and isActive=1", dbParams);

                // Distinct rows mean a view used by several active rules adds one fragment; the
                // machine and group filters come from the view definition, not from the rule.
                foreach (DataRow row in exclusionViews.Rows)
                {
                    // we need to make sure the view actually exists before we try
                    // select on a function that doesn't exist
                    if (IsValidPridavexView(row["viewId"].ToString()))
                    {
                        var machWhere = "";
                        // With the machine filter on, '*' wildcards are turned into LIKE '%'
                        // before sanitizing, so "web*" becomes "web%"; an empty filter adds no
                        // machine condition.
                        if (Convert.ToInt16(row["useMachFilter"]) == 1)
                        {
                            var machFilter = SqlUtility.SqlSanitize(row["overMachFilter"].ToString().Replace("*", "%"));
                            if (machFilter.Length > 0)
                            {
                                machWhere = string.Format(" displayname like '{0}' and partitionid={1}", machFilter, partitionId);
                            }
                        }

                        var groupWhere = "";
                        // The view holds the group by name, so its machgroupguid is looked up
                        // within the same partition, and only a positive id adds a condition,
                        // covering agents in the groups fn_getchildmachgroups returns for that id.
                        if (Convert.ToInt16(row["useGroupFil"]) == 1)
                        {
                            var groupName= row["groupIdFil"].ToString();

                            // view exclusion by groupName whereas the view uses groupId so we need to get the group ID
                            const string groupIdQuery = "select machgroupguid from dbo.machgroup where groupname=@groupName and partitionId=@partitionId";

                            var groupIdParams = new[]
                            {
                                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                                ADOGateway.CreateParameter("@groupName", DbType.String, groupName),
                            };

                            var groupId = ADOGateway.ExecuteScalarDecimal(groupIdQuery, groupIdParams);
                            if (groupId > 0)
                            {                                                                                                                                                           
                                groupWhere = string.Format(" agentGuid in (select agentGuid from machnametab where machgroupguid in (select machGroupGuid from fn_getchildmachgroups({0})))", groupId);
                            }
                        }

                        // Combines the conditions: both give " where " machine " and " group, one
                        // alone gives " where " plus that one, and neither gives an empty string,
                        // so every agent in the view is excluded.
                        var exView = machWhere.Length == 0 ? "" : " where " + machWhere;

                        if (exView.Contains(" where "))
                        {
                            exView += groupWhere.Length == 0 ? "" : " and " + groupWhere;
                        }
                        else
                        {
                            exView = groupWhere.Length == 0 ? "" : " where " + groupWhere; 
                        }

                        // Example: alias "m", view 12 and only a group condition yield " and
                        // m.agentGuid not in (select agentGuid from dbo.fvFilterView12  where
                        // agentGuid in (...)) ".
                        sb.Append(string.Format(" and {0}.agentGuid not in (select agentGuid from dbo.fvFilterView{1} {2}) ", tableAlias, row["viewId"], exView));
                    }
                }
                return sb.ToString();

            }
            catch (Exception exc)
            {
                // On failure an empty string comes back, so the caller's query runs with no
                // exclusions applied instead of failing.
                Logger.Error("[{0}] - Failed to create Global View Sql for exclusions: Error: {1}",
                   MethodBase.GetCurrentMethod().Name, exc.Message);
                return "";

            }
        }
        
        // pridavex plugins can restrict access to certain views, if we don't catch this first
        // the query will fail
        public bool IsValidPridavexView(string viewId)
        {
            var viewParams = new[]
            {
                ADOGateway.CreateParameter("@tableName", DbType.String, "fvFilterView" + viewId),
            };

            // The name is passed as a parameter and matched only against views in the dbo schema;
            // true only when the query returns 1, otherwise a debug line is logged.
            if (ADOGateway.ExecuteScalarInt(@" SELECT 1 FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA = N'dbo' AND TABLE_NAME = @tableName", viewParams) == 1)
            {
                return true;
            }
            Logger.Debug("View ID[{0}] doesn't exist, exclusion rule will not longer apply", viewId);
            return false;
        }
    }
}
