/*
 * Fetches endpoint summaries for a GSM key and site from the Unity console API, either all active
 * endpoints across pages or the first match for a caller-supplied filter. Both methods build the
 * same endpoints URL, run it through ApiRequest.RunUnityGet for the partition, and deserialize the
 * JSON into an EndpointSummaryList. Errors are logged, not thrown: paging returns whatever it
 * gathered so far, and the single lookup returns null.
 */
namespace Belnetia.Pridavex.Data.Helpers
{
  using System;
  using System.Collections.Generic;
  using System.Collections.Specialized;
  using System.Linq;
  using System.Net;
  using System.Reflection;
  using Newtonsoft.Json;
  using Belnetia.Pridavex.Data.UnityApi;
  using Belnetia.Pridavex.Model.API;

  public class EndpointManagementApiHelper
  {
    private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Shared by both methods; null values in the response are skipped, so those properties keep
    /// their defaults.
    /// </summary>
    private JsonSerializerSettings _jsonSerializerSettings = new JsonSerializerSettings
    {
      NullValueHandling = NullValueHandling.Ignore,
    };

    /// <summary>
    /// Recursively fetches one page per call and appends it to endpointSummaries, which is passed
    /// by ref so every level extends the same variable. Pass a non-null list and start at pageNr 1,
    /// since the stop test treats pageNr as counting from 1.
    /// </summary>
    public IList<EndpointSummary> GetEndpoints(ref IList<EndpointSummary> endpointSummaries, 
                                               string gsmKey, 
                                               string siteId, 
                                               decimal partitionId,
                                               int pageNr)
    {
      try
      {
        var apiUrl = $"service/api/console/gsm/{gsmKey}/sites/{siteId}/endpoints";
        // Read from the UnityApi-ConsoleGetEndpoints-PageSize setting with 500 as default; a
        // non-numeric value throws and lands in the general catch.
        var pageSize = Convert.ToInt32(
          BelnetiaHelper.GetAppConfigSetting("UnityApi-ConsoleGetEndpoints-PageSize", "500"));
        NameValueCollection paramCollection = new NameValueCollection
        {
          {"PageNr", pageNr.ToString()},
          {"pageSize", pageSize.ToString()},
          {"type", "active"}
        };

        var apiRequest = new Data.UnityApi.ApiRequest();
        var response = apiRequest.RunUnityGet(partitionId, apiUrl, paramCollection);
        var endpoints = JsonConvert.DeserializeObject<EndpointSummaryList>(response, this._jsonSerializerSettings);

        Logger.Info(
          "Loaded Page {0} with {1} EndpointSummaries. Total Available: {2}, Page Size is: {3}.", 
          pageNr, 
          endpoints.Endpoints.Count,
          endpoints.TotalAvailable,
          pageSize);
        // Concat plus ToList builds a new list and reassigns the ref parameter, so the caller's
        // variable points at the new list while the list object it passed in stays unchanged.
        endpointSummaries = endpointSummaries.Concat(endpoints.Endpoints).ToList();
        
        // With page size 500 and 1200 available: after page 1, 1200 > 500 fetches page 2; after
        // page 2, 1200 > 1000 fetches page 3; after page 3, 1200 > 1500 is false and recursion
        // stops.
        if (endpoints.TotalAvailable > pageNr*pageSize)
        { 
          // The return value is ignored because the deeper pages arrive through the ref parameter.
          GetEndpoints(ref endpointSummaries, gsmKey, siteId, partitionId, ++pageNr);
        }

        return endpointSummaries;
      }
      catch (WebException exWeb)
      {
        Logger.Error("[" + MethodBase.GetCurrentMethod().Name +
          "]: API Call Failed - Get endpoint Id for GSM[" + gsmKey + "; Site[" + siteId + "]; Error[" + exWeb.Message + "]");
        // A failure on a later page is caught in that deeper call, so the pages already gathered
        // are kept and the outer caller sees no error.
        return endpointSummaries;
      }
      catch (Exception ex)
      {
        Logger.Error("[" + MethodBase.GetCurrentMethod().Name +
          "]: Failed - Get endpoint id for GSM[" + gsmKey + "; Site[" + siteId + "]; Error[" + ex.Message + "]");
        return endpointSummaries;
      }
    }

    /// <summary>
    /// Returns the first endpoint of the filtered result, or null when gsmKey, siteId or machineId
    /// is null or empty, when nothing matches, or on any error. machineId is used only for that
    /// check and for logging; the actual filter comes from paramCollection.
    /// </summary>
    public EndpointSummary GetEndpointInformation(
      string gsmKey,
      string siteId,
      string machineId,
      decimal partitionId,
      NameValueCollection paramCollection)
    {
      try
      {
        if (string.IsNullOrEmpty(gsmKey))
        {
          Logger.Info("gsmKey is null or empty...skip api call for {0}.", machineId);
          return null;
        }

        if (string.IsNullOrEmpty(siteId))
        {
          Logger.Info("siteId is null or empty...skip api call for {0}.", machineId);
          return null;
        }

        if (string.IsNullOrEmpty(machineId))
        {
          Logger.Info("machineId is null or empty...skip api call for {0}.", machineId);
          return null;
        }

        var apiUrl = $"service/api/console/gsm/{gsmKey}/sites/{siteId}/endpoints";
        Logger.Debug("Get endpoint information for endpointId:[{0}]; siteId[{1}];", machineId, siteId);

        var apiRequest = new Data.UnityApi.ApiRequest();
        var response = apiRequest.RunUnityGet(partitionId, apiUrl, paramCollection);
        var endpoints = JsonConvert.DeserializeObject<EndpointSummaryList>(response, this._jsonSerializerSettings);
        // TotalAvailable decides whether a match exists; if it is positive but Endpoints is empty,
        // FirstOrDefault still yields null.
        if (endpoints.TotalAvailable > 0)
        {
          return endpoints.Endpoints.FirstOrDefault();
        }

        Logger.Error("Failed - no endpoint exists for GSM[" + gsmKey +
          "; Site[" + siteId + "]; endpointId:[" + machineId + "];");
        return null;
      }
      catch (WebException exWeb)
      {
        Logger.Error(string.Format("API Call Failed - Get endpoint Id for GSM[{0}; Site[{1}]; Error[{2}]", 
                     gsmKey, siteId, exWeb));
        return null;
      }
      catch (Exception ex)
      {
        Logger.Error(string.Format("Failed - Get endpoint id for GSM[{0}; Site[{1}]; Error[{2}]",
                     gsmKey, siteId, ex));
        return null;
      }
    }
  }
}
