/*
 * One procedure execution log row, with ScriptId held as a string and a status, plus a result type
 * that adds Total and Data to ResultSqlInfo.
 */
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Models;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentProcedureLog
    {
        public string ScriptId { get; set; }
        public string Name { get; set; }

        public long EventTime { get; set; }
        public string Description { get; set; }
        public string AdminName { get; set; }

        public string Status { get; set; }
    }
    public class AgentProcedureLogResult : ResultSqlInfo
    {

        public int Total { get; set; }
        public IList<AgentProcedureLog> Data { get; set; }
    }
}
