/*
 * Tests for the scheduler's task layer. They cover reading a job's interval from an assembly's
 * jobs XML, refusing a second schedule of the same job, and loading a map file so that only mapped
 * jobs run. The three IJob classes report through static members, which the test can read without
 * holding the instances the scheduler runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Belnetia.RMM.QScheduler.Core;
using Quartz;
using Xunit;

using SchedTask = Belnetia.RMM.QScheduler.Model.Task;

namespace Backend.Tests.Scheduler
{
    public class OnceJob : IJob
    {
        /// <summary>
        /// Static and never reset, so once set it stays set for the rest of the test run.
        /// </summary>
        public static readonly ManualResetEventSlim Ran = new ManualResetEventSlim();
        public Task Execute(IJobExecutionContext context) { Ran.Set(); return Task.CompletedTask; }
    }

    public class UnmappedJob : IJob
    {
        /// <summary>
        /// Volatile because the job sets it on a scheduler thread while the test thread reads it.
        /// </summary>
        public static volatile bool Ran;
        public Task Execute(IJobExecutionContext context) { Ran = true; return Task.CompletedTask; }
    }

    public class TwiceJob : IJob
    {
        public Task Execute(IJobExecutionContext context) { return Task.CompletedTask; }
    }

    public class SchedulerTests
    {
        /// <summary>
        /// Wraps the given jobs markup in an Assemblies/Assembly node with a fixed Name and Path,
        /// which is the shape that GetJobInterval and Schedule take.
        /// </summary>
        private static XmlNode Assembly(string jobs)
        {
            var doc = new XmlDocument();
            doc.LoadXml($"<Assemblies><Assembly><Name>x.dll</Name><Path>bin</Path><jobs>{jobs}</jobs></Assembly></Assemblies>");
            return doc.SelectSingleNode("/Assemblies/Assembly");
        }

        /// <summary>
        /// A number that does not parse yields 0. An interval without a type attribute gives "skip"
        /// but keeps its number, and a missing job element gives "skip" with 1.
        /// </summary>
        [Theory]
        [InlineData("<J><interval type=\"m\">15</interval></J>", "m", 15)]
        [InlineData("<J><interval type=\"h\">6</interval></J>", "h", 6)]
        [InlineData("<J><interval type=\"d\">1</interval></J>", "d", 1)]
        [InlineData("<J><interval type=\"once\">0</interval></J>", "once", 0)]
        [InlineData("<J><interval type=\"m\">abc</interval></J>", "m", 0)]
        [InlineData("<J><interval>5</interval></J>", "skip", 5)]
        [InlineData("<Other><interval type=\"m\">5</interval></Other>", "skip", 1)]
        public void IntervalTypeAndValue(string jobs, string type, int value)
        {
            var interval = SchedTask.GetJobInterval(Assembly(jobs), "J");
            Assert.Equal(type, interval.type);
            Assert.Equal(value, interval.value);
        }

        [Fact]
        public void WeeklyIntervalTakesDayAndTimeOrDefaultsToTwo()
        {
            var weekly = SchedTask.GetJobInterval(Assembly("<J><interval type=\"w\" day=\"Monday\" at=\"04:30\">1</interval></J>"), "J");
            Assert.Equal(DayOfWeek.Monday, weekly.day);
            Assert.Equal(4, weekly.at.Hour);
            Assert.Equal(30, weekly.at.Minute);

            // A lowercase day name with no at attribute falls back to Sunday at hour 2.
            var fallback = SchedTask.GetJobInterval(Assembly("<J><interval type=\"w\" day=\"monday\">1</interval></J>"), "J");
            Assert.Equal(DayOfWeek.Sunday, fallback.day);
            Assert.Equal(2, fallback.at.Hour);
        }

        [Fact]
        public void SchedulingAJobWhoseIdentityExistsFails()
        {
            var node = Assembly("<TwiceJob><interval type=\"h\">12</interval></TwiceJob>");
            new SchedTask(new TwiceJob()).Schedule(node);
            // The second task carries the same job identity as the first, so Schedule throws, and
            // the message names the job type.
            Assert.Contains("TwiceJob", Assert.Throws<Exception>(() => new SchedTask(new TwiceJob()).Schedule(node)).Message);
        }

        [Fact]
        public void LoadSchedulesMappedJobsAndSkipsOthers()
        {
            // A fresh directory for each run keeps this map file apart from those of earlier runs.
            var dir = Path.Combine(Path.GetTempPath(), "sched" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "config"));
            var dll = typeof(OnceJob).Assembly.Location;
            // The map names this test assembly by file name and folder and maps only OnceJob, with
            // a once interval; UnmappedJob lives in the same assembly but is absent from the map.
            File.WriteAllText(Path.Combine(dir, "config", "schedulerMap_test.xml"),
                $"<Assemblies><Assembly><Name>{Path.GetFileName(dll)}</Name><Path>{Path.GetDirectoryName(dll)}</Path>" +
                "<jobs><OnceJob><interval type=\"once\">0</interval></OnceJob></jobs></Assembly></Assemblies>");

            new TasksLoader().Load(dir, "/");

            Assert.True(OnceJob.Ran.Wait(TimeSpan.FromSeconds(20)));
            // Gives the scheduler time to run UnmappedJob as well, had it been scheduled, before
            // the check.
            Thread.Sleep(500);
            Assert.False(UnmappedJob.Ran);
        }
    }
}
