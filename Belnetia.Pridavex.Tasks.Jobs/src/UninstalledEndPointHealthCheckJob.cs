/*
 * Quartz job that, on each trigger, runs BelnetiaHelper's uninstalled-endpoint health check
 * synchronously between two info log lines. An exception skips the finish line, is logged with the
 * exception object so the stack trace is kept, and is swallowed, leaving the scheduler a completed
 * task.
 */
using NLog;
using Quartz;
using System;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data;

namespace Belnetia.Pridavex.Tasks.Jobs
{
	public class UninstalledEndPointHealthCheckJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started Uninstalled EndPoint Health Check Task...");

                BelnetiaHelper belnetiaHelper = new BelnetiaHelper();
	            belnetiaHelper.ProcessUninstalledEndPointHealthCheck();

				Logger.Info("Finished Uninstalled EndPoint Health Check Task...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Uninstalled EndPoint Health Check Task; Error: [{0}]", ex.Message);

                return Task.FromResult(0);
            }
        }
    }
}
