/*
 * Exposes Web API endpoints for an administrator's run-now script list, theme choice,
 * rows-per-page setting and per-page web defaults. Every action first resolves the caller's
 * session through the shared session helper: a session id of "0" means the session is read from
 * the current request's cookies, and any other value is looked up directly. A resolved SessionId
 * of "-1" marks a failed lookup, with the reason in SessionInfo; the action logs it and returns
 * early. Otherwise the action creates a new admin helper, from the Api or the Common helpers
 * namespace depending on the action, and returns its result unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Web;
using System.Web.Http;
using NLog;
using NLog.Fluent;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Api.Helpers;
using HttpGetAttribute = System.Web.Http.HttpGetAttribute;
using HttpPostAttribute = System.Web.Http.HttpPostAttribute;

namespace Belnetia.Pridavex.Api.Controllers
{
    /// <summary>
    /// Each action relies on HttpContext.Current for the cookie path, so it must run inside an
    /// ASP.NET request.
    /// </summary>
    public class AdminController : ApiController
    {
        /// <summary>
        /// Resolves sessions for every action; the constructor assigns it a new instance as well.
        /// </summary>
        private readonly KSessionHelper _sh = new KSessionHelper();
        public AdminController()
        {
            _sh = new KSessionHelper();
        }

        /// <summary>
        /// On a failed session this returns a result with Success false and the session message in
        /// LogMessage rather than null. For example, with sessionId "0" and no usable cookie, the
        /// caller gets that message instead of the list.
        /// </summary>
        public AdminRunNowProcResult GetAdminRunNowList(string sessionId)
        {
            Logger.Debug("Testing from the API...");
            // "0" is the sentinel for reading the session from the request's cookies; any other
            // value is passed on as an explicit session id.
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "AdminRunNowProcResult", s.SessionInfo);
                return new AdminRunNowProcResult { Success = false, LogMessage = s.SessionInfo };
            }
            var adminHelper = new Belnetia.Pridavex.Api.Helpers.AdminHelper();
            // Only the AdminId from the session is passed on, so the list is scoped to the
            // signed-in administrator.
            return adminHelper.GetAdminRunNowList(s.AdminId);
        }

        public AdminRunNowProcAgentStatusResult GetAdminRunNowAgentList(string sessionId, string agentGuid)
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "GetAdminRunNowAgentList", s.SessionInfo);
                return new AdminRunNowProcAgentStatusResult(){Success = false, LogMessage = s.SessionInfo};
            }
            var adminHelper = new Belnetia.Pridavex.Api.Helpers.AdminHelper();
            // agentGuid is converted with Convert.ToDecimal, so it must be a numeric string. A
            // null string becomes 0, and non-numeric text throws FormatException before the helper
            // is called.
            return adminHelper.GetAdminRunNowAgentList(s.AdminId, Convert.ToDecimal(agentGuid));
        }        

        /// <summary>
        /// sessionId defaults to "0", so a request without it falls back to the cookie session.
        /// </summary>
        [HttpGet]
        public ResultInfoId GetAdminDefaultThemeId(string sessionId = "0")
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                // A failed session still returns an id, "1", with Success false, so callers should
                // check Success before they apply the theme.
                return new ResultInfoId() {Id = "1", Success = false};
            }
            // ThemeId comes from the resolved session itself; no helper is consulted.
            return new ResultInfoId { Id = s.ThemeId.ToString(), Success = true };
        }

        public AdminScriptCollection GetAdminsAvailableScripts(string sessionId, string search)
        {
            // A null search is normalised to an empty string so the helper always receives a
            // non-null filter.
            if (search == null) search = "";
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                // From this action onward, a failed session yields null instead of a result
                // object, so clients see an empty response body.
                return null;
            }
             var adminHelper = new Belnetia.Pridavex.Api.Helpers.AdminHelper();
            return adminHelper.GetAdminsAvailableScripts(s, search);
        }

        [HttpGet]
        public ResultInfo RemoveAdminRunNowScript(string sessionId, int scriptId)
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
            var adminHelper = new Belnetia.Pridavex.Api.Helpers.AdminHelper();
            return adminHelper.RemoveAdminRunNowScript(s.AdminId, scriptId);
        }

        [HttpPost]
        public ResultInfo AddAdminRunScripts(AdminRunNowIds scriptIds)
        {
            // With sessionId fixed at "0", this action always resolves the session from cookies;
            // the posted body carries only the ids.
            var sessionId = "0";           
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
          
            // scriptIds.ids holds a JSON array as text; it is parsed into a non-generic IList, so
            // the element types follow Json.NET's defaults, such as long for integers.
            var idsLongList = Newtonsoft.Json.JsonConvert.DeserializeObject<IList>(scriptIds.ids);
            var adminHelper = new Belnetia.Pridavex.Api.Helpers.AdminHelper();
            return adminHelper.AddAdminRunScripts(s, idsLongList);
        }

        #region Ad Hoc Stuff

        /// <summary>
        /// The session id travels inside the posted object here, not as a separate parameter.
        /// </summary>
        [HttpPost]
        public ResultInfo SetAdminThemeSkin(GenericIdWithSession obj)
        {
            var s = obj.SessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(obj.SessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
            var adminHelper = new Belnetia.Pridavex.Api.Helpers.AdminHelper();
            // obj.Id is converted with Convert.ToInt32 before it reaches the helper as the skin
            // id.
            return adminHelper.SetAdminThemeSkin(s.AdminId, Convert.ToInt32(obj.Id));
        }

        #endregion

        #region AdminDefault stuff

        [HttpPost]
        public ResultInfo SetAppAdminWebDefaultsByPage(AppAdminWebDefault adminDefault, string sessionId)
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
            // The actions in this region use the AdminHelper from the Common helpers namespace and
            // pass it the whole session object.
            var adminHelper = new Belnetia.Pridavex.Common.Helpers.AdminHelper();
            return adminHelper.SetAppAdminWebDefaultsByPage(s, adminDefault);
        }
        [HttpPost]
        public ResultInfo SetAdminRowsPerPage(int rowsPerPage, string sessionId)
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
            var adminHelper = new Belnetia.Pridavex.Common.Helpers.AdminHelper();
            // "all" is passed as the page name, so the rows-per-page value is stored under that
            // name rather than for any one page.
            return adminHelper.SetAdminRowsPerPage(s, "all", rowsPerPage);
        }

        [HttpPost]
        public AppAdminDefaultResult GetAppAdminWebDefaultsByPage(AppAdminWebDefault adminDefault, string sessionId)
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
            var adminHelper = new Belnetia.Pridavex.Common.Helpers.AdminHelper();
            return adminHelper.GetAppAdminWebDefaultsByPage(s, adminDefault);
            
        }

        /// <summary>
        /// Returns a plain string value, or null when the session lookup fails.
        /// </summary>
        [HttpPost]
        public string GetAppAdminWebDefaultsByKeyName(AppAdminWebDefault adminDefault, string sessionId)
        {
            var s = sessionId == "0" ? _sh.GetSessionInfo(HttpContext.Current.Request.Cookies) : _sh.GetSessionInfo(sessionId);
            if (s.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", System.Reflection.MethodBase.GetCurrentMethod().Name, s.SessionInfo);
                return null;
            }
            var adminHelper = new Belnetia.Pridavex.Common.Helpers.AdminHelper();
            return adminHelper.GetAppAdminWebDefaultsByKeyName(s, adminDefault);
        }

        #endregion
        /// <summary>
        /// One logger is shared by all instances; the static field is initialised before any action
        /// uses it.
        /// </summary>
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
    }   
}
