/*
 * Wraps one IJob, turns an interval description into a Quartz job detail and trigger, and hands
 * both to SchedulerSingleton. In Schedule(XmlNode), GetJobInterval reads jobs/<type name>/interval
 * beneath the given node and GetJobGroup reads jobs/<type name>/group. The interval type then
 * selects a minute, hour, daily, weekly cron or one-shot trigger. The obsolete Schedule() and its
 * helpers read the same paths from the file named by _schedulerMapFileFullName. The job key and
 * the trigger key are both built from the job type's short name, inside the resolved group.
 */
namespace Belnetia.RMM.QScheduler.Model
{
	using System;
	using System.IO;
	using System.Xml;

	using Belnetia.RMM.QScheduler.Core;

	using Quartz;

	public class Task : ITask
	{
		/// <summary>
		/// This file is read only by the obsolete members GetJobGroup(string) and
		/// GetJobHourlyInterval; the XmlNode path never uses it.
		/// </summary>
		private readonly string _schedulerMapFileFullName;

		private readonly IJob _job;
		/// <summary>
		/// JobBuilder receives only this type, so the scheduler creates the instances it runs, and
		/// _job itself is not passed on.
		/// </summary>
		private readonly Type _jobType;

		private IJobDetail _jobDetails;
		private ITrigger _trigger;

		/// <summary>
		/// The result starts as type "skip", so a job with no interval entry is built but never
		/// registered. For example, &lt;interval type="h"&gt;6&lt;/interval&gt; gives type "h" and
		/// value 6.
		/// </summary>
		public static JobInterval GetJobInterval(XmlNode xmlNode, string name)
		{
			var jobInterval = new JobInterval
			{
				value = 12,
				type = "skip"  // if not found in the scheduler map skip it as we don't want multiple default schedules here.
			};
			var intervalValue = "1";
			// The path is relative to xmlNode, so for an Assembly node it looks under
			// Assembly/jobs/<name>/interval, where name is Type.Name without its namespace.
			XmlNode intervalNode = xmlNode.SelectSingleNode(string.Format("jobs/{0}/interval", name));
			if (intervalNode != null)
			{
				// Attributes are read only when at least one exists. With no attributes the type
				// stays "skip" even if a number is given, and with attributes but no type
				// attribute the type becomes "", which leads to the hourly default branch.
				if (intervalNode.Attributes != null && intervalNode.Attributes.Count > 0)
				{
					DateTime? at = null;
					jobInterval.type = GetAttributeValue(intervalNode, "type");

					string atString = GetAttributeValue(intervalNode, "at");
					if (!string.IsNullOrEmpty(atString) && DateTime.TryParse(atString, out DateTime intervalAt))
					{
						at = intervalAt;
					}

					string dayString = GetAttributeValue(intervalNode, "day");
					if (!string.IsNullOrEmpty(dayString) && Enum.TryParse(dayString, out DayOfWeek day))
					{
						jobInterval.day = day;
					}

					if (jobInterval.type == "w")
					{
						if (!at.HasValue)
						{
							// DateTime.Parse gives today's date at 02:00; the weekly trigger uses
							// only its Hour and Minute.
							at = DateTime.Parse("02:00");
						}
						jobInterval.at = at.Value;
					}
				}

				intervalValue = intervalNode.InnerText;
			}

			// TryParse always assigns its out value, so the 12 above never survives: a missing
			// node gives 1 and non-numeric text gives 0.
			int.TryParse(intervalValue, out jobInterval.value);
			return jobInterval;
		}

		public Task(IJob job)
		{
			_job = job;
			_jobType = job.GetType();
			_schedulerMapFileFullName = string.Empty;
		}
 
