/*
 * Quartz job that walks every partition, then every site in it, loading the site's endpoints
 * through EndpointManagementApiHelper and passing each one to
 * BelnetiaApiHelper.UpdateEndpointPolicy. A partition is skipped when the Unity API is off, its
 * GSM key is empty or it has no site list. All work runs in sequence on the scheduler thread; only
 * per-endpoint policy errors are caught locally, so an exception from a settings, site or
 * endpoint-loading call ends the whole run in the outer catch.
 */
using NLog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data.Helpers;
using Belnetia.Pridavex.Model.API;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    using Quartz;

    public class UpdateEndpointsFromConsoleJob : IJob
    {
        private const int DefaultPageNumber = 1;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started UpdateEndpointsFromConsoleJob...");

                var belnetiaApiHelper = new BelnetiaApiHelper();
                var settingsHelper = new SettingsHelper();
                var portalInfoHelper = new PortalInfoHelper();

                IList<decimal> partitionIdList = portalInfoHelper.GetPartitionIdList();
                // Only null returns early; an empty list runs no loop and logs the finish line.
                if (partitionIdList == null)
                {
                    Logger.Info("No partitions have been found...Finished UpdateEndpointsFromConsoleJob.");
                    return Task.FromResult(0);
                }

                foreach (var partitionId in partitionIdList)
                {
                    //Check if Api PSEUDO-Valid Credentials
                    if (!settingsHelper.IsUnityApiEnabled(partitionId))
                    {
                        // The continue skips only this partition; the rest are still processed.
                        Logger.Info("API is NOT Enabled for {0}...Finished UpdateEndpointsFromConsoleJob.", partitionId);
                        continue;
                    }

					Logger.Info("API is Enabled for {0}.", partitionId);

                    //Get GSM
					var gsmKey = settingsHelper.GetGsmKey(partitionId);
                    // A missing key skips the partition silently, with no log entry.
                    if (string.IsNullOrEmpty(gsmKey))
                    {
                        continue;
                    }

                    //Get Site List
					var siteList = portalInfoHelper.GetSiteIdList(partitionId);
                    // A null site list skips just this partition; an empty list runs no sites but
                    // still logs the partition's start and finish lines.
                    if (siteList == null)
                    {
                        Logger.Info("No Sites have been found...Finished UpdateEndpointsFromConsoleJob.");
                        continue;
                    }

					Logger.Debug("Started updating endpoints for all sites [{0}] of partition[{1}]", siteList.Count, partitionId);
                   
                    // One endpoint-loading helper per partition, shared by all its sites.
                    var belnetiaEndpointManagementApiHelper = new EndpointManagementApiHelper();
                    foreach (var siteId in siteList)
                    {
                        Logger.Info("Started loading endpoints for SiteId: {0}", siteId);

                        var stopWatch = new Stopwatch();
                        stopWatch.Start();

                        // A new list per site keeps the logged total from carrying over other
                        // sites' endpoints; the helper gets it by ref, so the count read afterward
                        // reflects whatever the call left in it.
                        IList<EndpointSummary> endpointList = new List<EndpointSummary>();
						belnetiaEndpointManagementApiHelper.GetEndpoints(ref endpointList, gsmKey, siteId, partitionId, DefaultPageNumber);
                        
                        stopWatch.Stop();
                        var ts = stopWatch.Elapsed;
                        // Formats as hours:minutes:seconds.hundredths; 65,437 ms gives
                        // "00:01:05.43" because 437 / 10 is 43 in integer math. Days are not
                        // shown.
                        var elapsedTime = $"{ts.Hours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds/10:00}";

                        Logger.Info("Finished loading endpoints for SiteId: {0}. Total Endpoints: {1}, Execution Time is: {2}", siteId, endpointList.Count, elapsedTime);

                        Logger.Info("Started updating endpoints for SiteId: {0}", siteId);
                        foreach (EndpointSummary endpoint in endpointList)
                        {
							// A failing endpoint is logged and skipped, so the rest of the
							// endpoints, sites and partitions are still processed.
							try
							{
								belnetiaApiHelper.UpdateEndpointPolicy(endpoint, partitionId);
							}
							catch (Exception ex)
							{
								Logger.Error(ex, "Failed to update the policy of endpoint {0} of partition[{1}]", endpoint.HostName, partitionId);
							}
                        }

                        Logger.Info("Finished updating endpoints for SiteId: {0}", siteId);
                    }

					Logger.Info("Finished updating endpoints for all sites [{0}] of partition[{1}]", siteList.Count, partitionId);
                }
                
                Logger.Info("Finished UpdateEndpointsFromConsoleJob...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed to Execute Run Api Client Status. Error: [{0}]", ex);
                return Task.FromResult(0);
            }
        }
    }
}
