/*
 * Quartz job whose run is a single call to BelnetiaHelper.ProcessInstallCheck on a helper created
 * for that run. Start and finish are logged at Debug level and failures at Error level.
 */
using NLog;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    /// <summary>
    /// Runs the helper's install check. The job completes successfully even when the check throws.
    /// </summary>
    public class ProcessInstallJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Debug("[{0}]: Started Process Installation Task...", MethodBase.GetCurrentMethod().Name);

                BelnetiaHelper belnetiaHelper = new BelnetiaHelper();
                // If this throws, the Finished line is skipped and the catch logs the message
                // instead. No JobExecutionException is raised, so Quartz is never asked to refire
                // the job.
                belnetiaHelper.ProcessInstallCheck();

                Logger.Debug("[{0}]: Finished Process Installation Task...", MethodBase.GetCurrentMethod().Name);

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed Process Installation  Task.... Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                return Task.FromResult(0);
            }
        }
    }
}