		/// <summary>
		/// Uses the same trigger choice as Schedule(XmlNode) but has no weekly case, so "w" falls
		/// through to the hourly default.
		/// </summary>
		[Obsolete]
		public void Schedule()
		{
			JobInterval interval = new JobInterval();
			try
			{
				string jobGroup = GetJobGroup(_jobType.Name);
				string triggerKey = $"{_jobType.Name}Trigger";

				interval = GetJobHourlyInterval(_jobType.Name);
				_jobDetails = JobBuilder.Create(_jobType)
					.WithIdentity(_jobType.Name, jobGroup)
					.Build();

				switch (interval.type)
				{
					case "d" :
						_trigger = TriggerBuilder.Create()
							.WithIdentity(triggerKey, jobGroup)
							.WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever())
							.StartNow()
							.Build();
						break;

					case "m" :
						_trigger = TriggerBuilder.Create()
							.WithIdentity(triggerKey, jobGroup)
							.WithSimpleSchedule(x =>
								x.WithIntervalInMinutes(interval.value)
									.RepeatForever())
							.StartNow()
							.Build();
						break;

					case "h" :
						_trigger = TriggerBuilder.Create()
							.WithIdentity(triggerKey, jobGroup)
							.WithSimpleSchedule(x =>
								x.WithIntervalInHours(interval.value)
									.RepeatForever())
							.StartNow()
							.Build();
						break;

					case "once" :
						_trigger = TriggerBuilder.Create()
							.WithIdentity(triggerKey, jobGroup)
							.WithSimpleSchedule(x => x.WithRepeatCount(0))
							.StartNow()
							.Build();
						break;

					default :
						_trigger = TriggerBuilder.Create()
							.WithIdentity(triggerKey, jobGroup)
							.WithSimpleSchedule(x =>
								x.WithIntervalInHours(interval.value)
									.RepeatForever())
							.StartNow()
							.Build();
						break;
				}

				if (interval.type != "skip")
				{
					SchedulerSingleton.Instance.Schedule(_jobDetails, _trigger);
				}
			}
			catch (Exception e)
			{
				throw new Exception($"Failed while trying to schedule the following job: {_jobType}. Interval values are {interval.type}-{interval.value}; Exception Message: {e.Message}.", e);
			}
		}

		/// <summary>
		/// Decoding and scheduling are in separate try blocks, so a parse failure gets its own
		/// message and interval is certainly assigned before the second catch reports it.
		/// </summary>
		public void Schedule(XmlNode xmlNode)
		{
			JobInterval interval;
			try
			{
				interval = GetJobInterval(xmlNode, _jobType.Name);
			}
			catch (Exception e)
			{
				throw new Exception($"Failed while trying to decode the following job: {_jobType}. Xml Node: {xmlNode}; Exception Message: {e.Message}.", e);
			}

			try
			{
				// Falls back to "DefaultGroup" when the map gives no group or an empty one.
				string jobGroup = GetJobGroup(xmlNode, _jobType.Name);
				string triggerKey = $"{_jobType.Name}Trigger";

				_jobDetails = JobBuilder.Create(_jobType)
					.WithIdentity(_jobType.Name, jobGroup)
					.Build();

				switch (interval.type)
				{
					// Repeats every value minutes with no end, first firing now.
					case "m" :
						_trigger = TriggerBuilder.Create().WithIdentity(triggerKey, jobGroup).WithSimpleSchedule(x => x.WithIntervalInMinutes(interval.value).RepeatForever()).StartNow().Build();
						break;

					case "h" :
						_trigger = TriggerBuilder.Create().WithIdentity(triggerKey, jobGroup).WithSimpleSchedule(x => x.WithIntervalInHours(interval.value).RepeatForever()).StartNow().Build();
						break;

					// Daily here means every 24 hours counted from now, not at a fixed time of
					// day, and value is ignored.
					case "d" :
						_trigger = TriggerBuilder.Create().WithIdentity(triggerKey, jobGroup).WithSimpleSchedule(x => x.WithIntervalInHours(24).RepeatForever()).StartNow().Build();
						break;

					// Builds a cron trigger on interval.day at the hour and minute of interval.at;
					// after a missed firing it fires once right away and then keeps the weekly
					// schedule.
					case "w" :
						_trigger = TriggerBuilder.Create()
							.WithIdentity(triggerKey, jobGroup)
							.WithSchedule(CronScheduleBuilder
								.WeeklyOnDayAndHourAndMinute(
									interval.day,
									interval.at.Hour,
									interval.at.Minute
								).WithMisfireHandlingInstructionFireAndProceed()
							)
							.StartNow()
							.Build();
						break;

					// Fires once, right away, with no repeats.
					case "once" :
						_trigger = TriggerBuilder.Create().WithIdentity(triggerKey, jobGroup).WithSimpleSchedule(x => x.WithRepeatCount(0)).StartNow().Build();
						break;

					// Covers "skip", an empty type and any unknown code as every value hours; for
					// "skip" the trigger is built but not registered below.
					default :
						_trigger = TriggerBuilder.Create().WithIdentity(triggerKey, jobGroup).WithSimpleSchedule(x => x.WithIntervalInHours(interval.value).RepeatForever()).StartNow().Build();
						break;
				}

				if (interval.type != "skip")
				{
					SchedulerSingleton.Instance.Schedule(_jobDetails, _trigger);
				}
			}
			catch (Exception e)
			{
				throw new Exception($"Failed while trying to schedule the following job: {_jobType}. Interval values are {interval.type}-{interval.value}; Exception Message: {e.Message}.", e);
			}
		}

