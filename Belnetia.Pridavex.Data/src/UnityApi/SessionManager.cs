/*
 * Obtains and caches API access tokens per partition. GetAuthToken, under a process-wide lock,
 * reads MemoryCache.Default under the key "wrtoken-{partitionId}". A missing entry triggers a
 * password-grant login using credentials read and decrypted from belnetia.portalapisettings. An
 * entry past its ExpireTime triggers a refresh-token grant, which falls back to a full login when
 * the server rejects it. Each new token is stored under that key for 20 minutes, and
 * ClearAuthTokenCache, called after a 401, removes it so the next call logs in again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Runtime.Caching;
using System.Linq;
using System.Web;

using Pridavex.Commons.DataAccess.ADO;

using Newtonsoft.Json;
using NLog;

using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model.API;
using Belnetia.Pridavex.Common;

namespace Belnetia.Pridavex.Data.UnityApi
{
    public class SessionManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Base URL for the token endpoint, taken from the "UnityApi-Url" setting or the UnityApi
        /// default.
        /// </summary>
        private readonly string _apiUrl;
        private readonly string _userAgent;
        private readonly object _tokenLock = new object();


        public SessionManager()
        {
            Belnetia.Pridavex.Model.API.UnityApi unityApi = new Belnetia.Pridavex.Model.API.UnityApi();
            _apiUrl = BelnetiaHelper.GetAppConfigSetting("UnityApi-Url", unityApi.Url);
            UnityApiHelper unityHelper = new UnityApiHelper();
            _userAgent = unityHelper.GetUserAgentValue();
        }

        /// <summary>
        /// Token failures are logged by GetCacheAuthToken and GetAuthToken rather than thrown, so
        /// the result is null when no token could be obtained.
        /// </summary>
        public virtual string GetUnityApiToken(decimal partitionId)
        {
            return GetCacheAuthToken(partitionId)?.AccessToken;
        }

        /// <summary>
        /// Returns only the client id and decrypted secret, which are what the refresh grant needs.
        /// When the partition has no enabled row, it returns the default with an empty ClientId and
        /// an unset ClientSecret.
        /// </summary>
        private PortalApiSettings GetPortalApiSettings(decimal partitionId)
        {
            Crypto crypto = new Crypto();

            //default return value - will be populated if api settings found
            PortalApiSettings apiSettings = new PortalApiSettings()
            {
                ClientId = String.Empty
            };

            IList<DbParameter> paramList = new List<DbParameter>
            {
                ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
            };
            DataRowCollection rows = ADOGateway.FillDataTable("select top 1 clientid, clientsecret from belnetia.portalapisettings where partitionid=@partitionId and apienabled=1", paramList.ToArray()).Rows;

            return rows.Cast<DataRow>().Select(row => new PortalApiSettings()
            {
                ClientId = row["clientid"].ToString(),
                ClientSecret = crypto.Decrypt(row["clientsecret"].ToString())
            }
            ).FirstOrDefault() ?? apiSettings;
        }

        /// <summary>
        /// Clears the partition's cached token only when the response status is 401 Unauthorized. A
        /// missing response, such as after a timeout, or any other status leaves the cache alone.
        /// Both paths return an empty string.
        /// </summary>
        public virtual string ProcessUnityApiWebException(WebException exc, decimal partitionId, string method)
        {
            if ((exc.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                ClearAuthTokenCache(partitionId);
            }
            else
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// Performs a full password-grant login. It reads the partition's client id, secret, user
        /// name and password, decrypting the last three, posts them URL-encoded to
        /// {_apiUrl}/auth/token, and caches the deserialized token.
        /// </summary>
        private AuthToken GetBelnetiaApiToken(decimal partitionId)
        {
            Crypto crypto = new Crypto();

            //default return value - will be populated if api settings found
            PortalApiSettings apiSettings = new PortalApiSettings()
            {
                ClientId = String.Empty
            };

            try
            {
                IList<DbParameter> paramList = new List<DbParameter>
                {
                    ADOGateway.CreateParameter("@partitionId", DbType.Decimal, partitionId),
                };
                PortalApiSettings settings = ADOGateway.FillDataTable("select top 1 clientid, clientsecret, username, password from belnetia.portalapisettings where partitionid=@partitionId and apienabled=1", paramList.ToArray())
                     .Rows
                     .Cast<DataRow>()
                     .Select(row => new PortalApiSettings()
                     {
                         ClientId = row["clientid"].ToString(),
                         ClientSecret = crypto.Decrypt(row["clientsecret"].ToString()),
                         UserName = crypto.Decrypt(row["username"].ToString()),
                         Password = crypto.Decrypt(row["password"].ToString())
                     })
                    .FirstOrDefault();

                if (settings == null)
                {
                    settings = apiSettings;
                }

                // An empty ClientId, which is what the default gives when no row matched, means
                // there are no credentials: the method logs and returns null without calling the
                // server.
                if (settings.ClientId.Length > 0)
                {
                    string postData = String.Format("Client_id={0}&Client_secret={1}&Username={2}&Password={3}&grant_type=password&scope=*",
                                    HttpUtility.UrlEncode(settings.ClientId),
                                    HttpUtility.UrlEncode(settings.ClientSecret),
                                    HttpUtility.UrlEncode(settings.UserName),
                                    HttpUtility.UrlEncode(settings.Password));
                    string tokenUrl = String.Format("{0}/auth/token", _apiUrl);

                    using (WebClient webClient = new WebClient())
                    {
                        webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                        webClient.Headers["User-Agent"] = _userAgent;
                        AuthToken unityToken = JsonConvert.DeserializeObject<AuthToken>(webClient.UploadString(new Uri(tokenUrl), "POST", postData));
                        StoreAuthToken(unityToken, partitionId);

                        return unityToken;
                    }
                }
                else
                {
                    Logger.Error("[{0}]: *** Failed - Couldn't find api settings for client[{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, settings.ClientId);
                    return null;
                }
            }
            catch (WebException exc)
            {
                // If this is not an authentication error, fail
                ProcessUnityApiWebException(exc, partitionId, System.Reflection.MethodBase.GetCurrentMethod().Name);
                // A 401 has already cleared the cache above and returns null, so a rejected login
                // is not retried here. Any other web error, including one with no response, is
                // rethrown to GetAuthToken, which logs it.
                if ((exc.Response as HttpWebResponse)?.StatusCode != HttpStatusCode.Unauthorized)
                {
                    throw;
                }
                return null;
            }
        }


        /// <summary>
        /// The entry expires 20 minutes from now whatever the token's own ExpireTime is, so once it
        /// drops the next lookup does a full login. Set replaces any earlier entry under the same
        /// key.
        /// </summary>
        private void StoreAuthToken(AuthToken token, decimal partitionId)
        {
            // Store the authorization token and fetch device ID.
            string tokenName = string.Format("wrtoken-{0}", partitionId);
            MemoryCache.Default.Set(tokenName, token, DateTime.Now.AddMinutes(20));
            Logger.Debug("[{0}]: Store Authtoken[{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, tokenName);
        }

        /// <summary>
        /// The shared lock means a second caller waits and then finds the token the first one
        /// cached. A cached token with ExpireTime 10:00 read at 10:05 goes through
        /// RefreshAuthToken; a missing entry goes through GetBelnetiaApiToken.
        /// </summary>
        private AuthToken GetAuthToken(decimal partitionId)
        {
            long timeThread = DateTime.Now.Ticks;
            AuthToken token = null;
            lock (AuthTokenSingleton.Instance)
            {
                try
                {
                    Logger.Debug("Get Token time: {0}", timeThread);
                    string tokenName = string.Format("wrtoken-{0}", partitionId);
                    token = MemoryCache.Default.Get(tokenName) as AuthToken;

                    if (token == null)
                    {
                        // Get the authorization token.
                        token = GetBelnetiaApiToken(partitionId);
                    }
                    else if (token.ExpireTime < DateTime.Now)
                    {
                        // As we have checked the expire time. Still no guarantee that the API always renews the token if the time it takes to get data is too long.
                        token = RefreshAuthToken(partitionId, token.RefreshToken);
                    }
                }
                catch (Exception exc)
                {
                    // Exceptions are logged, not rethrown, so the caller gets whatever token held
                    // at that point: null if a first login failed, or the expired cached token if
                    // the refresh threw.
                    Logger.Error("[{0}]: Failed to get Auth token for partitionId[{1}]; Error[{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, partitionId, exc.Message);
                }

                Logger.Debug("Return Token: {0}", timeThread);
            }

            return token;
        }

        /// <summary>
        /// Wraps GetAuthToken in a second catch that logs the whole exception and returns null.
        /// </summary>
        private AuthToken GetCacheAuthToken(decimal partitionId)
        {
            try
            {
                return GetAuthToken(partitionId);
            }
            catch (Exception exc)
            {
                Logger.Error("[{0}]: *** Failed - Test Belnetia API Authentication. Error[{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, exc);
                return null;
            }
        }

        /// <summary>
        /// Uses the refresh-token grant with the partition's client id and secret. Exception types
        /// other than WebException propagate to GetAuthToken.
        /// </summary>
        private AuthToken RefreshAuthToken(decimal partitionId, string refreshToken)
        {
            PortalApiSettings apiSettings = GetPortalApiSettings(partitionId);

            try
            {
                string refreshTokenData = String.Format("Client_id={0}&Client_secret={1}&refresh_token={2}&grant_type=refresh_token&scope=*",
                                                        HttpUtility.UrlEncode(apiSettings.ClientId),
                                                        HttpUtility.UrlEncode(apiSettings.ClientSecret),
                                                        HttpUtility.UrlEncode(refreshToken));

                string tokenUrl = String.Format("{0}/auth/token", _apiUrl);

                using (WebClient webClient = new WebClient())
                {
                    webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
                    webClient.Headers["User-Agent"] = _userAgent;
                    AuthToken unityToken = JsonConvert.DeserializeObject<AuthToken>(webClient.UploadString(new Uri(tokenUrl), "POST", refreshTokenData));
                    StoreAuthToken(unityToken, partitionId);

                    return unityToken;
                }
            }
            catch (WebException exc)
            {
                // ProtocolError means the server answered with an error status, such as for a
                // rejected refresh token, so a full login is tried instead. Connection-level
                // failures are logged and return null.
                if (exc.Status == WebExceptionStatus.ProtocolError)
                {
                    Logger.Debug("[{0}]: Refresh Token failed - calling full authentication[{1}]; Error[{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, apiSettings.ClientId, exc.Message);
                    return  GetBelnetiaApiToken(partitionId);
                }
                else
                {
                    //If this is another error code, report it...
                    Logger.Error("[{0}]: *** Failed - Couldn't authenticate[{1}]; Error[{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, apiSettings.ClientId, exc);
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets a token for the user name and password in ssoSettings rather than the stored ones,
        /// using the client id and secret from SettingsHelper. It posts through
        /// ApiRequest.RunUnityPost to "/auth/token", resolved against the API base URL. The result
        /// is not cached, and any failure is logged and returned as a token with an empty
        /// AccessToken instead of null.
        /// </summary>
        public AuthToken GetGsmAdminAuthToken(decimal partitionId, PortalSsoSettings ssoSettings)
        {
            try
            {
                SettingsHelper helper = new SettingsHelper();
                PortalApiSettings settings = helper.GetBelnetiaApiSettings(partitionId, true, false, false);

                string postData = String.Format("Client_id={0}&Client_secret={1}&Username={2}&Password={3}&grant_type=password&scope=*",
                                HttpUtility.UrlEncode(settings.ClientId),
                                HttpUtility.UrlEncode(settings.ClientSecret),
                                HttpUtility.UrlEncode(ssoSettings.UserName),
                                HttpUtility.UrlEncode(ssoSettings.Password));
                string tokenUrl = "/auth/token";

                ApiRequest apiRequest = new ApiRequest();
                return JsonConvert.DeserializeObject<AuthToken>(apiRequest.RunUnityPost(partitionId, tokenUrl, postData));
            }
            catch (Exception exc)
            {
                //Report error here and get out.
                Logger.Error("[" + System.Reflection.MethodBase.GetCurrentMethod().Name + "]: *** Failed - To get GSM Auth token. Error[" + exc.Message + "]");
                return new AuthToken() { AccessToken = "" };
            }
        }

        /// <summary>
        /// After removal, the next GetUnityApiToken call finds no entry and does a full login;
        /// removing a key that is not present does nothing.
        /// </summary>
        public virtual void ClearAuthTokenCache(decimal partitionId)
        {
            // clear the token v2 caching object
            string tokenName = string.Format("wrtoken-{0}", partitionId);
            MemoryCache.Default.Remove(tokenName);
            Logger.Debug("[" + System.Reflection.MethodBase.GetCurrentMethod().Name + "]: Remove cached token[" + tokenName + "]");
        }
    }
}
