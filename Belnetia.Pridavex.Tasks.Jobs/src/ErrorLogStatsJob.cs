/*
 * Quartz job that, for each partition listed by PortalInfoHelper, looks up that partition's server
 * GUID and runs an ErrorLogStatsJobHelper built for it. Partitions are processed in order on the
 * scheduler thread, and an exception in any of them is caught once at the top, so the remaining
 * partitions are skipped until the next trigger.
 */
using Pridavex.Belnetia.Data;
using NLog;
using Quartz;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data.Helpers;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    public class ErrorLogStatsJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly PortalInfoHelper _portalInfoHelper;

        public ErrorLogStatsJob()
        {
            _portalInfoHelper = new PortalInfoHelper();
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Calling ErrorLogStats Job...");

                var partitionIds = _portalInfoHelper.GetPartitionIdList();
                // Only null ends early; an empty list just skips the loop and logs the finish
                // line.
                if (partitionIds == null)
                {
                    Logger.Info("No partitions have been found...Finished BelnetiaSitesHealthCheck.");
                    return Task.CompletedTask;
                }

                foreach (var partitionId in partitionIds)
                {
                    // Invariant culture keeps the text independent of the server's regional
                    // settings.
                    var partitionIdText = Convert.ToString(partitionId, CultureInfo.InvariantCulture);
                    var pridavexDatabase = new PridavexDatabase();
                    var pridavexServerGuid = pridavexDatabase.GetPridavexServerInfo(partitionIdText).KServerGuid;

                    var errorLogStatsJobHelper = new ErrorLogStatsJobHelper(pridavexServerGuid);
                    errorLogStatsJobHelper.Execute();
                }

                Logger.Info("Finished ErrorLogStats Job...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to Execute ErrorLogStats Job; Error: {0}", ex);
                return Task.FromResult(0);
            }
        }
    }
}
