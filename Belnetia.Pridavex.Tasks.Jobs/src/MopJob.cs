/*
 * Quartz job that calls MopHelper.MopClientsData with the fixed argument 1 on each trigger. It
 * reports completion to Quartz whether or not that call throws.
 */
using Pridavex.Belnetia.Data;
using NLog;
using Quartz;
using System;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data.Helpers;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    /// <summary>
    /// Cleans up client data for partition 1 only. No other partition is handled by this job.
    /// </summary>
    public class MopJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started Mop Job...");
                var mopHelper = new MopHelper();
                mopHelper.MopClientsData(1);
                Logger.Info("Finished Mop Job...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                // The whole exception is passed both as NLog's exception argument and as the {0}
                // value, so its full text also appears in the message.
                Logger.Error(ex, "Failed to Execute Mop Job; Error: {0}", ex);
                return Task.FromResult(0);
            }
        }
    }
}
