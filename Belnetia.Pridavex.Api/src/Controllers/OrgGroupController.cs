/*
 * Supplies id/name lists of groups and views in the IdNameResultInfo shape. Both actions resolve
 * the session from sessionId, or from the cookies when it is "0". On failure they log an Error
 * with the raw sessionId and return null instead of a result object.
 */
using System.Web.Http;
using System.Collections.Generic;
using NLog;
using Belnetia.Pridavex.Api.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Api.Models;

namespace Belnetia.Pridavex.Api.Controllers
{
    public class OrgGroupController : ApiController
    {
        private readonly SessionHelper _sh;
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public OrgGroupController()
        {
            _sh = new SessionHelper();
        }

        [HttpGet]
        public IdNameResultInfo GetGroupNameList(string sessionId)
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Error("GetGroupNameList-Authentication failure SessionId[{0}], please log back into application and try again.", sessionId);
                return null;
            }
            // GetGroupList receives nothing from the session; the session check is the only thing
            // that gates it.
            var oh = new OrgGroupHelper();
            return new IdNameResultInfo { nameList = oh.GetGroupList() };
        }

        [HttpGet]
        public IdNameResultInfo GetViewNameList(string sessionId, string searchPhrase = "")
        {
            var sessionInfo = (sessionId != "0") ? _sh.GetSessionInfo(sessionId) : _sh.GetSessionInfo(System.Web.HttpContext.Current.Request.Cookies);
            if (sessionInfo.SessionId == "-1")
            {
                Logger.Error("GetViewNameList-Authentication failure SessionId[{0}], please log back into application and try again.", sessionId);
                return null;
            }
            // Each returned view's id and text are copied into an IdName, with id converted to
            // decimal. An id that Convert cannot turn into a decimal throws and fails the whole
            // request. searchPhrase defaults to "" and goes to the helper unchanged.
            var kHelper = new PridavexHelper();
            var viewList = kHelper.GetAdminViewList(sessionInfo, searchPhrase);
            var resultInfo = new IdNameResultInfo { nameList = new List<IdName>() };
            foreach (var v in viewList.NameList)
            {
                resultInfo.nameList.Add(new IdName { id = System.Convert.ToDecimal(v.id), name = v.text });
            }
            return resultInfo;
        }

    }
}
