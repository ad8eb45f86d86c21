/*
 * Fetches threat history records from the Unity console API, page by page, for a whole site since
 * a given time or for one endpoint over the last N days. Each call requests one page, appends it
 * to the list passed by ref, and calls itself with pageNr + 1 while MoreAvailable is true. The
 * page size comes from the UnityApi-ThreatHistory-PageSize app setting. A failure stops paging: it
 * is logged and the pages gathered so far are returned, so the result can be partial with no error
 * raised.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using NLog;
using Belnetia.Pridavex.Data.UnityApi;
using Belnetia.Pridavex.Model.API;

namespace Belnetia.Pridavex.Data
{
    public class ThreatHistoryApiHelper
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public IList<ThreatHistory> GetThreatHistories(ref IList<ThreatHistory> threatHistories, string gsmKey, string siteId, decimal partitionId, string lastApiCallTime, int pageNr)
        {
            try
            {
                var apiUrl = $"/service/api/console/gsm/{gsmKey}/sites/{siteId}/threathistory";
                var pageSize = Convert.ToInt32(BelnetiaHelper.GetAppConfigSetting("UnityApi-ThreatHistory-PageSize", "500", 15));
                // endDate is recomputed from DateTime.UtcNow on every recursive call, so later
                // pages of one run ask for a slightly later window end.
                var queryParams = new NameValueCollection
                {
                    {"startDate", lastApiCallTime},
                    {"endDate", DateTime.UtcNow.ToString("u")},
                    {"pageNr", pageNr.ToString()},
                    {"pageSize", pageSize.ToString()}
                };
                var api = new ApiRequest();
                var result = JsonConvert.DeserializeObject<ThreatHistoryResultList>(api.RunUnityGet(partitionId, apiUrl, queryParams));
                Logger.Info("Loaded Page {0} with {1} ThreatHistories. Page Size is: {2}, and More Available is: {3}", pageNr, result.ThreatHistoryResults.Count, pageSize, result.MoreAvailable);
                // Concat plus ToList builds a new list and assigns it through ref, so the caller's
                // variable also holds the accumulated result; for example, pages of 500 and 120
                // give 620 items.
                threatHistories = threatHistories.Concat(result.ThreatHistoryResults).ToList();
                // Each further page adds one level of recursion.
                return result.MoreAvailable ? GetThreatHistories(ref threatHistories, gsmKey, siteId, partitionId, lastApiCallTime, pageNr + 1) : threatHistories;
            }
            catch (WebException webex)
            {
                Logger.Error("API Call Failed - Get ThreatHistory for GSM[" + gsmKey + "; Site[" + siteId + "]; Error[" + webex.Message + "]");
                // The page that failed adds nothing; earlier pages are kept.
                return threatHistories;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed - Get ThreatHistory id for GSM[" + gsmKey + "; Site[" + siteId + "]; Error[" + ex.Message + "]");
                return threatHistories;
            }
        }

        public IList<ThreatHistory> GetEndpointThreatHistories(ref IList<ThreatHistory> threatHistories, string gsmKey, string siteId, string endpointId, decimal partitionId, int days, int pageNr)
        {
            try
            {
                var apiUrl = $"/service/api/console/gsm/{gsmKey}/sites/{siteId}/endpoints/{endpointId}/threathistory";
                var pageSize = Convert.ToInt32(BelnetiaHelper.GetAppConfigSetting("UnityApi-ThreatHistory-PageSize", "500", 15));
                // startDate is now minus days (days 7 gives the last seven days), and it is
                // recomputed per page like endDate, so the window shifts slightly as paging goes
                // on.
                var queryParams = new NameValueCollection
                {
                    {"startDate", DateTime.UtcNow.AddDays(-days).ToString("u")},
                    {"endDate", DateTime.UtcNow.ToString("u")},
                    {"pageNr", pageNr.ToString()},
                    {"pageSize", pageSize.ToString()}
                };
                var api = new ApiRequest();
                var result = JsonConvert.DeserializeObject<ThreatHistoryResultList>(api.RunUnityGet(partitionId, apiUrl, queryParams));
                Logger.Info("Loaded Endpoint Threat History: Page {0} with {1} ThreatHistories. Page Size is: {2}, and More Available is: {3}", pageNr, result.ThreatHistoryResults.Count, pageSize, result.MoreAvailable);
                threatHistories = threatHistories.Concat(result.ThreatHistoryResults).ToList();
                return result.MoreAvailable ? GetEndpointThreatHistories(ref threatHistories, gsmKey, siteId, endpointId, partitionId, days, pageNr + 1) : threatHistories;
            }
            catch (WebException webex)
            {
                Logger.Error("API Call Failed - Get Endpoint ThreatHistory for EndpointId: [" + endpointId + "], GSM[" + gsmKey + "; Site[" + siteId + "]; Error[" + webex.Message + "]");
                return threatHistories;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed - Get ThreatHistory id for EndpointId: [" + endpointId + "], GSM[" + gsmKey + "; Site[" + siteId + "]; Error[" + ex.Message + "]");
                return threatHistories;
            }
        }
    }
}
