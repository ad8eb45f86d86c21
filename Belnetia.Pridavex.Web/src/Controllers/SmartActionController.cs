/*
 * Serves machine details for an agent after resolving the caller's session, either from an
 * explicit id or from the request cookies, and returns failures as result objects.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Http;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Data.Models;
using NLog;

namespace Belnetia.Pridavex.Web.Controllers
{
    public class SmartActionController : ApiController
    {
        private readonly KSessionHelper _sh = new KSessionHelper();
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        [HttpGet]
        public GenericNamedValuesResult GetMachineInfo(string sessionId, decimal agentGuid)
        {
            // A sessionId of "0" means the session is taken from the current request's cookies
            // instead.
            var sinfo = sessionId != "0"
                ? _sh.GetSessionInfo(sessionId)
                : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

            // A SessionId of "-1" marks a failed lookup, with SessionInfo holding the reason that
            // is logged and returned.
            if (sinfo.SessionId == "-1")
            {
                Logger.Debug("{0}-{1}", MethodInfo.GetCurrentMethod().Name, sinfo.SessionInfo);
                return new GenericNamedValuesResult { Success = false, LogMessage = sinfo.SessionInfo };
            }

            try
            {
                var helper = new SmartActionHelper();
                return helper.GetMachineInfo(sinfo, agentGuid, false, null);
            }
            catch (Exception exc)
            {
                // The user gets a generic message while the exception details travel in LogMessage
                // and CallStack.
                return new GenericNamedValuesResult
                {
                    Success = false,
                    LogMessage = exc.Message,
                    CallStack = exc.StackTrace,
                    UserMessage = "An unknown error has occured!"
                };
            }

        }

        [HttpGet]
        public string GetSmartAction()
        {
            return "works!";
        }
    }
}
