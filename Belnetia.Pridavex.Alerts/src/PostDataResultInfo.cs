/*
 * Plain data holder for an operation's result: success flag, user and log messages, executed SQL,
 * call stack.
 */
using Belnetia.Pridavex.Common;

namespace Belnetia.Pridavex.Alerts
{
    public class PostDataResultInfo
    {
        public string UserMessage { get; set; }

        public bool Success { get; set; }

        public string ExecSql { get; set; }

        public string LogMessage { get; set; }

        public string CallStack { get; set; }
    }
}
