/*
 * Drains the queue of pending belnetia alert jobs. Each job returned by AlertJobQueueHelper.GetAll
 * becomes an alert through AlertHelperEx.TryCreateBelnetiaAlert and is then deleted from the
 * queue. A job that throws is logged, stays queued and is skipped, and the loop moves on. Process
 * returns false only when fetching the jobs fails, and the finish message is logged on every path.
 */
using System;
using System.Threading;
using Hermes;
using Hermes.Core;
using Pridavex.Commons.DataAccess.ADO;
using Pridavex.Commons.Utility.Paths;
using Pridavex.Plugins.TelsaTia.Helpers;
using Pridavex.Plugins.TelsaTia.Models;
using NLog;
using Belnetia.Pridavex.Data.Helpers;


namespace Pridavex.Plugins.TelsaTia
{
    /// <summary>
    /// Summary description for BelnetiaAlertsConsumer
    /// </summary>
    public class BelnetiaAlertsConsumer : TransactionGenericBase
    {
        private static readonly ILogger Logger = NLoggerFactory.LoggerInstance(typeof(BelnetiaAlertsConsumer).FullName);
        

        public override bool Process()
        {
            Logger.Info("Started BelnetiaAlertsConsumer...");
            try
            {
                var alertHelper = new AlertJobQueueHelper();
                var jobs = alertHelper.GetAll();

                Logger.Info("Found {0} alert jobs.", jobs.Count);

                var alertHelperEx = new AlertHelperEx(null);
                foreach (var job in jobs)
                {
                    try
                    {
                        alertHelperEx.TryCreateBelnetiaAlert(job.PartitionId, job.AlertId, job.AgentGuid, false, job.TemplateParameters, true);
                        // Delete runs only after a successful create. A job whose create throws is
                        // never deleted, and the three-second pause is also skipped for it.
                        alertHelper.Delete(job.Id);

                        /* Pause between alerts so that queued alerts are not all created at once. */
                        Thread.Sleep(3000);

                    }
                    catch (Exception e)
                    {
                        Logger.Error("Failed to create alert for {0}; Error: {1}", job.AgentGuid, e);
                    }

                }
                return true;

            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to consume alert jobs; Error: {0}", e);
                return false;
            }
            finally
            {
                Logger.Info("Finished BelnetiaAlertsConsumer...");
            }
        }

    }
}
