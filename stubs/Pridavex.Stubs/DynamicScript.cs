// Stand-in for the host vendor's Pridavex.Commons.DynamicScript.ScriptDbHelper: queues or schedules an agent
// procedure for an agent in the host's script table scriptAssignment, the table the host's pending list is read
// from (schedType 2 = run now, 0 = scheduled; execPeriod in seconds, 0 for a single run, which runCount 1 marks).
// The host's high-priority lane is not read by anything here, so high-priority runs queue the same rows.
using System;
using System.Data;
using Pridavex.Commons.DataAccess.ADO;

namespace Pridavex.Commons.DynamicScript
{
    public static class ScriptDbHelper
    {
        private const string InsertSql = @"INSERT INTO scriptAssignment (scriptId, agentGuid, execScriptTime, runCount, execPeriod, schedType, runAtTime, monthPeriod, actionAdmin)
VALUES (@scriptId, @agentGuid, @execScriptTime, @runCount, @execPeriod, @schedType, 0, 0, @actionAdmin)";

        public static void ExecuteScriptNow(int scriptId, string agentGuid, int execPeriod, string adminName)
        {
            Assign(DateTime.Now, scriptId, agentGuid, execPeriod, adminName, 2);
        }

        public static void ScheduleScript(DateTime execTime, int scriptId, string agentGuid, int execPeriod, string adminName)
        {
            Assign(execTime, scriptId, agentGuid, execPeriod, adminName, 0);
        }

        public static void ExecuteHighPriorityScriptNow(int scriptId, string agentGuid, int execPeriod, string adminName)
        {
            ExecuteScriptNow(scriptId, agentGuid, execPeriod, adminName);
        }

        public static void ScheduleHighPriorityScriptNow(DateTime execTime, int scriptId, string agentGuid, int execPeriod, string adminName)
        {
            ScheduleScript(execTime, scriptId, agentGuid, execPeriod, adminName);
        }

        private static void Assign(DateTime execTime, int scriptId, string agentGuid, int execPeriod, string adminName, int schedType)
        {
            ADOGateway.ExecuteNonQuery(InsertSql,
                ADOGateway.CreateParameter("@scriptId", DbType.Int32, scriptId),
                ADOGateway.CreateParameter("@agentGuid", DbType.Decimal, Convert.ToDecimal(agentGuid)),
                ADOGateway.CreateParameter("@execScriptTime", DbType.DateTime, execTime),
                ADOGateway.CreateParameter("@runCount", DbType.Int32, execPeriod == 0 ? 1 : 0),
                ADOGateway.CreateParameter("@execPeriod", DbType.Int32, execPeriod),
                ADOGateway.CreateParameter("@schedType", DbType.Int32, schedType),
                ADOGateway.CreateParameter("@actionAdmin", DbType.String, adminName));
        }
    }
}
