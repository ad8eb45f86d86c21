using System;
using Belnetia.Pridavex.Common;

namespace Belnetia.Pridavex.Api.Helpers
{
    /// <summary>
    /// Times for the client in the unit the other lists give them: AgentProcedureHelper fills the same
    /// AgentProcedureLog.EventTime with Utility.ToUnixTime.
    /// </summary>
    public class DataHelper
    {
        public long GetDateTimeTicks(DateTime dateTime)
        {
            return Utility.ToUnixTime(dateTime);
        }
    }
}
