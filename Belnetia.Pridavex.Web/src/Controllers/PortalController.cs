/*
 * Exposes the portal's Web API actions for the signed-in administrator: the portal key, portal
 * configuration lists, exclusion rules, Belnetia API and SSO credentials, plugin info, sites and
 * product notifications. Most actions first resolve a session through the shared KSessionHelper,
 * either from an explicit sessionId or, when that is "0", from the request cookies. A SessionId of
 * "-1" marks an invalid session and ends the action early. Valid requests are passed to
 * SettingsHelper, ExclusionsHelper, BelnetiaApiHelper or ProductNotificationHelper, and their
 * result goes back unchanged. Exceptions are caught, logged through the class logger, and returned
 * either as a failed result carrying the message or as null.
 */
using System;
using System.Reflection;
using System.Web;
using System.Web.Http;
using NLog;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Common.Models;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.API;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Model.DTO;


namespace Belnetia.Pridavex.Web.Controllers
{
    public class PortalController : ApiController
    {
    	/// <summary>
    	/// Session resolver shared by every action on this controller instance; the constructor
    	/// creates it, so each controller object has its own.
    	/// </summary>
    	private readonly KSessionHelper _sh;

        public PortalController()
        {
            _sh = new KSessionHelper();
        }

		/// <summary>
		/// Saves the organisation's portal key. The body must carry both an org id and an org name
		/// before anything else runs.
		/// </summary>
		[AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo Edit([FromBody] OrgPortalDto orgPortalDto)
        {
            try
            {
                // Input is checked before the session lookup, so a null or incomplete body fails
                // without touching cookies or session storage.
                if (orgPortalDto == null || string.IsNullOrEmpty(orgPortalDto.orgId) ||
                    string.IsNullOrEmpty(orgPortalDto.orgName))
                {
                    return new ResultInfo()
                    {
                        Success = false,
                        LogMessage = "Invalid parameters, Portal Info could not be saved.  Try again."
                    };
                }

				//set up and format the portalKey acceptable for the portal
                if (string.IsNullOrEmpty(orgPortalDto.PortalId))
                {
                    // A missing key is stored as an empty string rather than null, so the settings
                    // helper always receives a string.
                    orgPortalDto.PortalId = string.Empty;
                }
                else
                {                    
                    orgPortalDto.PortalId = orgPortalDto.PortalId.Trim();
                    // Only a trimmed key of exactly 20 characters is regrouped. A key the user
                    // already typed with four hyphens has 24 characters and is kept as entered.
                    // Any other length is saved trimmed but otherwise unchanged.
                    if (orgPortalDto.PortalId.Length == 20)
                    {
                        var keyGroups = orgPortalDto.PortalId.Split(4);
                        // Elements 0 to 4 of the Split(4) result are joined with hyphens into the
                        // stored key.
                        orgPortalDto.PortalId = $"{keyGroups[0]}-{keyGroups[1]}-{keyGroups[2]}-{keyGroups[3]}-{keyGroups[4]}";
                    }                    
                }

                // Unlike most read actions, Edit takes no sessionId parameter and reads the
                // session only from the request cookies.
                var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);
                // "-1" is the session helper's marker for a session that could not be resolved.
                if (authInfo.SessionId == "-1")
                {
                    //the session is invalid
                    Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, authInfo.SessionInfo);
                    return new ResultInfo()
                    {
                        Success = false,
                        LogMessage = "Invalid user session, please log back in and try and save your portal information."
                    };
                }
                else
                {
                    var helper = new SettingsHelper();

                    // The save result from SetPortalSettings, success or failure, is returned to
                    // the caller as is.
                    return helper.SetPortalSettings(authInfo, orgPortalDto);
                }
            }
            catch (Exception ex)
            {
                // The method name and the exception message are logged and also placed in
                // LogMessage, so the client sees the same text.
                var msg = $"[{MethodBase.GetCurrentMethod().Name}] - Failed to update Org Portal Key. Error: {ex.Message}";
                Logger.Error(msg);
                return new ResultInfo() { Success = false, LogMessage = msg };
            }
        }


