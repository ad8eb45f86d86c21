/*
 * A parsed schedule entry: a kind code, a count, a weekday and a time of day.
 */
namespace Belnetia.RMM.QScheduler.Model
{
	using System;

	public class JobInterval
	{
		public string type;
		public int value;
		public DayOfWeek day;
		public DateTime at;
	}
}
