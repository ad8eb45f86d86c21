/*
 * Exposes POST report endpoints that turn the session id from the request into session info,
 * validate it, and pass the session's partition plus the requested date range, group and search
 * type to a fresh ReportHelper. A failed validation returns a result with Success false and the
 * validator's message. Any exception is logged and returned as a failed result carrying its
 * message and stack trace, instead of propagating out of the action.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Web;
using System.Web.Http;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Models;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.DTO;
using NLog;

namespace Belnetia.Pridavex.Web.Controllers
{
    public class ReportController : ApiController
    {
        private readonly KSessionHelper _sh = new KSessionHelper();
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        [HttpPost]
        public ThreatTypeTotalsResult GetThreatFileCounts(ExecReportParams report)
        {
            try
            {
                var sinfo = _sh.GetCookieSessionInfo(report.SessionId);
                var result = _sh.ValidateSessionInfo(sinfo);
                if (result.Success)
                {
                    var helper = new ReportHelper();
                    // GroupId is converted to decimal for the helper; a value that cannot be
                    // converted throws and is handled by the catch below.
                    return helper.GetThreatFileCounts(sinfo.PartitionId, report.StartDate, report.EndDate, Convert.ToDecimal(report.GroupId),
                        report.SearchType);
                }
                return new ThreatTypeTotalsResult { Data = null, Success = false, LogMessage = result.LogMessage };
            }
            catch (Exception exc)
            {
                // Only the exception message is logged here, while the stack trace goes back to
                // the caller in CallStack.
                Logger.Error("****** Failure:{0} Error:[{1}]", MethodInfo.GetCurrentMethod().Name, exc.Message);
                return new ThreatTypeTotalsResult { CallStack = exc.StackTrace, Data = null, Success = false, LogMessage = exc.Message };
            }
        }

        [HttpPost]
        public ThreatLogListResult GetMachineThreatLog(ExecReportParams report)
        {
            try
            {
                var sinfo = _sh.GetCookieSessionInfo(report.SessionId);
                var result = _sh.ValidateSessionInfo(sinfo);
                if (result.Success)
                {
                    var helper = new ReportHelper();
                    return helper.GetMachineThreatLog(sinfo.PartitionId, report.StartDate, report.EndDate, Convert.ToDecimal(report.GroupId), report.SearchType);
                }
                return new ThreatLogListResult { Data = null, Success = false, LogMessage = result.LogMessage };
            }
            catch (Exception exc)
            {
                // Unlike the counts endpoint, the whole exception is passed to the logger.
                Logger.Error("****** Failure:{0} Error:[{1}]", MethodInfo.GetCurrentMethod().Name, exc);
                return new ThreatLogListResult { CallStack = exc.StackTrace, Data = null, Success = false, LogMessage = exc.Message };
            }
        }
    }
}
