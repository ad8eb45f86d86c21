/*
 * Holds one process-wide Quartz scheduler with seven worker threads and an in-memory job store,
 * which is created and started on the first access to Instance. Schedule registers a job with its
 * trigger and blocks until that is done, while ShutDownScheduler and StartScheduler switch the
 * scheduler off and on.
 */
namespace Belnetia.RMM.QScheduler.Core
{
	using System.Collections.Specialized;
	using Quartz;
	using Quartz.Impl;

	public sealed class SchedulerSingleton
	{
		/// <summary>
		/// This field is volatile and is checked twice in Instance, so only one scheduler is built
		/// even when several threads access it for the first time at once.
		/// </summary>
		private static volatile SchedulerSingleton _instance;
		private static readonly object _syncRoot = new object();
		private readonly ISchedulerFactory _schedFact;
		private readonly IScheduler _scheduler;

		private SchedulerSingleton()
		{
			var properties = new NameValueCollection
			{
				["quartz.threadPool.threadCount"] = "7",
				["quartz.jobStore.type"] = "Quartz.Simpl.RAMJobStore, Quartz"
			};

			_schedFact = new StdSchedulerFactory(properties);

			_scheduler = _schedFact.GetScheduler().Result;
			_scheduler.Start();
		}

		public static SchedulerSingleton Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_syncRoot)
					{
						if (_instance == null)
						{
							_instance = new SchedulerSingleton();
						}
					}
				}
				return _instance;
			}
		}

		public void ShutDownScheduler()
		{
			if (_scheduler.IsStarted)
			{
				_scheduler.Shutdown();
			}
		}

		public void StartScheduler()
		{
			if (_scheduler.IsShutdown)
			{
				_scheduler.Start();
			}
		}

		public void Schedule(IJobDetail jobDetails, ITrigger trigger)
		{
			_scheduler.ScheduleJob(jobDetails, trigger).GetAwaiter().GetResult();
		}
	}
}
