/*
 * Tests for the service controller, run against a folder of plain files in which each file is
 * named after a service and holds its status. The BELNETIA_SERVICES variable points the code at
 * that folder. The command-line entry point is reached by reflection because Program.Main is not
 * public.
 */
using System;
using System.IO;
using System.Reflection;

using GARDETOR.Setup.ServiceControler;
using Xunit;

namespace Backend.Tests.ServiceControl
{
    public class ServiceControlTests
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "services" + Guid.NewGuid().ToString("N"));

        public ServiceControlTests()
        {
            Directory.CreateDirectory(_dir);
            // The variable is process-wide, and each test instance sets it to its own new folder.
            Environment.SetEnvironmentVariable("BELNETIA_SERVICES", _dir);
        }

        private void Set(string name, string status) => File.WriteAllText(Path.Combine(_dir, name), status);

        private string Get(string name) => File.ReadAllText(Path.Combine(_dir, name)).Trim();

        private static void Main(params string[] args) =>
            typeof(ServiceHandler).Assembly.GetType("GARDETOR.Setup.ServiceControler.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });

        [Fact]
        public void MainStopsNamedServicesThatExistAndSkipsOthers()
        {
            Set("a", "Running");
            Set("b", "Running");
            Set("d", "Running");

            // With no list of names, stop changes nothing.
            Main("stop");
            Assert.Equal("Running", Get("a"));

            // Names come as one comma-separated argument. A name with no file is skipped and no
            // file is created for it, and a service that is not listed keeps its status.
            Main("stop", "a,missing,b");
            Assert.Equal("Stopped", Get("a"));
            Assert.Equal("Stopped", Get("b"));
            Assert.Equal("Running", Get("d"));
            Assert.False(File.Exists(Path.Combine(_dir, "missing")));
        }

        /// <summary>
        /// Starting a running service or stopping a stopped one succeeds without a change, while a
        /// pending status makes the call return false and stay as it was.
        /// </summary>
        [Theory]
        [InlineData("start", "Running", true, "Running")]
        [InlineData("start", "Stopped", true, "Running")]
        [InlineData("start", "StartPending", false, "StartPending")]
        [InlineData("stop", "Running", true, "Stopped")]
        [InlineData("stop", "Stopped", true, "Stopped")]
        [InlineData("stop", "StopPending", false, "StopPending")]
        public void StartAndStopReachTheStatusOrLeaveAPendingOne(string op, string before, bool result, string after)
        {
            Set("svc", before);
            var handler = new ServiceHandler("svc");

            Assert.Equal(result, op == "start" ? handler.Start() : handler.Stop());
            Assert.Equal(after, Get("svc"));
        }
    }
}
