/*
 * Exposes agent procedure operations over Web API: running or scheduling a procedure on one agent
 * at normal or high priority, listing procedures by folder, and reading history, log and pending
 * data. Every action takes the same path. It resolves the caller's session from sessionId, or from
 * the request cookies when sessionId is "0". If the lookup reports SessionId "-1", it stops with a
 * result carrying the session message. Otherwise it hands the resolved session and its own
 * arguments to a new AgentProcedureHelper.
 */
using System;
using System.Web;
using System.Web.Http;
using NLog;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;

namespace Belnetia.Pridavex.Api.Controllers
{
    public class AgentProcedureController : ApiController
    {
        /// <summary>
        /// Session lookup used by every action in this controller; it turns a session id or the
        /// request cookies into session info.
        /// </summary>
        private readonly KSessionHelper _sh = new KSessionHelper();
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public AgentProcedureController()
        {
            _sh = new KSessionHelper();
        }

        #region Write
        [HttpGet]
        public ResultInfo RunAgentProcedureNow(string sessionId, int scriptId, string agentGuid)
        {
            // The test is an exact string match: only "0" switches to the cookie lookup, while
            // "00" or a null sessionId go to the id lookup.
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            // SessionId "-1" is the helper's signal that no valid session was found. SessionInfo
            // then holds the reason, which is logged at Debug level and returned as LogMessage.
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "RunAgentProcedureNow", sessionInfo.SessionInfo);
                return new AdminRunNowProcResult { LogMessage = sessionInfo.SessionInfo };
            }

            var pHelper = new AgentProcedureHelper();
            return pHelper.RunAgentProcedureNow(scriptId, agentGuid, sessionInfo);
        }

        /// <summary>
        /// Same as RunAgentProcedureNow but queues the procedure for execTime. Web API binds
        /// execTime from the query string like the other simple arguments, and it is passed to the
        /// helper unchanged with no check here.
        /// </summary>
        [HttpGet]
        public ResultInfo ScheduleAgentProcedure(string sessionId, int scriptId, string agentGuid, DateTime execTime)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "ScheduleAgentProcedure", sessionInfo.SessionInfo);
                return new AdminRunNowProcResult { LogMessage = sessionInfo.SessionInfo };
            }

            var pHelper = new AgentProcedureHelper();
            return pHelper.ScheduleAgentProcedure(scriptId, agentGuid, sessionInfo, execTime);
        }

        /// <summary>
        /// The only difference from RunAgentProcedureNow is which helper method is called.
        /// </summary>
        [HttpGet]
        public ResultInfo ExecuteHighProirityAgentProcedureNow(string sessionId, int scriptId, string agentGuid)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "ExecuteHighProirityAgentProcedureNow", sessionInfo.SessionInfo);
                return new AdminRunNowProcResult { LogMessage = sessionInfo.SessionInfo };
            }

            var pHelper = new AgentProcedureHelper();
            return pHelper.ExecuteHighPriorityAgentProcedureNow(scriptId, agentGuid, sessionInfo);
        }

        /// <summary>
        /// High-priority counterpart of ScheduleAgentProcedure. As with the other write actions, a
        /// failed session returns an AdminRunNowProcResult with only LogMessage set, so Success
        /// keeps that type's default.
        /// </summary>
        [HttpGet]
        public ResultInfo SceduleHighProirityAgentProcedure(string sessionId, int scriptId, string agentGuid, DateTime execTime)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "SceduleHighProirityAgentProcedure", sessionInfo.SessionInfo);
                return new AdminRunNowProcResult { LogMessage = sessionInfo.SessionInfo };
            }

            var pHelper = new AgentProcedureHelper();
            return pHelper.ScheduleHighPriorityAgentProcedure(scriptId, agentGuid, sessionInfo, execTime);
        }

        // GET api/GetAgentProcedureListByFolder?SessionId&folderName
        public AgentProcedureResult GetAgentProcedureListByFolder(string sessionId, string folderName)
        {
            // Lists the procedures in folderName for the resolved session. It has no Http
            // attribute, so Web API selects it for GET from its Get prefix. A failed session
            // yields an AgentProcedureResult with only LogMessage set.
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetAgentProcedureListByFolder", sessionInfo.SessionInfo);
                return new AgentProcedureResult { LogMessage = sessionInfo.SessionInfo };
            }
            var helper = new AgentProcedureHelper();
            return helper.GetAgentProcedureListByFolder(sessionInfo, folderName);
        }
        // GET api/GetAgentProcedureListByFolderStatus?SessionId&folderName&agentGuid
        public AdminRunNowProcAgentStatusResult GetAgentProcedureListByFolderStatus(string sessionId, string folderName, string agentGuid)
        {
            // Same flow as the folder listing, with agentGuid added to the helper call.
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetAgentProcedureListByFolder", sessionInfo.SessionInfo);
                return new AdminRunNowProcAgentStatusResult { LogMessage = sessionInfo.SessionInfo };
            }
            var helper = new AgentProcedureHelper();
            return helper.GetAgentProcedureListByFolderStatus(sessionInfo, folderName, agentGuid);
        }

        /// <summary>
        /// POST action: Web API binds the complex AgentLogSearch from the request body and the
        /// simple sessionId from the query string, so the search filter must be sent as the body.
        /// On failure Success is set to false explicitly, and the log entry uses the method name
        /// found by reflection.
        /// </summary>
        [HttpPost]
        public AgentProcedureHistoryResult GetProcedureHistoryData(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AgentProcedureHistoryResult { Success = false, LogMessage = sessionInfo.SessionInfo };
            }
            var helper = new AgentProcedureHelper();
            return helper.GetProcedureHistoryData(sessionInfo, agentLog);
        }

        /// <summary>
        /// Same binding and session handling as GetProcedureHistoryData, returning procedure log
        /// entries for the search in agentLog.
        /// </summary>
        [HttpPost]
        public AgentProcedureLogResult GetProcedureLogData(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AgentProcedureLogResult { Success = false, LogMessage = sessionInfo.SessionInfo };
            }
            var helper = new AgentProcedureHelper();
            return helper.GetProcedureLogData(sessionInfo, agentLog);
        }

        /// <summary>
        /// Same shape for procedures still pending. None of the three POST actions checks the
        /// search object before passing it on, so a request without a body reaches the helper with
        /// null.
        /// </summary>
        [HttpPost]
        public AgentProcPendingResult GetPendingProceduresData(AgentLogSearch agentLog, string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AgentProcPendingResult { Success = false, LogMessage = sessionInfo.SessionInfo };
            }
            var helper = new AgentProcedureHelper();
            return helper.GetPendingProceduresData(sessionInfo, agentLog);
        }

        /// <summary>
        /// Returns the run-now scripts for the resolved session. It is selected for GET by its Get
        /// prefix.
        /// </summary>
        public AdminRunNowScriptResult GetAdminsRunNowScripts(string sessionId, decimal agentGuid)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new AdminRunNowScriptResult { Success = false, LogMessage = sessionInfo.SessionInfo };
            }
            var helper = new AgentProcedureHelper();
            return helper.GetAdminsRunNowScripts(sessionInfo);
        }

        #endregion
    }
}
