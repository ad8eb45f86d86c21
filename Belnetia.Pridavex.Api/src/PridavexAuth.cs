/*
 * MVC authorization filter that reads the admin session from the request cookies through
 * SessionHelper. When the session id is "-1", it logs a debug line and sets an unauthorized
 * result, which stops the action from running.
 */
using NLog;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Models;
using System.Web.Mvc;

namespace Belnetia.Pridavex.Api
{
    public class PridavexAuth : System.Web.Mvc.FilterAttribute, System.Web.Mvc.IAuthorizationFilter
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            //this one has non-static because of cookies
            var sessionHelper = new SessionHelper();

            //this one more specific for a checker
            AdminSessionInfo sessionInfo =
                sessionHelper.GetSessionInfo(filterContext.RequestContext.HttpContext.Request.Cookies);
            // Any other session id lets the request through unchanged.
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", "OnAutorization Boom", sessionInfo.SessionInfo);
                filterContext.Result = new HttpUnauthorizedResult();
            }
        }
    }
}
