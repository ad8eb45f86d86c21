/*
 * Pending procedure schedule models. AgentProcedurePending and AgentProcPending each turn their
 * schedule fields into a RecurringInterval label: the first asks AgentProcedureHelper about type-1
 * schedules at read time, while the second only picks among strings already loaded into it. The
 * other classes are Total-plus-Data result wrappers and the run-now script record.
 */
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Models;
using System;
using System.Collections.Generic;

namespace Belnetia.Pridavex.Api.Models
{
    public class AgentProcedurePending
    {
        public string Name { get; set; }
        public Decimal AgentGuid { get; set; }
        public int RunCount { get; set; }
        public int ScheduleType { get; set; }
        public int ExecPeriod { get; set; }
        public DateTime RunAtTime { get; set; }
        public long RunAtTimeTicks { get; set; }
        public int MonthPeriod { get; set; }
        public int Scheduler { get; set; }
        public string AdminName { get; set; }
        public int ScriptId { get; set; }
        /// <summary>
        /// Computed on each read. Type 0 yields a period label, type 1 goes to the helper by
        /// ScriptId, type 2 gives "Run Now", and any other type, or type 1 with a negative
        /// ScriptId, falls through to "Weekly".
        /// </summary>
        public string RecurringInterval
        {
            get
            {
                if (ScheduleType == 0)
                {
                    // A single run has no interval, so the label is empty.
                    if (RunCount == 1) return "";
                    if (MonthPeriod != 0) return MonthPeriod + " Month";
                    // Whole days take priority over hours: 172800 gives "2 Day", while 5400 fails
                    // the check and 5400 / 3600 truncates to "1 Hour". ExecPeriod 0 also passes
                    // and gives "0 Day".
                    if ((ExecPeriod % 86400) == 0) return (ExecPeriod / 86400) + " Day";
                    return (ExecPeriod / 3600) + " Hour";
                }
                if (ScheduleType == 1 && ScriptId == 0)
                {
                    var helper = new AgentProcedureHelper();
                    // A new helper is created and called on every read, so serializing a list
                    // makes one helper call per type-1 item; ScriptId 0 uses the task lookup and a
                    // positive one uses the script lookup.
                    return helper.GetTaskSchedulerRecurrenceValue(AgentGuid, ScriptId, 0);
                }
                if (ScheduleType == 1 && ScriptId > 0)
                {
                    var helper = new AgentProcedureHelper();
                    return helper.GetScriptSchedulerRecurrenceValue(AgentGuid, ScriptId, 0);
                }
                if (ScheduleType == 2) return "Run Now";
                return "Weekly";
            }
        }
    }
    public class AgentProcedurePendingResult : ResultSqlInfo
    {
        public int Total { get; set; }
        public IList<AgentProcedurePending> Data { get; set; }
    }


    // GetAgentProcPending
    public class AgentProcPending : AgentProcedure
    {
        /// <summary>
        /// This string ScriptId hides the inherited int ScriptId; code that holds the object as
        /// AgentProcedure reads the base property instead.
        /// </summary>
        public string ScriptId  { get; set; }
        public long ScheduledExecution { get; set; }
        public string RawScheduledExecution { get; set; } 
        public bool PastDue { get; set; }
        public string TaskRecurrenceLstr { get; set; }
        public string ScriptRecurrenceLstr { get; set; }
        public string AdminName { get; set; }
        /// <summary>
        /// Type 0 follows the same period rules as AgentProcedurePending, but types 1 and 2 return
        /// the preloaded recurrence strings without calling a helper, and unmatched types give an
        /// empty string rather than "Weekly".
        /// </summary>
        public string RecurringInterval
        {
            get
            {
                var recurringInterval = "";
                if (SchedType == 0)
                {
                    if (RunCount != 1)
                    {
                        if (MonthPeriod != 0)
                            recurringInterval = string.Format("{0} {1}", MonthPeriod, "Month");
                        else if ((ExecPeriod % 86400) == 0)
                            recurringInterval = string.Format("{0} {1}", ExecPeriod / 86400, "Day");
                        else
                            recurringInterval = string.Format("{0} {1}", ExecPeriod / 3600, "Hour");
                    }

                }
                else if (SchedType == 1 && Convert.ToInt32(ScriptId) == 0)
                {
                    // Reached for ScriptId 0 or null, because Convert.ToInt32 maps null to 0; text
                    // that is not a number throws in the condition.
                    recurringInterval = TaskRecurrenceLstr;
                }
                else if (SchedType == 1 && Convert.ToInt32(ScriptId) > 0)
                {
                    recurringInterval = ScriptRecurrenceLstr;
                }
                else if (SchedType == 2)
                {
                    recurringInterval = ScriptRecurrenceLstr;
                }

                return recurringInterval;
            }
        }        
        public int RunCount { get; set; }
        public int ExecPeriod { get; set; }
        public int SchedType { get; set; }
        public long RunAtTime { get; set; }
        public int MonthPeriod { get; set; }
    }
    public class AgentProcPendingResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<AgentProcPending> Data { get; set; }
    }

    //procedureHistory
    public class AgentProcedureHistoryResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<AgentProcedureLog> Data { get; set; }
    }


    public class AdminRunNowScript
    {
		public int ID { get; set; }
		public int ScriptId { get; set; }
		public int DisplayOrder { get; set; }
		public string ScriptName { get; set; }
		public bool ScriptHasPrompts { get; set; }
	}
    public class AdminRunNowScriptResult : ResultInfo
    {
        public int Total { get; set; }
        public IList<AdminRunNowScript> Data { get; set; }
    }
}
