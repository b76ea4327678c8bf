using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace MiriTor.Service
{
    /// <summary>
    /// Finds, starts and stops an installed service through the service control manager. Start and
    /// stop throw when the service does not reach the wanted state in time.
    /// </summary>
    public static class ServiceUtilities
    {
        /// <summary>
        /// Finds the service by name. A service manager that cannot be asked (Mono has none) counts
        /// as "not installed".
        /// </summary>
        public static bool FindInstalledService(string name, ref ServiceController svc)
        {
            try
            {
                foreach (ServiceController sc in ServiceController.GetServices())
                {
                    if (string.Equals(sc.ServiceName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        svc = sc;
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static void StartServiceCtl(ServiceController svc, double secondsToWait, EventLog log)
        {
            if (svc.Status != ServiceControllerStatus.Running)
            {
                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(secondsToWait));
            }
            if (log != null)
                log.WriteEntry("Service " + svc.ServiceName + " started");
        }

        public static void StopServiceCtl(ServiceController svc, double secondsToWait, EventLog log)
        {
            if (svc.Status != ServiceControllerStatus.Stopped)
            {
                svc.Stop();
                svc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(secondsToWait));
            }
            if (log != null)
                log.WriteEntry("Service " + svc.ServiceName + " stopped");
        }
    }
}
