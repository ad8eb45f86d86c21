/*
 * Wraps a ServiceController for one service so callers can start or stop it and learn, as a bool,
 * whether it reached the target state within 60 seconds. A static lookup reports whether a service
 * name is installed, which Program checks before building a handler.
 */
using System;
using System.Linq;
using System.ServiceProcess;


namespace GARDETOR.Setup.ServiceControler
{
    public class ServiceHandler
    {
        private ServiceController _sc;
        /// <summary>
        /// Limit for WaitForStatus; when it elapses WaitForStatus throws, and the catch turns that
        /// into false.
        /// </summary>
        private readonly TimeSpan _timeOut = new TimeSpan(0, 0, 60);

        public ServiceHandler(String serviceName)
            : base()
        {
            _sc = new ServiceController(serviceName);
        }

        /// <summary>
        /// 启动服务
        /// </summary>
        public bool Start()
        {
            try
            {
                //确保服务运行状态为Running  
                if (_sc.Status != ServiceControllerStatus.Running)
                {
                    // A start already pending is not repeated; control falls to the final check,
                    // which returns false until the service is Running.
                    if (_sc.Status != ServiceControllerStatus.StartPending)
                    {
                        _sc.Start();
                        _sc.WaitForStatus(ServiceControllerStatus.Running, _timeOut);
                        if (_sc.Status == ServiceControllerStatus.Running)
                        {
                            return true;
                        }
                    }
                }

                return (_sc.Status == ServiceControllerStatus.Running);
            }
            catch (Exception)
            {
                // Any failure, including a timeout or an unknown service name, is reported as
                // false rather than thrown.
                return false;
            }
        }

        public bool Stop()
        {
            try
            {
                //确保服务运行状态为Stopped
                if (_sc.Status != ServiceControllerStatus.Stopped)
                {
                    // Mirrors Start: a pending stop is left alone and reported as false.
                    if (_sc.Status != ServiceControllerStatus.StopPending)
                    {
                        _sc.Stop();
                        _sc.WaitForStatus(ServiceControllerStatus.Stopped, _timeOut);
                        if (_sc.Status == ServiceControllerStatus.Stopped)
                        {
                            return true;
                        }
                    }
                }

                return (_sc.Status == ServiceControllerStatus.Stopped);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DoesServiceExist(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            // Matches ServiceName exactly and case-sensitively, so a display name that differs
            // from it does not match.
            var service = services.FirstOrDefault(s => s.ServiceName == serviceName);
            return service != null;
        }
    }
}
