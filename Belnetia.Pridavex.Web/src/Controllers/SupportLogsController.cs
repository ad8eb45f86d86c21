/*
 * Lets a caller with a valid session request support diagnostics for one client. After the
 * session, email and client id checks pass, it stores a temporary "supportLogs" record linking the
 * client id to the email. It then starts the customer-support diagnostics script for that client
 * as the system administrator. Each outcome, including an exception, is returned as a
 * ClientStatusResult rather than thrown.
 */
#region

using System;
using System.Web.Http;
using Belnetia.Pridavex.Common.Helpers;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model;
using Belnetia.Pridavex.Model.Domain;
using Belnetia.Pridavex.Model.DTO;
using NLog;

#endregion

namespace Belnetia.Pridavex.Web.Controllers
{
    /// <summary>
    /// Request body for CollectLogs: the inherited members supply SessionId and ClientId, and
    /// EmailAddress is the address stored with the request.
    /// </summary>
    public class SupportLogsClient : ClientIdDTO
    {
        public string EmailAddress { get; set; }
    }
    public sealed class CustomerSupportDiagnosticsController : ApiController
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private readonly KSessionHelper _sh;
        public CustomerSupportDiagnosticsController()
        {
            _sh = new KSessionHelper();
        }

        [AcceptVerbs("POST"), HttpPost]
        public ClientStatusResult CollectLogs([FromBody]SupportLogsClient supportLogsClient)
        {
            try
            {
                var sinfo = _sh.GetCookieSessionInfo(supportLogsClient.SessionId);
                var result = _sh.ValidateSessionInfo(sinfo);
                // The session is checked before the arguments, so an invalid session is reported
                // even when the body is also incomplete.
                if (!result.Success)
                {
                    return new ClientStatusResult()
                    {
                        Success = false,
                        LogMessage = result.LogMessage
                    };
                }
                // Null or empty values are rejected, but whitespace-only strings pass.
                if (string.IsNullOrEmpty(supportLogsClient.EmailAddress))
                {
                    return new ClientStatusResult()
                    {
                        Success = false,
                        LogMessage = "Invalid Arguments!"
                    };
                }
                if (string.IsNullOrEmpty(supportLogsClient.ClientId))
                {
                    return new ClientStatusResult()
                    {
                        Success = false,
                        LogMessage = "Invalid Arguments!"
                    };
                }

                var helper = new WRTempDataHelper();
                // The record expires seven days from the current UTC time, and it is written
                // before the script is started.
                helper.Insert("supportLogs", supportLogsClient.ClientId, supportLogsClient.EmailAddress, DateTime.UtcNow.AddDays(7), decimal.One);
                BelnetiaHelper.RunBelnetiaScriptNow(PridavexSystemAdmin.SystemAdminId, supportLogsClient.ClientId, ScriptId.WR_Win_Customer_Support_Diagnostics);

                // Success here reflects only that the insert and the script call returned without
                // throwing.
                return new ClientStatusResult()
                {
                    Success = true,
                    LogMessage = "Successfully scheduled an agent procedure to collect support diagnostics."
                };
            }
            catch (Exception ex)
            {
                Logger.Error($"An unexpected error occured while trying to collect Agent's data and logs. Error {ex}");
                // The caller receives a generic message and no stack trace; the full exception
                // goes only to the log.
                return new ClientStatusResult()
                {
                    Success = false,
                    LogMessage = "An unexpected error has occured!"
                };
            }
        }
    }
}
