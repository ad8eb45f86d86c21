// Stand-in for Windows' service control manager as seen through System.ServiceProcess.ServiceController
// (Mono's throws NotImplementedException). Each service is one file named after it in the folder that
// BELNETIA_SERVICES names; the file holds its status (Running, Stopped, StartPending, StopPending).
// A service exists when its file exists.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private static string Folder => Environment.GetEnvironmentVariable("BELNETIA_SERVICES") ?? "services";

        private string FilePath => Path.Combine(Folder, ServiceName);

        public ServiceControllerStatus Status =>
            (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(FilePath).Trim());

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(Folder)) return new ServiceController[0];
            return Directory.GetFiles(Folder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= until) throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            if (!File.Exists(FilePath)) throw new InvalidOperationException("Service " + ServiceName + " was not found.");
            File.WriteAllText(FilePath, status + Environment.NewLine);
        }
    }
}
