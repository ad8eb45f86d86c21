/*
 * Quartz job that runs three cleanup stored procedures through ADOGateway, one after another in a
 * fixed order. Each call goes through RunProcedure, which logs and swallows its own failure, so a
 * failing procedure does not stop the ones after it.
 */
using System;
using Pridavex.Commons.DataAccess.ADO;
using NLog;
using Quartz;
using System.Threading.Tasks;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    internal class PeriodicDbCleanupJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Debug("Started PeriodicDbCleanupJob Task...");

                RunProcedure("belnetia.DeleteOlder_LastAlerts");
				RunProcedure("belnetia.DeleteOlder_MonitorAlerts");
				RunProcedure("belnetia.DeleteStale_ConfigLogs");

                Logger.Debug("Finished PeriodicDbCleanupJob Task...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed SetProductInfoJob Task.... Error: [{0}]", ex);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Runs one procedure by name with no parameters; failures are logged with the exception
        /// and procedure name and never rethrown.
        /// </summary>
        private void RunProcedure(string procName)
        {
            try
            {
                Logger.Debug("Started PeriodicDbCleanupJob Stored Procedure: [" + procName + "]");
                ADOGateway.ExecuteNonQuerySProc(procName );
                Logger.Debug("Ended PeriodicDbCleanupJob Stored Procedure: [" + procName + "]");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed PeriodDbCleanupJob Task.... Stored Procedure: [{0}]; Error: [{1}]", procName, ex.Message);
            }
        }
    }
}
