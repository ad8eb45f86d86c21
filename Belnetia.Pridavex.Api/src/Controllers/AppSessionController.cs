/*
 * Handles an admin's session lifecycle over Web API: reading the resolved session, expiring it or
 * another admin's session, and extending timeouts. Most actions resolve the session from
 * sessionId, or from the request cookies when it is "0", and treat SessionId "-1" as failure.
 * GetWebServiceSessionInfo instead goes straight to the Api SessionHelper with the raw id.
 */
using System.Web;
using System.Web.Http;
using NLog;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using SessionHelper = Belnetia.Pridavex.Api.Helpers.SessionHelper;

namespace Belnetia.Pridavex.Api.Controllers
{
    public class AppSessionController : ApiController
    {
        /// <summary>
        /// KSessionHelper performs every id or cookie lookup here; GetWebServiceSessionInfo is the
        /// one action that does not use it.
        /// </summary>
        private readonly KSessionHelper _sh = new KSessionHelper();
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public AppSessionController()
        {
            _sh = new KSessionHelper();
        }

        /// <summary>
        /// Returns the resolved session info, or null when the lookup fails. In that case the
        /// caller gets no message, and nothing is logged.
        /// </summary>
        public AdminSessionInfo GetSessionInfo(string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                return null;
            }
            return sessionInfo;
        }

        /// <summary>
        /// Passes adminId together with the caller's web-service session id, WsSessionId, not its
        /// SessionId, and returns the helper's ResultInfo as is.
        /// </summary>
        [HttpGet]
        public ResultInfo ExpireAdminSession(string adminId, string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "ExpireAdminSession", sessionInfo.SessionInfo);
                return new ResultInfo { Success = false, LogMessage = sessionInfo.SessionInfo };
            }
            return _sh.ExpireAdminSession(adminId, sessionInfo.WsSessionId);
        }

        // /?sessionid or /0
        // Cookie is used with /0 if SessionId is not provided
        [HttpGet]
        public ResultInfo ExpireSession(string sessionId)
        {
            // Expires the caller's own session by its web-service session id; the helper's
            // ResultInfo goes back unchanged.
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "ExpireSession", sessionInfo.SessionInfo);
                return new ResultInfo { Success = false, LogMessage = sessionInfo.SessionInfo };
            }
            return _sh.ExpireSession(sessionInfo.WsSessionId);
        }

        /////////////////////////////////////////////////////////////
        /// ANONYMOUS METHODS  ///////////////////////////////////////
        /// Only Accepts WebServiceSessionId /////////////////////////
        /////////////////////////////////////////////////////////////
        // GetSessionInfo: returns admin user based on WEBSERVICE session id    
        public AdminSessionInfo GetWebServiceSessionInfo(string sessionId)
        {
            // Uses the aliased Api SessionHelper rather than the KSessionHelper field, with no "0"
            // cookie fallback and no "-1" check; whatever it returns is passed back.
            var sh = new SessionHelper();
            return sh.GetWebServiceSessionInfo(sessionId);                        
        }

        [HttpGet]
        public ResultInfo ExtendWebServiceSessionTimeout(string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "ExtendWebServiceSessionTimeout", sessionInfo.SessionInfo);
                return new ResultInfo { Success = false, LogMessage = sessionInfo.SessionInfo };
            }

            // The helper call's outcome is not inspected: once the session resolves, Success is
            // reported as true.
            _sh.ExtendWebServiceSessionTimeout(sessionInfo.WsSessionId);
            return new ResultInfo { Success = true };
        }

        // /?sessionid or /0
        [HttpGet]
        public ResultInfo ExtendSessionTimeout(string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "ExtendSessionTimeout", sessionInfo.SessionInfo);
                return new ResultInfo { Success = false, LogMessage = sessionInfo.SessionInfo };
            }

            // Unlike ExtendWebServiceSessionTimeout, this passes sessionInfo.SessionId rather than
            // WsSessionId, so the two actions extend timeouts by different ids.
            _sh.ExtendSessionTimeout(sessionInfo.SessionId);
            return new ResultInfo { Success = true };
        }


    }

}
