/*
 * Exposes HTTP endpoints that read or update an R session record tied to the caller's session.
 * Each action first resolves session info through SessionHelper, using an explicit numeric session
 * id when it is nonzero and the current request's cookies otherwise. A resolved SessionId of "-1"
 * ends the call at once with a "session expired" user message. Valid sessions go to static
 * RSessionHelper methods, whose outcome is wrapped in a ResultInfo; SetRSession, GetRSession and
 * the initial filter action also turn exceptions into failure results instead of throwing.
 */
namespace Belnetia.Pridavex.Api.Controllers
{
    #region Using Directives

    using Belnetia.Pridavex.Api.Helpers;
    using Belnetia.Pridavex.Common.Models;

    using NLog;
    using System;
    using System.Globalization;
    using System.Reflection;
    using System.Web;
    using System.Web.Http;

    #endregion

    /// <summary>
    /// The R session controller.
    /// </summary>
    /// <seealso cref="System.Web.Http.ApiController" />
    public class RSessionController : ApiController
    {
        /// <summary>
        /// Created once per controller instance and used by every action to turn a session id or
        /// cookies into session info.
        /// </summary>
        private readonly SessionHelper _sh;

        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public RSessionController()
        {
            _sh = new SessionHelper();
        }

        /// <summary>
        /// Sets the R session.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns>Returns the set result.</returns>
        [HttpPost]
        public ResultInfo<RSession> SetRSession(RSession session)
        {
            try
            {
                // A nonzero SessionId from the posted body wins; 0 falls back to the current
                // request's cookies. For example, SessionId 1234 looks up "1234".
                var sessionInfo = session.SessionId != 0
                        ? _sh.GetSessionInfo(session.SessionId.ToString())
                        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                // "-1" marks a session that could not be resolved; the caller gets a UserMessage
                // and no LogMessage.
                if (sessionInfo.SessionId == "-1")
                {
                    Logger.Debug("{0}- Invalid Session:[{1}]", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                    return new ResultInfo<RSession> { Success = false, UserMessage = "session expired" };
                }

                // Filter name, group id and view id come straight from the posted body; the last
                // argument is fixed at 0.
                var result = RSessionHelper.SetRSession(sessionInfo, session.FilterName, session.FilterGroupId, session.FilterViewId, 0);

                // Success is judged by the returned record: an AdminId above zero counts as
                // loaded, anything else gives a failure with a log message and no Result.
                return result.AdminId > 0
                    ? new ResultInfo<RSession> { Success = true, Result = result }
                    : new ResultInfo<RSession> { Success = false, LogMessage = "Error loading RSession" };
            }
            catch (Exception ex)
            {
                // Unlike the failure above, this one carries an empty RSession rather than a null
                // Result, plus the exception's stack trace.
                return new ResultInfo<RSession> { Success = false, LogMessage = "Error loading RSession", CallStack = ex.StackTrace, Result = new RSession() };
            }
        }

        [AcceptVerbs("POST"), HttpPost]
        public ResultInfo SetRSessionPageSize(RSession session)
        {
            var sessionInfo = session.SessionId != 0
                    ? _sh.GetSessionInfo(session.SessionId.ToString())
                    : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}- Invalid Session:[{1}]", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new ResultInfo { Success = false, UserMessage = "session expired" };
            }

            // Only RowsPerPage is taken from the body, and the helper's ResultInfo is returned as
            // it is.
            return RSessionHelper.SetRSessionPageSize(sessionInfo, session.RowsPerPage);

        }


        /// <summary>
        /// Gets the r session.
        /// </summary>
        /// <param name="sessionId">The session identifier.</param>
        /// <param name="adminId">The admin identifier.</param>
        /// <returns>Returns the r session.</returns>
        [HttpGet]
        public ResultInfo<RSession> GetRSession(decimal sessionId, int adminId = 0)
        {
            // The decimal id is formatted with the invariant culture, so the lookup key does not
            // depend on the server's locale.
            var sessionInfo = sessionId != 0
                                  ? _sh.GetSessionInfo(sessionId.ToString(CultureInfo.InvariantCulture))
                                  : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}- Invalid Session:[{1}]", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new ResultInfo<RSession> { Success = false, UserMessage = "session expired" };
            }

            // An omitted adminId defaults to 0, which means the admin of the resolved session.
            if (adminId == 0)
            {
                adminId = sessionInfo.AdminId;
            }

            try
            {
                // Only the helper call is guarded; the session-expired path has already returned
                // before this point.
                return new ResultInfo<RSession>
                {
                    Result = RSessionHelper.GetRSession(sessionInfo, adminId),
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new ResultInfo<RSession>
                {
                    Success = false,
                    CallStack = ex.StackTrace,
                    LogMessage = ex.Message
                };
            }
        }

        [HttpGet]
        public ResultInfo<RSession> SetInitialBelnetiaAdminMachFilter(decimal sessionId, int adminId = 0)
        {
            var sessionInfo = sessionId != 0
                                  ? _sh.GetSessionInfo(sessionId.ToString(CultureInfo.InvariantCulture))
                                  : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}- Invalid Session:[{1}]", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new ResultInfo<RSession> { Success = false, UserMessage = "session expired" };
            }

            if (adminId == 0)
            {
                adminId = sessionInfo.AdminId;
            }

            try
            {
                // The helper receives only the session info.
                return new ResultInfo<RSession>
                {
                    Result = RSessionHelper.SetInitialBelnetiaAdminMachFilter(sessionInfo),
                    Success = true
                };
            }
            catch (Exception ex)
            {
                return new ResultInfo<RSession>
                {
                    Success = false,
                    CallStack = ex.StackTrace,
                    LogMessage = ex.Message
                };
            }
        }
    }
}
