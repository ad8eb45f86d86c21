namespace Belnetia.RMM.QScheduler.Start
{
	using System.Threading;

	using Belnetia.RMM.Common.Paths;
	using Belnetia.RMM.QScheduler.Core;

	/// <summary>
	/// The scheduler service's start: loads every scheduler map of the install and keeps the
	/// scheduler running until the process is stopped.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			new TasksLoader().Load(PathHelper.GetCommonDirectory(), PathHelper.GetBelnetiaRootPath());
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
