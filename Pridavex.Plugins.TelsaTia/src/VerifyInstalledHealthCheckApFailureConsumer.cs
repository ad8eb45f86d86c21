/*
 * Consumer for the AP failure case of the installed health check. It only logs its start and
 * finish, changes no data, and always returns true.
 */
using System.Data.Common;
using Hermes;
using Hermes.Core;
using NLog;

namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for VerifyInstalledHealthCheckApFailureConsumer
    /// </summary>
    public class VerifyInstalledHealthCheckApFailureConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(VerifyInstalledHealthCheckApFailureConsumer).FullName);
        
        public override bool Process()
        {
            Logger.Info("Started VerifyInstalledHealthCheckAPFailureConsumer...");
            Logger.Info("Finished VerifyInstalledHealthCheckAPFailureConsumer...");
            return true;
        }      
    }
}
