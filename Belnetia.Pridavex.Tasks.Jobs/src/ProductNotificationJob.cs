/*
 * Quartz job that, on each trigger, creates a fresh ProductNotificationHelper and calls
 * GetProductNotifications with the argument 1, between two debug log lines. Any exception is
 * logged with only its message and swallowed, so Execute always returns a completed task.
 */
using NLog;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data;
using Belnetia.Pridavex.Data.Helpers;

namespace Belnetia.Pridavex.Tasks.Jobs
{
    public class ProductNotificationJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
				Logger.Debug("[{0}]: Started Product Notification Task...", MethodBase.GetCurrentMethod().Name);

				var helper = new ProductNotificationHelper();
				helper.GetProductNotifications(1);

				Logger.Debug("[{0}]: Finished Product Notification Task...", MethodBase.GetCurrentMethod().Name);

				return Task.FromResult(0);
			}
            catch (Exception ex)
            {
				Logger.Error("[{0}]: Failed Product Notification Task.... Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
				return Task.FromResult(0);
			}
        }
    }
}
