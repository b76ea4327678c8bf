/*
 * Finds a Windows service by exact name among the installed services and starts or stops it,
 * waiting through pending states before acting. The name is fixed by the constructor, and each
 * call looks the service up again. A missing service makes PerformStart return false, while
 * PerformStop returns true and reports eNotInstalled.
 */
using System;
using System.ServiceProcess;

namespace DynoConfigurator
{
    // Class for starting and stopping a Windows service
    class clsServiceController : ServiceBase
    {
        /// <summary>
        /// This field has the same name as the inherited ServiceBase.ServiceName property, so code
        /// in this class reads the field, not the property.
        /// </summary>
        string ServiceName = "";
        public clsServiceController( string strTempServiceName)
        {
            ServiceName = strTempServiceName;
        }

        /// <summary>
        /// The match uses string ==, which is exact and case-sensitive. Any exception while listing
        /// services also gives false, so it looks the same as a service that is not installed.
        /// </summary>
        bool IsServiceInstalled(string strServiceName, ref ServiceController thisService)
        {
            try
            {
                ServiceController[] scServices;
                scServices = ServiceController.GetServices();
                int i;
                // Look for the service among those installed on this computer.
                for (i = 0; i < scServices.Length; i++)
                {
                    if (scServices[i].ServiceName == strServiceName)
                    {
                        thisService = scServices[i];
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The WaitForStatus calls here have no timeout and block until the state is reached. Start
        /// returns once the request is made, without waiting for Running. States not listed, such
        /// as Paused, return true without any action.
        /// </summary>
        public bool PerformStart()
        {

            try
            {
                ServiceController sc = null;
                if (IsServiceInstalled(ServiceName,ref sc) == false)
                {
                    return false;
                }

                switch (sc.Status)
                {

                    case ServiceControllerStatus.Stopped:
                        sc.Start();
                        break;
                    case ServiceControllerStatus.StopPending:
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                        sc.Start();
                        break;
                    case ServiceControllerStatus.StartPending:
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                        break;
                    case ServiceControllerStatus.Running:
                        break;
                }


                return true;
            }
            catch (Exception )
            {
                return false;
            }



        }

        /// <summary>
        /// Discards the status and message detail and returns only the overall result.
        /// </summary>
        public bool PerformStop()
        {
            string strMsg = "";
            ServiceTestStatus eState = ServiceTestStatus.eNone;
            return PerformStop(ref eState, ref strMsg);

        }

        /// <summary>
        /// Stop waits use a 30 s limit, and when it runs out WaitForStatus throws, which the catch
        /// reports as eServiceException. The StartPending case first waits for Running with no
        /// limit. A stopped service, and states not listed, also end as eSuccess.
        /// </summary>
        public bool PerformStop( ref ServiceTestStatus eState , ref string strMsg)
        {
            try
            {
                ServiceController sc = null;
                if(IsServiceInstalled(ServiceName,ref sc)==false)
                {
                        strMsg = "Service : " + ServiceName + " is not installed";
                        eState = ServiceTestStatus.eNotInstalled;
                        return true;
                }

                switch (sc.Status)
                {

                    case ServiceControllerStatus.Stopped:
                        strMsg = "Service : " + ServiceName + " is already stopped";
                        break;
                    case ServiceControllerStatus.StopPending:
                        
                        TimeSpan tout = new TimeSpan(0, 0, 30);
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, tout);
                        break;
                    case ServiceControllerStatus.StartPending:
                        TimeSpan tout1 = new TimeSpan(0, 0, 30);
                        sc.WaitForStatus(ServiceControllerStatus.Running);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, tout1);
                        break;
                    case ServiceControllerStatus.Running:
                        TimeSpan tout2 = new TimeSpan(0, 0, 30);
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, tout2);
                        break;
                }
                eState = ServiceTestStatus.eSuccess;
                return true;
            }
            catch (Exception ex)
            {
                eState = ServiceTestStatus.eServiceException;
                strMsg = ex.Message;
                return false;
            }

        }
    }
}
