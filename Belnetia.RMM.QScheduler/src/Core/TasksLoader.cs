/*
 * Finds every schedulerMap_*.xml in the config subfolder of configDirPath and loads each assembly
 * listed under /Assemblies/Assembly, relative to rootPath. It makes one instance of each type
 * there that implements IJob and has a public parameterless constructor. Each instance is wrapped
 * in a Task, scheduled against its Assembly node and kept in _runningTasks.
 */
namespace Belnetia.RMM.QScheduler.Core
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Xml;

	using Belnetia.RMM.QScheduler.Model;

	using Quartz;

	public class TasksLoader
	{
		private readonly List<ITask> _runningTasks = new List<ITask>();

		public void Load(string configDirPath, string rootPath)
		{
			foreach (var schedMapFile in Directory.GetFiles(Path.Combine(configDirPath, "config"), "schedulerMap_*.xml"))
			{
				if (File.Exists(schedMapFile))
				{
					var schedulerMap = new XmlDocument();
					schedulerMap.Load(schedMapFile);

					var assemblyNodes = schedulerMap.SelectNodes("/Assemblies/Assembly");

					if (assemblyNodes != null)
					{
						foreach (XmlNode assemblyNode in assemblyNodes)
						{
							if (!assemblyNode.HasChildNodes)
							{
								continue;
							}

							var childNodes = assemblyNode.ChildNodes;
							// Child order matters here: the first child is the assembly file name
							// and the second is its folder under rootPath.
							var assemblyName = childNodes[0].InnerText;
							var assemblyPath = childNodes[1].InnerText;

							var jobs = Assembly.LoadFrom(Path.Combine(rootPath, assemblyPath, assemblyName))
								.GetTypes()
								.Where(t => t.GetInterfaces().Contains(typeof(IJob)) && t.GetConstructor(Type.EmptyTypes) != null)
								.Select(t => Activator.CreateInstance(t) as IJob);

							foreach (var job in jobs)
							{
								ITask task = new Task(job);

								task.Schedule(assemblyNode);
								_runningTasks.Add(task);
							}
						}
					}
				}
			}

			// StartScheduler acts only when the scheduler reports that it is shut down, because
			// the singleton starts itself when it is created.
			SchedulerSingleton.Instance.StartScheduler();
		}
	}
}
