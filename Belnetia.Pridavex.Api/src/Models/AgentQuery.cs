/*
 * Turns a client's agent filter (view, group, name pattern, comma-separated id list and selectAll)
 * into the matching agent GUID values. GetAgentIdList takes the partition and scope from the admin
 * session in the request cookies, runs the SQL from GetAgentIdListSql through ADOGateway and
 * collects the id column. Name, partition, scope and group go in as parameters; the id list enters
 * the SQL text only after GetSafeIdList reduces it to parsed numbers.
 */
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Models;
using Pridavex.Commons.DataAccess.ADO;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Web;
using NLog;
using Newtonsoft.Json;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentQuery
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();  
      
        [DefaultValue(0)]
        public decimal view { get; set; }

        [DefaultValue(0)]
        public decimal group { get; set; }

        [DefaultValue("")]
        public string name { get; set; }

        [DefaultValue("")]
        public string idList{ get; set; } // has to be a string to accommodate an empty array in C#

        public bool selectAll { get; set; }

        /// <summary>
        /// Depends on HttpContext.Current, so it needs a live request; a null name or idList throws
        /// before the query runs.
        /// </summary>
        public decimal[] GetAgentIdList()
        {
            //this one has non-static because of cookies
            var sessionHelper = new SessionHelper();

            //this one more specific for a checker
            AdminSessionInfo sessionInfo = sessionHelper.GetSessionInfo(HttpContext.Current.Request.Cookies);
            // Each * becomes the SQL wildcard % and a trailing % is appended, so "web*01" matches
            // as "web%01%".
            var parms = new[]
            {
                ADOGateway.CreateParameter("@displayName", DbType.String, name.Replace('*','%') + "%"),
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, sessionInfo.PartitionId),
                ADOGateway.CreateParameter("@scopeName", DbType.String, sessionInfo.ScopeName),
                ADOGateway.CreateParameter("@GroupId", DbType.Decimal, group)
            };

            // The SQL is built twice, once for the log and once for the query, so GetSafeIdList
            // also runs twice.
            Logger.Debug(GetAgentIdListSql());
            DataTable dt = ADOGateway.FillDataTable(GetAgentIdListSql(), parms);

            var idList = new List<decimal>();
            foreach (DataRow row in dt.Rows)
            {
                idList.Add(row.Field<decimal>("id"));
            }

            return idList.ToArray();
        }

        string GetAgentIdListSql()
        {
            var safeIdList = GetSafeIdList();
            // With selectAll the listed GUIDs are removed from the full match; without it only
            // listed GUIDs are kept, so an empty selection matches no agent.
            var whereGuidIn = safeIdList.Length > 0 ? $"AND mt.agentGuid NOT IN ({safeIdList})" : "";

            if (!selectAll)
            {
                whereGuidIn = safeIdList.Length > 0 ? $"AND mt.agentGuid IN ({safeIdList})" : "AND 1=0";
            }
   
            // view, group and name shape extra FROM and WHERE fragments through AgentHelper; only
            // the @ values are bound as parameters.
            return $@"
              SELECT mt.agentGuid as id
                  from machNameTab mt 
                  JOIN vagentlabel albl ON albl.agentGuid = mt.agentGuid
                  LEFT OUTER JOIN mg4.ragent ra on ra.agentGuid = mt.agentGuid
                  INNER JOIN dbo.fn_GetScopedMachinesForFilter( @partitionId, @scopeName, NULL ) sc ON sc.agentGuid = mt.agentGuid
                  {AgentHelper.GetFilterFromSql(view)} WHERE mt.partitionId=@partitionId {whereGuidIn} {AgentHelper.GetFilterWhereSql(group.ToString(), name)} 
                  ";
        }

        /// <summary>
        /// Keeps each comma-separated part that parses as a number once spaces and quotes are
        /// trimmed, and rewrites it in the invariant culture: " '12', "34", x" gives "12,34". An
        /// empty idList gives "", which counts as no selection.
        /// </summary>
        string GetSafeIdList()
        {
            var ids = new List<string>();
            foreach (var part in idList.Split(','))
            {
                decimal id;
                if (decimal.TryParse(part.Trim().Trim('\'', '"'), NumberStyles.Number, CultureInfo.InvariantCulture, out id))
                {
                    ids.Add(id.ToString(CultureInfo.InvariantCulture));
                }
            }

            return string.Join(",", ids);
        }
                  
       
    }
}
