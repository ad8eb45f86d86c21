/*
 * Lets a job wrapper register itself with the scheduler, optionally reading its settings from an
 * XML node.
 */
namespace Belnetia.RMM.QScheduler.Model
{
	using System.Xml;

	public interface ITask
	{
		void Schedule();
		void Schedule(XmlNode xmlNode);
	}
}