		private string GetJobGroup(string name)
		{
			string jobGroup = "DefaultGroup";
			using (var schedMapFile = new FileStream(_schedulerMapFileFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var schedulerMap = new XmlDocument();
				schedulerMap.Load(schedMapFile);

				XmlNode groupNode = schedulerMap.SelectSingleNode(string.Format("jobs/{0}/group", name));
				if (groupNode != null)
				{
					jobGroup = groupNode.InnerText;
				}
			}

			return !string.IsNullOrEmpty(jobGroup) ? jobGroup : "DefaultGroup";
		}

		private string GetJobGroup(XmlNode xmlNode, string name)
		{
			string jobGroup = "DefaultGroup";

			XmlNode groupNode = xmlNode.SelectSingleNode(string.Format("jobs/{0}/group", name));
			if (groupNode != null)
			{
				jobGroup = groupNode.InnerText;
			}

			return !string.IsNullOrEmpty(jobGroup) ? jobGroup : "DefaultGroup";
		}

		/// <summary>
		/// Returns an empty string when the attribute is absent; callers check node.Attributes for
		/// null before calling.
		/// </summary>
		private static string GetAttributeValue(XmlNode node, string attributeName)
		{
			string value = string.Empty;
			XmlAttribute attribute = node.Attributes[attributeName];

			if (attribute != null)
			{
				value = attribute.InnerText;
			}

			return value;
		}

		/// <summary>
		/// An older form of GetJobInterval that reads only the type attribute, so day and time are
		/// never set.
		/// </summary>
		[Obsolete]
		private JobInterval GetJobHourlyInterval(string name)
		{
			var jobInterval = new JobInterval
			{
				value = 12,
				type = "skip"  // if not found in the scheduler map skip it as we don't want multiple default schedules here.
			};
			var intervalValue = "1";

			using (var schedMapFile = new FileStream(_schedulerMapFileFullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var schedulerMap = new XmlDocument();
				schedulerMap.Load(schedMapFile);

				XmlNode intervalNode = schedulerMap.SelectSingleNode(string.Format("jobs/{0}/interval", name));
				if (intervalNode != null)
				{
					if (intervalNode.Attributes != null && intervalNode.Attributes.Count > 0)
					{
						jobInterval.type = intervalNode.Attributes["type"].InnerText;
					}

					intervalValue = intervalNode.InnerText;
				}
			}

			int.TryParse(intervalValue, out jobInterval.value);
			return jobInterval;
		}
	}
}
