/*
 * Quartz job that keeps the DuplicateMidEndpoints table in step with the MID collisions
 * MidHealthCheckHelper finds on this run. Every endpoint sharing a DeviceMID/InstanceMID pair is
 * added, and the cached id list read beforehand drives a final delete pass. Adds and deletes go
 * through DuplicateMidEndpointDataHelper one id at a time.
 */
using System;
using NLog;
using Quartz;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data.Helpers;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    using System.Collections.Generic;

    using Belnetia.Pridavex.Model;

    public class MidCollisionsHealthCheckJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();


        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Info("Started MID Collisions HealthCheck Task...");

                var helper = new DuplicateMidEndpointDataHelper();
                var midHealthCheckHelper = new MidHealthCheckHelper();

                // Find Duplicate Machine Ids
                List<DuplicateMachineId> listDuplicateMachineIds = midHealthCheckHelper.FindDuplicateMachineId();
                // A null list from FindDuplicateMachineId would throw here and end the run in the
                // outer catch.
                Logger.Info("Found {0} Machine Mids Duplicates...", listDuplicateMachineIds.Count);

                // With no collisions every cached entry is deleted here; the re-read below then
                // returns whatever is left and the loop over collisions does nothing.
                if (listDuplicateMachineIds.Count == 0)
                {
                    // Delete All DuplicateMidEndpoints data
                    var cachedDuplicateMidEndpointData = helper.GetAll(-1);
                    foreach (var endpointId in cachedDuplicateMidEndpointData)
                    {
                        helper.Delete(endpointId);
                    }
                }

                // This list starts as every cached id. Ids that are found again for any pair are
                // removed from it, so whatever remains is stale.
                var cachedEndpointsIds = helper.GetAll(-1);
                foreach (var item in listDuplicateMachineIds)
                {

                    // Find EndPoints with a given MIDs
                    var endpoints = midHealthCheckHelper.GetEndPointsFromMids(item.DeviceMID, item.InstanceMID, item.PartitionId);

                    Logger.Info("Found {0} EndPoints using the following Mids : {1}, {2}.", endpoints.Count, item.DeviceMID, item.InstanceMID);

                    // Add endpoint to DuplicateMidEndpoints table
                    foreach (var endpoint in endpoints)
                    {
                        try
                        {
                            // If Add throws, the id is not removed from the cached list, so an
                            // entry the table already held for it is deleted in the final pass.
                            helper.Add(endpoint.Id, endpoint.PartitionId);
                            // Example: cached {A, B, C} and one pair whose endpoints are A and D;
                            // A and D are added, the list shrinks to {B, C}, and B and C are
                            // deleted at the end.
                            cachedEndpointsIds.Remove(endpoint.Id);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex, "Failed to add {0} to duplicateMidEndpoints; error: {1}", endpoint.Id, ex);
                        }
                    }
                }

                // Remove endpoint from DuplicateMidEndpoints table
                foreach (var endpointId in cachedEndpointsIds)
                {
                    // Deletes entries that no longer share any MID pair.
                    helper.Delete(endpointId);
                }

                Logger.Info("Finished MID Collisions HealthCheck Task...");

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Failed MID Collisions HealthCheck Task; Error: [{0}]", ex);
                return Task.FromResult(0);
            }
        }
    }
}
