using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PRIVITEC.SNMP.Library
{
    /// <summary>
    /// Wraps ServiceController and AssemblyInstaller. Most methods turn failures into false instead
    /// of throwing.
    /// </summary>
    public class ServiceInstaller
    {
        /// <summary>
        /// Check service is installed.
        /// </summary>
        /// <param name="serviceName">Service to check if installed.</param>
        /// <returns>true if installed, else false</returns>
        public static bool IsServiceInstalled(string serviceName)
        {
            // get list of Windows services
            ServiceController[] services = ServiceController.GetServices();

            // check if service is installed
            foreach (ServiceController service in services)
            {
                // Matches the service name, not the display name, with a case-sensitive
                // comparison.
                if (service.ServiceName == serviceName)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check service is running.
        /// </summary>
        /// <param name="serviceName">Service to check if running.</param>
        /// <returns>true if running, else false</returns>
        public static bool IsServiceRunning(string serviceName)
        {
            try
            {
                // Match the name to the actual name of the service using your services window.
                ServiceController sc = new ServiceController(serviceName);

                // Every other state, StartPending included, reports false. A missing service also
                // reports false through the catch.
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// To self install service.
        /// </summary>
        /// <param name="serviceFileName">Service exe file path.</param>
        /// <param name="argumentArray">Argument you want to this service.</param>
        /// <returns>true if successed, else false</returns>
        public static bool InstallService(string serviceFileName, string[] argumentArray = null)
        {
            try
            {
                // UseNewContext gives the install its own fresh InstallContext. Commit runs only
                // after Install has returned without an exception.
                var assemblyInstaller = new AssemblyInstaller(serviceFileName, argumentArray)
                {
                    UseNewContext = true
                };
                assemblyInstaller.Install(null);
                assemblyInstaller.Commit(null);
                return true;
            }catch{
                return false;
            }
        }

        /// <summary>
        /// To self unintsall service.
        /// </summary>
        /// <param name="serviceFileName">Service exe file path.</param>
        /// <param name="argumentArray">Argument you want to this service.</param>
        /// <returns>true if successed, else false</returns>
        public static bool UninstallService(string serviceFileName, string[] argumentArray = null)
        {
            try
            {
                var assemblyInstaller = new AssemblyInstaller(serviceFileName, argumentArray)
                {
                    UseNewContext = true
                };
                assemblyInstaller.Uninstall(null);
                return true;
            }catch {
                return false;
            }
        }

        /// <summary>
        /// Start a service.
        /// </summary>
        /// <param name="serviceName">Service name to start.</param>
        /// <param name="timeout">Timeout millisecond. recommend 30000</param>
        /// <returns>true if successed, else false</returns>
        public static bool StartService(string serviceName, int timeout)
        {
            ServiceController sc = new ServiceController(serviceName);
            try
            {
                TimeSpan timeoutTimeSpan = TimeSpan.FromMilliseconds(timeout);
                // Start throws if the service is already running, so this returns false in that
                // case. A timeout also returns false, even though the service may still reach
                // Running afterwards.
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeoutTimeSpan);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stop a service.
        /// </summary>
        /// <param name="serviceName">Service name to start.</param>
        /// <param name="timeout">Timeout millisecond. recommend 30000</param>
        /// <returns>true if successed, else false</returns>
        public static bool StopService(string serviceName, int timeout)
        {
            ServiceController sc = new ServiceController(serviceName);
            try
            {
                TimeSpan timeoutTimeSpan = TimeSpan.FromMilliseconds(timeout);
                // Stop throws if the service is not running. On a timeout the service may still
                // stop later, but false is returned.
                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeoutTimeSpan);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
