/*
 * Sends GET and POST requests to the API base URL taken from the "UnityApi-Url" setting, or the
 * UnityApi default, each with a User-Agent built from the assembly version. The partition-based
 * GET gets its bearer token from SessionManager, which caches tokens per partition. On a
 * WebException it lets SessionManager drop that partition's token when the status is 401, then
 * rethrows. The other methods take the token from the caller or send none. Each call creates and
 * disposes its own WebClient.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using NLog;
using Belnetia.Pridavex.Model.API;

namespace Belnetia.Pridavex.Data.UnityApi
{
    public class ApiRequest
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each ApiRequest creates its own SessionManager, but the tokens behind it live in the
        /// process-wide MemoryCache.Default.
        /// </summary>
        private readonly SessionManager _sessionManager;
        private readonly Belnetia.Pridavex.Model.API.UnityApi _unityApi;
        private readonly string _userAgent;

        public ApiRequest()
        {
            _sessionManager = new SessionManager();
            _unityApi = new Belnetia.Pridavex.Model.API.UnityApi();
            _unityApi.Url = BelnetiaHelper.GetAppConfigSetting("UnityApi-Url", _unityApi.Url);
            UnityApiHelper unityHelper = new UnityApiHelper();
            _userAgent = unityHelper.GetUserAgentValue();
        }

        public string RunUnityGet(decimal partitionId, string url)
        {
            return RunUnityGet(partitionId, url, null);
        }

        public string RunUnityGet(decimal partitionId, string url, NameValueCollection queryParams)
        {
            try
            {
                // Get Authtoken from the session manager
                string authToken = _sessionManager.GetUnityApiToken(partitionId);

                // Build the endpoint url
                Uri siteUrl = new Uri(_unityApi.Url);
                Uri endpointUrl = new Uri(siteUrl, url);

                using (WebClient webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;

                    // Extract query parameters
                    if (queryParams != null)
                    {
                        // Each key is copied into WebClient.QueryString, which WebClient appends
                        // to the URL; a key with several values is sent with them joined by
                        // commas.
                        foreach (var key in queryParams)
                        {
                            webClient.QueryString.Add(key.ToString(), queryParams[key.ToString()]);
                        }
                    }
                  
                    // Add header to the request
                    webClient.Headers["Content-Type"] = "application/json";
                    webClient.Headers["Accept"] = "application/json";
                    // If the session manager returns a null token, the header is just "Bearer ";
                    // the server's 401 then clears the cache through the catch below.
                    webClient.Headers["Authorization"] = String.Format("Bearer {0}", authToken);
                    webClient.Headers["User-Agent"] = _userAgent;

                    // Do the call and return the results
                    return webClient.DownloadString(endpointUrl);
                }
            }
            catch (WebException exc)
            {
                // A refused token is dropped, so the next call gets a new one.
                _sessionManager.ProcessUnityApiWebException(exc, partitionId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // The bare throw keeps the original stack trace; the caller still sees the
                // failure, and only the cached token has changed.
                throw;
            }
        }

        /// <summary>
        /// Uses a token supplied by the caller instead of the cache, so a rejected token is neither
        /// cleared nor fetched again here, and no query parameters are added.
        /// </summary>
        public string RunUnityGetWithToken(decimal partitionId, string url, string token)
        {
            try
            {
                // Build the endpoint url
                Uri siteUrl = new Uri(_unityApi.Url);
                Uri endpointUrl = new Uri(siteUrl, url);

                using (WebClient webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;

                    // Add header to the request
                    webClient.Headers["Content-Type"] = "application/json";
                    webClient.Headers["Accept"] = "application/json";
                    webClient.Headers["Authorization"] = "Bearer " + token;
                    webClient.Headers["User-Agent"] = _userAgent;

                    // Do the call and return the results
                    return webClient.DownloadString(endpointUrl);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts content as a form-urlencoded body with no Authorization header.
        /// GetGsmAdminAuthToken uses it to send credentials to the token endpoint, so content must
        /// already be URL-encoded.
        /// </summary>
        public string RunUnityPost(decimal partitionId, string url, string content)
        {
            try
            {
                // Build the endpoint url
                Uri siteUrl = new Uri(_unityApi.Url);
                Uri endpointUrl = new Uri(siteUrl, url);

                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                    webClient.Headers["User-Agent"] = _userAgent;

                    return webClient.UploadString(endpointUrl, "POST", content);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds the same request as RunUnityGetWithToken but without a partition; exceptions
        /// reach the caller unchanged.
        /// </summary>
        public string RunUnityGet(string url, string accessToken)
        {
            try
            {
                // Build the endpoint url
                Uri siteUrl = new Uri(_unityApi.Url);
                Uri endpointUrl = new Uri(siteUrl, url);

                using (WebClient webClient = new WebClient())
                {
                    webClient.Encoding = Encoding.UTF8;

                    webClient.Headers["Content-Type"] = "application/json";
                    webClient.Headers["Accept"] = "application/json";
                    webClient.Headers["Authorization"] = String.Format("Bearer {0}", accessToken);
                    webClient.Headers["User-Agent"] = _userAgent;

                    return webClient.DownloadString(endpointUrl);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
