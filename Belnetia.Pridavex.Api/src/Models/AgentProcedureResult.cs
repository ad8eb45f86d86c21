/*
 * Result wrappers over ResultSqlInfo for procedure lists, plus run-now shapes: AdminRunNowProc
 * adds an Id to AgentProcedure, and AdminRunNowProcAgentStatus adds last and next execution times,
 * last status and the acting admin.
 */
using System.Collections.Generic;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentProcedureResult : ResultSqlInfo
    {
        public int Total { get; set; }
        public IList<AgentProcedure> Data { get; set; }
    }

    public class AdminRunNowProc : AgentProcedure
    {
        public int Id { get; set; }
    }

    public class AdminRunNowProcResult : ResultSqlInfo
    {
        public int Total { get; set; }
        public IList<AdminRunNowProc> Data { get; set; }
    }

    public class AdminRunNowIds
    {
        /// <summary>
        /// The ids arrive together in one string; this class neither splits nor checks them.
        /// </summary>
        public string ids { get; set; }
    }

    public class AdminRunNowProcAgentStatus : AgentProcedure
    {
        public int Id { get; set; }
        public long LastExecTime { get; set; }
        public string LastExecStatus { get; set; }
        public long NextExecTime { get; set; }
        public string ActionAdmin { get; set; }
    }

    public class AdminRunNowProcAgentStatusResult : ResultSqlInfo
    {
        public int Total { get; set; }
        public IList<AdminRunNowProcAgentStatus> Data { get; set; }
    }


}
