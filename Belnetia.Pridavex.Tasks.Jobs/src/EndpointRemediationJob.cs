/*
 * Quartz job that blocks the scheduler thread until three remediation passes, each started with
 * Task.Run, have all ended. Each pass is wrapped by its own method that logs start, finish or
 * failure and swallows its exception, so one failing pass neither stops the others nor makes
 * Task.WaitAll throw.
 */
using NLog;
using System;
using System.Threading.Tasks;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    using global::Belnetia.Pridavex.Data;
    using global::Belnetia.Pridavex.Data.Helpers;
    using global::Belnetia.Pridavex.Model;
    using Quartz;

    /// <summary>
    /// Runs the three remediation passes of BelnetiaHelper side by side on each trigger. All three
    /// share the one helper instance held in _belnetiaHelper.
    /// </summary>
    public class EndpointRemediationJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created with the job instance and used by all three passes at once, so the helper's
        /// remediation methods are entered concurrently from separate threads.
        /// </summary>
        private BelnetiaHelper _belnetiaHelper = new BelnetiaHelper();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started Endpoint Remediation Task...");

                // WaitAll returns only after all three tasks end; since each wrapper catches
                // everything, a failed pass still lets the finish line below be logged.
                Task.WaitAll(
                    Task.Run(() => Execute_InstallingRemediationTask()),
                    Task.Run(() => Execute_UninstallingRemediationTask()),
                    Task.Run(() => Execute_EndpointApiErrorRemediationTask()));

                Logger.Info("Finished Endpoint Remediation Task...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Endpoint Remediation Task; Error: [{0}]", ex.Message);
                return Task.FromResult(0);
            }
        }

        /// <summary>
        /// Wrapper for the installing pass; failures are logged with the exception object, keeping
        /// the stack trace, and are not rethrown.
        /// </summary>
        private void Execute_InstallingRemediationTask()
        {
            try
            {
                Logger.Info("Started Endpoint Installing Remediation Task...");

                _belnetiaHelper.ProcessInstallingRemediationTask();

                Logger.Info("Finished Endpoint Installing Remediation Task...");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Endpoint Installing Remediation Task; Error: [{0}]", ex.Message);
            }
        }

        private void Execute_UninstallingRemediationTask()
        {
            try
            {
                Logger.Info("Started Endpoint Uninstalling Remediation Task...");

                _belnetiaHelper.ProcessUninstallingRemediationTask();

                Logger.Info("Finished Endpoint Uninstalling Remediation Task...");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Endpoint Uninstalling Remediation Task; Error: [{0}]", ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as the other two wrappers, applied to the API error pass.
        /// </summary>
        private void Execute_EndpointApiErrorRemediationTask()
        {
            try
            {
                Logger.Info("Started Endpoint API Error Remediation Task...");

                _belnetiaHelper.ProcessEndpointApiErrorRemediationTask();

                Logger.Info("Finished Endpoint API Error Remediation Task...");
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed Endpoint API Error Remediation Task; Error: [{0}]", ex.Message);
            }
        }
    }    
}
