/*
 * Offers utility endpoints: the running API's assembly version, applying a schema by product name,
 * and admin group and view lists for the resolved session. Only the two list actions check a
 * session. On failure they log the session message at Debug level and return Success false with
 * UserMessage "session expired".
 */
using System;
using System.Web.Http;
using NLog;
using System.Reflection;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Api.Models;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using SessionHelper = Belnetia.Pridavex.Api.Helpers.SessionHelper;

namespace Belnetia.Pridavex.Api.Controllers
{
    public class PridavexVsaController : ApiController
    {
        private readonly SessionHelper _sh;
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public PridavexVsaController()
        {
            _sh = new SessionHelper();
        }

        [HttpGet]
        public ResultInfo GetApiVersion()
        {
            // LogMessage reads "Version: " followed by the executing assembly's four-part version
            // number; no session is needed.
            return new ResultInfo {Success = true, LogMessage = string.Format("Version: {0}", Assembly.GetExecutingAssembly().GetName().Version)};
        }

        //sample Pridavex web api to apply Schema
        [HttpGet]
        public ResultInfo ApplySchema(string productName)
        {
            // No session check; productName goes to the helper unchanged, and its ResultInfo is
            // returned.
            var kHelper = new PridavexHelper();
            return kHelper.ApplySchema(productName);
        }


        #region InProgress ////////////////////////////////////////////
        public ResultInfo GetAdminGroupList(string sessionId, string search = "")
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}- Invalid Session:[{1}]", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                // The detailed reason stays in the Debug log. The caller only sees the fixed text
                // in UserMessage, and LogMessage is left unset.
                return new ResultInfo { Success = false, UserMessage = "session expired" };
            }

            var kHelper = new PridavexHelper();
            return kHelper.GetAdminGroupList(sessionInfo, search);
        }


        public ResultInfo GetAdminViewList(string sessionId, string search = "")
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Debug("{0}- Invalid Session:[{1}]", MethodBase.GetCurrentMethod().Name, sessionInfo.SessionInfo);
                return new ResultInfo { Success = false, UserMessage = "session expired" };
            }

            // search defaults to "" and is passed on as is. Unlike
            // OrgGroupController.GetViewNameList, this returns the helper's result directly
            // without turning it into IdName entries.
            var kHelper = new PridavexHelper();
            return kHelper.GetAdminViewList(sessionInfo, search);

        }

        #endregion

    }
}
