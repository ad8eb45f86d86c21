/*
 * Quartz job that, on each trigger, runs the API status task of a fresh BelnetiaApiHelper
 * synchronously on the scheduler thread. Any exception is logged with its message and swallowed,
 * so Execute always returns an already completed task.
 */
using System;
using System.Reflection;
using NLog;
using Quartz;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data.Helpers;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    public class ApiClientStatusJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                new BelnetiaApiHelper().ProcessBelnetiaUnityApiStatusTask();

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed to Execute Run Api Client Status. Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);

                return Task.FromResult(0);
            }
        }
    }
}
