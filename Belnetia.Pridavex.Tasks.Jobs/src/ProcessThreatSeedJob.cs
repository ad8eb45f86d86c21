/*
 * Quartz job that creates a BelnetiaHelper and calls ProcessInitialThreatSeed on each trigger. The
 * static logger is the only thing kept between runs.
 */
using System;
using System.Reflection;
using Belnetia.Pridavex.Data;
using NLog;
using Quartz;
using System.Threading.Tasks;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    /// <summary>
    /// Seeds the initial threat data through the helper. Errors are logged by message only.
    /// </summary>
    public class ProcessThreatSeedJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Debug("[{0}]: Started Process Threat Seed Task...", MethodBase.GetCurrentMethod().Name);

                BelnetiaHelper belnetiaHelper = new BelnetiaHelper();
                // This call runs synchronously on the scheduler's worker thread. The
                // Task.FromResult returned afterwards is already complete, so Quartz sees the job
                // end only once the seed call returns.
                belnetiaHelper.ProcessInitialThreatSeed();

                Logger.Debug("[{0}]: Finished Process ThreatSeed Task...", MethodBase.GetCurrentMethod().Name);

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                // The catch also returns a completed task, so a failed seed shows up only in this
                // Error line.
                Logger.Error("[{0}]: Failed Process Threat Seed Task.... Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                return Task.FromResult(0);
            }
        }
    }
}