		/// <summary>
		/// Removes one portal configuration, identified by install type and id, for the session's
		/// owner. Failures come back as a ResultInfo with Success false.
		/// </summary>
		[HttpGet]
        public ResultInfo RemovePortalConfig(string sessionId, int installType, decimal id)
        {
            try
            {
                // A sessionId of "0" means the client sent no explicit id, so the cookie-based
                // lookup is used. Any other value is resolved directly.
                var authInfo = sessionId != "0"
                    ? _sh.GetSessionInfo(sessionId)
                    : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (authInfo.SessionId == "-1")
                {
                    var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
                    Logger.Debug(msg);
                    return new ResultInfo()
                    {
                        Success = false,
                        LogMessage = msg
                    };
                }
                
                var helper = new SettingsHelper();
                return helper.RemovePortalConfig(authInfo, installType, id);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};     
			}
		}



        /// <summary>
        /// Returns one page of portal settings for a table view. The result is null both when the
        /// session is invalid and when anything throws.
        /// </summary>
        [AcceptVerbs("GET")]
        [HttpGet]
        public PortalDto Get(string sessionId, int draw, int start = 0, int length = 10, int limit = 100, string sortingProperty = "Id", string sortingDir = "ASC")
        {
            try
            {
                // draw, start and limit are re-read from the raw request parameters, which replace
                // the bound values. Convert.ToInt32 turns a missing parameter into 0, so a request
                // with no "limit" passes 0 on, not the default 100. length keeps its bound value.
                draw = Convert.ToInt32(HttpContext.Current.Request.Params["draw"]);
                start = Convert.ToInt32(HttpContext.Current.Request.Params["start"]);
                limit = Convert.ToInt32(HttpContext.Current.Request.Params["limit"]);


                var authInfo = sessionId != "0"
                    ? _sh.GetSessionInfo(sessionId)
                    : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (authInfo.SessionId == "-1")
                {
                    Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, authInfo.SessionInfo);
                    // A null response is the only signal the client gets for an invalid session
                    // here. The reason goes to the debug log.
                    return null;    
                }
                else
                {
                    var settingsHelper = new SettingsHelper();

                    return settingsHelper.GetPortalSettingsList(authInfo, draw, start, length, limit, sortingProperty, sortingDir);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error:{0}", e);
                return null;
            }
        }

		[AcceptVerbs("GET")]
        [HttpGet]
		public string GetExclusionListTest()
		{
			return "works";
		}
	
        /// <summary>
        /// Returns one page of exclusion rules in the same way Get pages portal settings, sorted by
        /// Name ascending unless told otherwise. Paging parameters are again taken from the raw
        /// request.
        /// </summary>
        [AcceptVerbs("GET")]
        [HttpGet]
        public ExclusionRuleList GetExclusionsList(string sessionId, int draw, int start = 0, int length = 10, int limit = 100, string sortingProperty = "Name", string sortingDir = "ASC")
        {
            try
            {
                draw = Convert.ToInt32(HttpContext.Current.Request.Params["draw"]);
                start = Convert.ToInt32(HttpContext.Current.Request.Params["start"]);
                limit = Convert.ToInt32(HttpContext.Current.Request.Params["limit"]);
    

                var authInfo = sessionId != "0"
                    ? _sh.GetSessionInfo(sessionId)
                    : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (authInfo.SessionId == "-1")
                {
                    Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, authInfo.SessionInfo);
                    return null;    
                }
                else
                {
                    var helper = new ExclusionsHelper();

                    return helper.GetExclusionsList(authInfo, draw, start, length, limit, sortingProperty, sortingDir);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error:{0}", e);
                return null;
            }
        }

        [AcceptVerbs("GET")]
        [HttpGet]
        public ExclusionRule GetExclusionRule(string sessionId, string ruleId)
        {
            try
            {
				// The rule id is parsed before the session lookup. A malformed or null id throws,
				// and the catch returns null just as an invalid session does.
				var exclRuleId = Guid.Parse(ruleId);
                var authInfo = sessionId != "0"
                    ? _sh.GetSessionInfo(sessionId)
                    : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (authInfo.SessionId == "-1")
                {
                    Logger.Debug("{0}-{1}", MethodBase.GetCurrentMethod().Name, authInfo.SessionInfo);
                    return null;    
                }
                else
                {
                    var helper = new ExclusionsHelper();
                    return helper.GetExclusionRule(authInfo, exclRuleId);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Error:{0}", e);
                return null;
            }
        }

        /// <summary>
        /// Reads the partition's Belnetia API credentials. API settings are keyed by partition, not
        /// by administrator.
        /// </summary>
        [HttpGet]
        public ResultInfo<PortalApiSettings> GetBelnetiaApiConfig(string sessionId)
		{
			try
			{ 
			    var authInfo = sessionId != "0"
			        ? _sh.GetSessionInfo(sessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					Logger.Debug($"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info");
					// An invalid session yields null here, while an exception yields a ResultInfo
					// with Success false and a user message.
					return null;
				}
				var settingsHelper = new SettingsHelper();

				// The ResultInfo that follows is flagged successful only when the helper returned
				// a non-null settings object.
				PortalApiSettings dbResult = settingsHelper.GetBelnetiaApiSettings(authInfo.PartitionId, false);
				// A partition without API settings gets empty defaults (CredStatus "disabled"),
				// without its secret and password.
				return new ResultInfo<PortalApiSettings>(dbResult, dbResult != null);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo<PortalApiSettings>()
				{
					Success = false,
					LogMessage = msg,
					UserMessage = "Could not get Belnetia SSO configuration"
				};                
			}
		
		}

        /// <summary>
        /// Reads the SSO credentials of the current administrator within their partition. Both ids
        /// come from the session.
        /// </summary>
        [HttpGet]
        public ResultInfo<PortalSsoSettings> GetBelnetiaSsoConfig(string sessionId)
        {
			try
			{
			    var authInfo = sessionId != "0"
			        ? _sh.GetSessionInfo(sessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					Logger.Debug($"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info");
					return null;
				}
				var settingsHelper = new SettingsHelper();

				PortalSsoSettings dbResult = settingsHelper.GetAdminSsoSettings(authInfo.PartitionId, authInfo.AdminId);
				// Success mirrors whether the helper found settings for this administrator.
				return new ResultInfo<PortalSsoSettings>(dbResult, dbResult != null);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo<PortalSsoSettings>()
				{
					Success = false,
					LogMessage = msg,
					UserMessage = "Could not get Belnetia SSO configuration"
				};
			}
		}

		/// <summary>
		/// Returns the SSO link details for the session's administrator. Both an invalid session
		/// and an exception give null.
		/// </summary>
		[HttpGet]
		public PortalSsoLinkInfo GetAdminSsoLink(string sessionId)
		{
			try
			{
				var authInfo = sessionId != "0"
					? _sh.GetSessionInfo(sessionId)
					: _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					Logger.Debug($"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info");
					return null;
				}
				var settingsHelper = new SettingsHelper();

				return settingsHelper.GetAdminSsoLink(authInfo.PartitionId, authInfo.AdminId);
			}
			catch (Exception exc)
			{
				Logger.Error("{0} - Failed: Error[{1}]", MethodBase.GetCurrentMethod().Name, exc.Message);
				return null;
			}
		}

		/// <summary>
		/// Saves or deletes the partition's Belnetia API credentials, depending on what the body
		/// contains.
		/// </summary>
		[AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo SetBelnetiaApiConfig([FromBody]PortalApiSettings apiSettings)
        {
			try
			{
				var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

				// The partition always comes from the session and overwrites whatever the body
				// supplied.
				apiSettings.PartitionId = authInfo.PartitionId;
				// Saving needs ApiEnabled set plus a user name, password and client secret. For
				// example, ApiEnabled 1 with an empty Password sets deleteSetting to true, and the
				// stored settings are removed rather than updated.
				var deleteSetting = apiSettings.ApiEnabled == 0 || string.IsNullOrEmpty(apiSettings.UserName) ||
				                    string.IsNullOrEmpty(apiSettings.Password) ||
				                    string.IsNullOrEmpty(apiSettings.ClientSecret);

				// Values are trimmed only on the save path. On the delete path they are passed
				// through as received.
				if (!deleteSetting)
				{                 
                    //trim API settings
                    apiSettings.ClientId = apiSettings.ClientId.Trim();
                    apiSettings.ClientSecret = apiSettings.ClientSecret.Trim();
                    apiSettings.UserName = apiSettings.UserName.Trim();
                    apiSettings.Password = apiSettings.Password.Trim();
                    apiSettings.GsmKey = apiSettings.GsmKey.Trim();

				}				

				var settingsHelper = new SettingsHelper();

				// The same call handles both save and delete; the flag tells the helper which one
				// to do.
				return settingsHelper.SetBelnetiaApiSettings(apiSettings, deleteSetting);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Creates or updates an exclusion rule from the posted DTO for the session's partition.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo SetExclusionRule([FromBody]ExclusionRuleDto excRule)
        {
            try
            {
                var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (authInfo.SessionId == "-1")
                {
                    var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
                    Logger.Debug(msg);
                    return new ResultInfo()
                    {
                        Success = false,
                        LogMessage = msg
                    };
                }

                // The modifying user is stamped from the session, replacing any value the client
                // sent.
                excRule.ModifyUserId = authInfo.AdminId;
                var helper = new ExclusionsHelper();
                return helper.SetExclusionRule(authInfo, excRule);
            }
            catch (Exception exc)
            {
                var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
                Logger.Error(msg);
                return new ResultInfo()
                {
                    Success = false,
                    LogMessage = msg
                };
            }


        }

        /// <summary>
        /// Saves or deletes the current administrator's SSO credentials. SSO settings are tied to
        /// the administrator, not the partition.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo SetBelnetiaSsoSettings([FromBody]PortalSsoSettingsDTO ssoSettings)
        {
			try
			{
				var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}
				// Only user name, password and enabled flag are copied from the DTO. The admin id
				// comes from the session, and nothing is trimmed here.
				var adminSsoSettings = new PortalSsoSettings()
				{
					PridavexAdminId = authInfo.AdminId,
					UserName = ssoSettings.UserName,
					Password = ssoSettings.Password,
					SsoEnabled = ssoSettings.SsoEnabled

				};

                //deletes settings if either the username or password are blank or if enabled = 0
                var deleteSetting = adminSsoSettings.SsoEnabled == 0 || string.IsNullOrEmpty(adminSsoSettings.UserName) || string.IsNullOrEmpty(adminSsoSettings.Password);

				var settingsHelper = new SettingsHelper();
				// The same helper call stores or removes the settings, depending on deleteSetting.
				return settingsHelper.SetAdminSsoSettings(adminSsoSettings, deleteSetting);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Checks the posted SSO credentials against the Belnetia API for the session's partition
        /// without saving them.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo TestBelnetiaSsoSettings([FromBody]PortalSsoSettings ssoSettings)
        {
			try
			{
				var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

                // Only the user name is trimmed; the password is sent exactly as typed.
                ssoSettings.UserName = ssoSettings.UserName.Trim();

				var belnetiaApiHelper = new BelnetiaApiHelper();
				return belnetiaApiHelper.TestBelnetiaSsoSettings(authInfo.PartitionId, ssoSettings);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Checks posted API credentials for the session's partition without saving them.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo TestBelnetiaApiSettings([FromBody]PortalApiSettings apiSettings)
        {
			try
			{
				var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

                //trim API settings
                apiSettings.ClientId = apiSettings.ClientId.Trim();
                // Only ClientId and UserName are trimmed here, while the save path also trims the
                // secret, password and GSM key.
                apiSettings.UserName = apiSettings.UserName.Trim();

				var belnetiaApiHelper = new BelnetiaApiHelper();
				return belnetiaApiHelper.TestBelnetiaApiSettings(authInfo.PartitionId, apiSettings);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Returns the partition's plugin settings. Failures come back as a PluginSettings object
        /// with Success false instead of null.
        /// </summary>
        [HttpGet]
        public PluginSettings GetTelsaTiaInfo(string sessionId)
        {
			try
			{
				var authInfo = sessionId != "0"
			        ? _sh.GetSessionInfo(sessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					// This action logs an invalid session at Error level, where most other actions
					// use Debug.
					Logger.Error(msg);
					return new PluginSettings()
					{
						Success = false,
						LogMessage = msg
					};
				}

				var settingsHelper = new SettingsHelper();
				return settingsHelper.GetTelsaTiaInfo(authInfo.PartitionId);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new PluginSettings()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Lists the sites available through the Belnetia API for the session, which is resolved
        /// from the request cookies.
        /// </summary>
        [HttpGet]
        public SitesList GetSites(string sessionId)
        {
            try
            {
                var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

                if (authInfo.SessionId == "-1")
                {
                    var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
                    Logger.Debug(msg);
                    return null;
                }

                var belnetiaApiHelper = new BelnetiaApiHelper();

                return belnetiaApiHelper.GetSites(authInfo);
            }
            catch (Exception e)
            {
                // Errors are logged, and the caller receives null.
                Logger.Error("Error:{0}", e);
                return null;
            }
        }

        /// <summary>
        /// Returns the product notification list once the session is valid. Failures come back as a
        /// Notifications object with Success false and the message.
        /// </summary>
        [HttpGet]
        public Belnetia.RMM.Metrics.Models.Notifications GetCustomerNotifications(string sessionId)
        {
            try
            {
				var authInfo = sessionId != "0"
			        ? _sh.GetSessionInfo(sessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Error(msg);
					return new Belnetia.RMM.Metrics.Models.Notifications()
					{
						Success = false,
						LogMessage = msg
					};
				}

				var helper = new ProductNotificationHelper();
				// The list is fetched without any session or partition argument.
				return helper.GetNotificationList();
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new Belnetia.RMM.Metrics.Models.Notifications()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}	
    
        /// <summary>
        /// Resets the Belnetia API settings of the session's partition.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo ResetApiSettings(string sessionId)
        {
			try
			{
				var authInfo = sessionId != "0"
			        ? _sh.GetSessionInfo(sessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

				var settingsHelper = new SettingsHelper();

				// Keyed by partition, matching how API settings are read and saved.
				return settingsHelper.ResetApiSettings(authInfo.PartitionId);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Resets the SSO settings of the session's administrator.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo ResetSsoSettings(string sessionId)
		{
			try
			{
				var authInfo = sessionId != "0"
			        ? _sh.GetSessionInfo(sessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

				var settingsHelper = new SettingsHelper();

				// Keyed by administrator id only, matching how SSO settings are stored per admin.
				return settingsHelper.ResetSsoSettings(authInfo.AdminId);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}

        /// <summary>
        /// Checks the posted GSM key together with the client id and user name against the Belnetia
        /// API for the session's partition.
        /// </summary>
        [AcceptVerbs("POST")]
        [HttpPost]
        public ResultInfo TestBelnetiaApiGsmKey([FromBody]PortalApiSettings apiSettings)
        {
			try
			{
				var authInfo = _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

                //trim API settings
                apiSettings.ClientId = apiSettings.ClientId.Trim();
                apiSettings.UserName = apiSettings.UserName.Trim();
                // GsmKey is trimmed as well, since it is the value under test here.
                apiSettings.GsmKey = apiSettings.GsmKey.Trim();

				var belnetiaApiHelper = new BelnetiaApiHelper();
				return belnetiaApiHelper.TestBelnetiaApiGsmKey(authInfo.PartitionId, apiSettings);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}
        
        /// <summary>
        /// Deletes an exclusion rule. The complex parameter carries both the rule id and the
        /// session id, and Web API binds it from the request body.
        /// </summary>
        [HttpDelete]        
        public ResultInfo DeleteExclusionRule(GenericIdWithSession exclRule)
        {
			try
			{
				// An empty id is rejected before the Guid conversion and before the session
				// lookup.
				if (string.IsNullOrEmpty(exclRule.Id))
				{
					var msg1 = $"{MethodBase.GetCurrentMethod().Name} - Failed - no id provided to remove exclusion settings";
					Logger.Error(msg1);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg1
					};
				}

				// A non-GUID id makes the Guid constructor throw FormatException, which the catch
				// turns into a failed result.
				var exclRuleId = new Guid(exclRule.Id);

				// The session id travels inside the posted object, and "0" again selects the
				// cookie lookup.
				var authInfo = exclRule.SessionId != "0"
			        ? _sh.GetSessionInfo(exclRule.SessionId)
			        : _sh.GetSessionInfo(HttpContext.Current.Request.Cookies);

				if (authInfo.SessionId == "-1")
				{
					var msg = $"{MethodBase.GetCurrentMethod().Name}-Invalid Session Info";
					Logger.Debug(msg);
					return new ResultInfo()
					{
						Success = false,
						LogMessage = msg
					};
				}

				var settingsHelper = new SettingsHelper();

				// Deletion goes through SettingsHelper, while creating and reading rules go
				// through ExclusionsHelper.
				return settingsHelper.DeleteExclusionRule(authInfo, exclRuleId);
			}
			catch (Exception exc)
			{
				var msg = $"{MethodBase.GetCurrentMethod().Name} - Failed: Error[{exc.Message}]";
				Logger.Error(msg);
				return new ResultInfo()
				{
					Success = false,
					LogMessage = msg
				};
			}
		}        

        /// <summary>
        /// One NLog logger per class, named after PortalController, shared by all instances and
        /// actions.
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
    }
}
