/*
 * Quartz job that, on each trigger, runs ProductMetricsHelper's application metrics pass
 * synchronously between two debug log lines tagged with the method name. Any exception is logged
 * with only its message and swallowed, so the scheduler always receives a completed task.
 */
using NLog;
using Quartz;
using System;
using System.Reflection;
using System.Threading.Tasks;
using Belnetia.Pridavex.Data.Helpers;

namespace Belnetia.Pridavex.Tasks.Jobs
{
	public class ProductMetricsJob : IJob
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public Task Execute(IJobExecutionContext context)
		{
			try
			{
				Logger.Debug("[{0}]: Started Product Metrics Task...", MethodBase.GetCurrentMethod().Name);

				new ProductMetricsHelper().ProcessApplicationMetrics();
				
				Logger.Debug("[{0}]: Finished Product Metrics Task...", MethodBase.GetCurrentMethod().Name);

				return Task.FromResult(0);
			}
			catch (Exception ex)
			{
				Logger.Error("[{0}]: Failed Product Metrics Task.... Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
				return Task.FromResult(0);
			}
		}
	}
}
