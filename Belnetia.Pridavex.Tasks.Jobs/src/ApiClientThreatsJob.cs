namespace Belnetia.Pridavex.Tasks.Jobs
{
	using System;
	using System.Reflection;
	using System.Threading.Tasks;

	using NLog;

	using Quartz;

	using Belnetia.Pridavex.Data.Helpers;

	/// <summary>
	/// Implementation of the API client threat job.
	/// </summary>
	/// <seealso cref="Quartz.IJob" />
	public class ApiClientThreatsJob : IJob
	{
		/// <summary>
		/// The logger
		/// </summary>
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Called by the <see cref="T:Quartz.IScheduler" /> when a <see cref="T:Quartz.ITrigger" />
		/// fires that is associated with the <see cref="T:Quartz.IJob" />.
		/// </summary>
		/// <remarks>
		/// The implementation may wish to set a  result object on the
		/// JobExecutionContext before this method exits.  The result itself
		/// is meaningless to Quartz, but may be informative to
		/// <see cref="T:Quartz.IJobListener" />s or
		/// <see cref="T:Quartz.ITriggerListener" />s that are watching the job's
		/// execution.
		/// </remarks>
		/// <param name="context">The execution context.</param>
		/// <returns></returns>
		public Task Execute(
			IJobExecutionContext context)
		{
			// Only the exception message is logged, without the stack trace. The job still returns
			// a completed task.
			try
			{
				new BelnetiaApiHelper().ProcessBelnetiaUnityApiThreatTask();

				return Task.FromResult(0);
			}
			catch (Exception ex)
			{
				Logger.Error(
					"[{0}]: Failed to Execute Run Api Client Threats. Error: [{1}]", 
					MethodBase.GetCurrentMethod().Name, 
					ex.Message);

				return Task.FromResult(0);
			}
		}
	}
}
