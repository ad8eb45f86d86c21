/*
 * Quartz job that builds a fresh BelnetiaHelper on each run and hands the whole check to
 * ProcessEndpointHealthCheck. Apart from the static NLog logger, the job keeps no state, so runs
 * share nothing else.
 */
namespace Belnetia.Pridavex.Tasks.Jobs
{
    using System;
    using System.Reflection;
    using System.Threading.Tasks;

    using global::Belnetia.Pridavex.Data;

    using NLog;

    using Quartz;

    /// <summary>
    /// Runs the helper's endpoint health check once per trigger. Exceptions are logged and then
    /// swallowed.
    /// </summary>
    public class EndpointStatushHealthCheckJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                // MethodBase.GetCurrentMethod().Name evaluates to "Execute" here, which tags the
                // line. NLog writes these Debug lines only when the Debug level is enabled for
                // this logger.
                Logger.Debug("[{0}]: Started Endpoint Health Check Task...", MethodBase.GetCurrentMethod().Name);

                BelnetiaHelper belnetiaHelper = new BelnetiaHelper();
                belnetiaHelper.ProcessEndpointHealthCheck();

                Logger.Debug("[{0}]: Finished Endpoint Health Check Task...", MethodBase.GetCurrentMethod().Name);

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                // Only ex.Message is written, without the stack trace or inner exceptions. The
                // completed task returned next means Quartz records the run as finished normally.
                Logger.Error("[{0}]: Failed Endpoint Health Check Task.... Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                return Task.FromResult(0);
            }
        }
    }
}
