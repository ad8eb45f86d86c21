/*
 * Turns a device selection posted by a client into asset ids and SQL fragments for filtering
 * assets. GetDeviceIdList either splits idList or, when selectAll is set, runs the query from
 * GetDeviceIdListSql, which combines the scope join of GetFilterFromSql with the conditions of
 * GetFilterWhereSql. That path reads partition and scope from the session in the current request's
 * cookies, so it needs a live HTTP request.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common;
using SessionHelper = Belnetia.Pridavex.Api.Helpers.SessionHelper;

namespace Belnetia.Pridavex.Api.Models
{
    public class DeviceQuery
	{
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        [DefaultValue("")]
        public string group { get; set; }
        [DefaultValue("")]
        public string name { get; set; }
        [DefaultValue("")]
        public string deviceTypes { get; set; }

        [DefaultValue("")]
        public string idList { get; set; }
        [DefaultValue(false)] 
        public bool selectAll { get; set; }

        /// <summary>
        /// With selectAll, idList lists ids to leave out: idList "5,7" returns every matching id
        /// except 5 and 7. Without selectAll, "5,7" returns ["5","7"], with no trimming of spaces.
        /// </summary>
        public string[] GetDeviceIdList() 
        {
            if (!selectAll)
                return idList.Split(',');

            var helper = new SessionHelper();
            var session = helper.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            var parameters = new[]
            {
                ADOGateway.CreateParameter("@partitionId", System.Data.DbType.Decimal, session.PartitionId),
                ADOGateway.CreateParameter("@scopeName", System.Data.DbType.String, session.ScopeName)
            };

            var dt = ADOGateway.FillDataTable(GetDeviceIdListSql(), parameters);
            var ids = new List<string>();

            foreach (var r in dt.Rows)
            {
                ids.Add(((System.Data.DataRow) r).Field<string>("id"));
            }

            return ids.ToArray(); 
        }

        public string GetDeviceIdListSql()
        {
            var assetIdClause = (idList.Length>0) ?  string.Format("AND id NOT IN ({0})", SqlUtility.SqlSanitize(idList)) : string.Empty;
            // Only assets with a null agentGuid are selected; placeholder {1} puts the scope join
            // between the table alias and WHERE.
            return string.Format(@"select id from inventory.asset a {1} where partitionId = @partitionId and agentGuid is null {0} {2}", 
                assetIdClause, GetFilterFromSql(), GetFilterWhereSql());
        }

        public string GetFilterFromSql()
        {
            return @"join dbo.fn_GetScopedMachGroupsForFilter(@partitionId, @scopeName, null) f on f.MachGroupGuid = a.machGroupGuid";
        }

        public string GetFilterWhereSql(bool includeTypes = true)
        {
            // A group that is null, empty or "0" means no group filter, and if no types apply
            // either, the result is an empty string.
            if (!includeTypes || deviceTypes == null || deviceTypes.Length == 0)
            {
                if (group == null || group=="0" || group.Length==0)
                {
                    return string.Empty;
                }
            }

            // A group value matches assets in those machine groups or in any group whose orgFK is
            // listed; the clause assumes the asset table is aliased a.
            string expGroup = (group == null || group == "0" || group.Length == 0) ? string.Empty : string.Format(@"and (a.machGroupGuid in ({0}) or a.machGroupGuid in (select g.machGroupGuid from dbo.machGroup g where g.orgFK in ({0})))", SqlUtility.SqlSanitize(group));
            if (includeTypes && deviceTypes != null && deviceTypes.Length > 0) 
            {
                 // Listed types are excluded, not selected, and this condition needs a query that
                 // defines alias t.
                 expGroup += string.Format(@" and t.parentAssetTypeFK not in ({0})", SqlUtility.SqlSanitize(deviceTypes));
            }
            return expGroup;
        }

	}
}
