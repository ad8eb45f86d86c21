/*
 * Quartz job that, on each trigger, runs BelnetiaHelper's auto-install routine synchronously
 * between two debug log lines. An exception skips the finish line, is logged with only its message
 * (no stack trace) and is swallowed, so the scheduler always gets a completed task.
 */
using System;
using System.Reflection;
using Belnetia.Pridavex.Data;
using NLog;
using Quartz;
using System.Threading.Tasks;

namespace Belnetia.Pridavex.Tasks.Jobs
{
	public class AutoInstallJob : IJob
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                Logger.Debug("[{0}]: Started Auto-Installation Task...", MethodBase.GetCurrentMethod().Name);

                // Built per run, so no helper state carries over between triggers.
                BelnetiaHelper belnetiaHelper = new BelnetiaHelper();
                belnetiaHelper.AutoInstallBelnetia();

                Logger.Debug("[{0}]: Finished Auto-Installation Task...", MethodBase.GetCurrentMethod().Name);

                return Task.FromResult(0);
            }
            catch (Exception ex)
            {
                Logger.Error("[{0}]: Failed Auto-AutoInstallation Task.... Error: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message );
                return Task.FromResult(0);
            }
        }
    }
}
