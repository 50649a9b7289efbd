/*
 * Manages the service named "PRIVITECService" for the wrapper commands. Before each action it
 * checks the service's installed and running state through ServiceInstaller, then reports the
 * outcome as one JSON object on standard output. Every public method checks installation first,
 * checks the running state where it matters, performs its action and then prints. Install and
 * uninstall point Console.Out at TextWriter.Null while the library works and restore the saved
 * writer before printing. Return values are 0 for success and 1 for failure, except the two check
 * methods, which return 0 in every case and report state only through "result".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIVITEC.SNMP.Library;
using System;
using System.IO;

namespace PRIVITEC.SNMP.Wrapper
{
    class ServiceController
    {
        public static int CheckServiceInstalled()
        {
            // Both branches return 0, so the installed state is carried only by the boolean
            // "result". A caller must read the JSON, not the return value.
            if (ServiceInstaller.IsServiceInstalled("PRIVITECService"))
            {
                JObject retVal = new JObject();
                retVal.Add("result", true);
                Console.WriteLine(retVal.ToString());

                return 0;
            }
            else
            {
                JObject retVal = new JObject();
                retVal.Add("result", false);
                Console.WriteLine(retVal.ToString());

                return 0;
            }
        }

        public static int CheckServiceRunning()
        {
            // A missing service also gives result false, but adds an "err" code, which is how a
            // caller tells "not running" apart from "not installed". The return value is 0 in all
            // three cases.
            if (ServiceInstaller.IsServiceInstalled("PRIVITECService"))
            {
                if (ServiceInstaller.IsServiceRunning("PRIVITECService"))
                {
                    JObject retVal = new JObject();
                    retVal.Add("result", true);
                    Console.WriteLine(retVal.ToString());

                    return 0;
                }
                else
                {
                    JObject retVal = new JObject();
                    retVal.Add("result", false);
                    Console.WriteLine(retVal.ToString());

                    return 0;
                }
            }
            else
            {

                JObject retVal = new JObject();

                retVal.Add("result", false);
                retVal.Add("err", "ERROR_SERVICE_NOT_INSTALLED");

                Console.WriteLine(retVal.ToString());

                return 0;
            }
        }

        /// <summary>
        /// Returns 1 when the service already exists or the install call fails. It returns 0 once
        /// the install succeeds, even if the stop that follows it does not.
        /// </summary>
        public static int InstallService()
        {
            // check if the service is already installed
            if(ServiceInstaller.IsServiceInstalled("PRIVITECService"))
            {
                JObject retVal = new JObject();

                retVal.Add("result", false);
                retVal.Add("err", "ERROR_SERVICE_ALREADY_INSTALLED");

                Console.WriteLine(retVal.ToString());

                return 1;
            }

            // deactivate stdout for the child process
            // so the wrapper routine json isn't clobbered
            var stdout = Console.Out;
            // The previous writer was saved in stdout just above. Each branch below restores it
            // before its WriteLine, because otherwise the JSON reply would also go to
            // TextWriter.Null.
            Console.SetOut(TextWriter.Null);

            // install the service, by providing the service location
            if (ServiceInstaller.InstallService(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECService.exe", null))
            {
                // stop the service after the install
                if (ServiceInstaller.StopService("PRIVITECService", 60 * 1000))
                {
                    // reactivate stdout for the main logic
                    Console.SetOut(stdout);

                    // create the returnJSON
                    JObject retVal = new JObject();

                    // The install is followed by a stop call with a wait value of 60 * 1000, so a
                    // fully successful run leaves the service installed but not running.
                    retVal.Add("result", true);
                    retVal.Add("response", "RESPONSE_SERVICE_INSTALLED");
                    
                    Console.WriteLine(retVal.ToString());

                    return 0;
                }
                else
                {
                    // reactivate stdout for the main logic
                    Console.SetOut(stdout);

                    // create the returnJSON
                    JObject retVal = new JObject();

                    retVal.Add("result", true);
                    // This is reached when the stop after installing returns false. The install
                    // itself succeeded, so "result" stays true and only the response code differs.
                    retVal.Add("response", "RESPONSE_SERVICE_INSTALLED_BUT_NOT_STARTED");

                    Console.WriteLine(retVal.ToString());

                    return 0;
                }

                
            }
            else
            {
                // reactivate stdout for the main logic
                Console.SetOut(stdout);

                // create the returnJSON for the fail
                JObject retVal = new JObject();

                retVal.Add("result", false);
                retVal.Add("err", "ERROR_UNKNOWN_ERROR");

                Console.WriteLine(retVal.ToString());
                return 1;
            }
        }
        
        /// <summary>
        /// Returns 1 when the service is not installed or the uninstall call returns false, and 0
        /// otherwise.
        /// </summary>
        public static int UninstallService()
        {
            // check if the service is installed
            // this is needed for ServiceInstaller.UninstallService to work properly
            if (ServiceInstaller.IsServiceInstalled("PRIVITECService"))
            {
                // deactivate stdout for the child process
                // so the wrapper routine json isn't clobbered
                var stdout = Console.Out;
                // Output is muted only inside the installed branch, so the not-installed reply at
                // the end writes through the original Console.Out without any restore.
                Console.SetOut(TextWriter.Null);

                // check if the service is running
                if (ServiceInstaller.IsServiceRunning("PRIVITECService"))
                {
                    // stop the service - this is needed by ServiceInstaller
                    ServiceInstaller.StopService("PRIVITECService", 60 * 1000);
                }

                // uninstall the service
                if (ServiceInstaller.UninstallService(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECService.exe", null))
                {
                    // reactivate stdout for the main logic
                    Console.SetOut(stdout);

                    // create the returnJSON
                    JObject retVal = new JObject();

                    // Uninstall success is reported from the uninstall call alone. The result of
                    // the earlier stop call is not checked, so it does not affect this reply.
                    retVal.Add("result", true);
                    retVal.Add("response", "RESPONSE_SERVICE_UNINSTALLED");



                    Console.WriteLine(retVal.ToString());

                    return 0;
                }
                else
                {
                    // reactivate stdout for the main logic
                    Console.SetOut(stdout);

                    // create the returnJSON for the fail
                    JObject retVal = new JObject();

                    retVal.Add("result", false);
                    retVal.Add("err", "ERROR_UNKNOWN_ERROR");

                    Console.WriteLine(retVal.ToString());
                    return 1;
                }
            }
            else
            {
                // create the returnJSON for the fail
                JObject retVal = new JObject();

                // Console.Out was never replaced on this path, so the reply is written directly.
                retVal.Add("result", false);
                retVal.Add("err", "ERROR_SERVICE_NOT_INSTALLED");

                Console.WriteLine(retVal.ToString());
                return 1;
            }
            
        }

        /// <summary>
        /// A service that is already running is refused with ERROR_SERVICE_ALREADY_RUNNING and
        /// return 1 rather than treated as success. The start call gets the same 60 * 1000 wait
        /// value used for stopping.
        /// </summary>
        public static int StartService()
        {
            // check if the service is installed
            if(ServiceInstaller.IsServiceInstalled("PRIVITECService"))
            {
                // check if the service is running
                if (ServiceInstaller.IsServiceRunning("PRIVITECService"))
                {
                    // Unlike InstallService and UninstallService, this method does not redirect
                    // Console.Out around the library calls.
                    JObject retVal = new JObject();

                    retVal.Add("result", false);
                    retVal.Add("err", "ERROR_SERVICE_ALREADY_RUNNING");

                    Console.WriteLine(retVal.ToString());

                    return 1;
                }
                else
                {
                    // attempt to start the service
                    if(ServiceInstaller.StartService("PRIVITECService", 60 * 1000))
                    {
                        JObject retVal = new JObject();

                        retVal.Add("result", true);
                        retVal.Add("response", "RESPONSE_SERVICE_STARTED");

                        Console.WriteLine(retVal.ToString());

                        return 0;
                    }
                    else
                    {
                        // A false return from the start call maps to the generic
                        // ERROR_UNKNOWN_ERROR, because no more detailed reason is available at
                        // this level.
                        JObject retVal = new JObject();

                        retVal.Add("result", false);
                        retVal.Add("err", "ERROR_UNKNOWN_ERROR");

                        Console.WriteLine(retVal.ToString());

                        return 1;
                    }
                }

            }
            else
            {
                JObject retVal = new JObject();

                retVal.Add("result", false);
                retVal.Add("err", "ERROR_SERVICE_NOT_INSTALLED");

                Console.WriteLine(retVal.ToString());

                return 1;
            }
        }

        /// <summary>
        /// Mirrors StartService. A service that is installed but not running is reported as
        /// ERROR_SERVICE_NOT_RUNNING with return 1, not as an already-stopped success.
        /// </summary>
        public static int StopService()
        {
            // check if the service is installed
            if (ServiceInstaller.IsServiceInstalled("PRIVITECService"))
            {
                // check if the service is running
                if (ServiceInstaller.IsServiceRunning("PRIVITECService"))
                {
                    // attemp to stop the service
                    if (ServiceInstaller.StopService("PRIVITECService", 60 * 1000))
                    {
                        JObject retVal = new JObject();

                        retVal.Add("result", true);
                        retVal.Add("response", "RESPONSE_SERVICE_STOPPED");

                        Console.WriteLine(retVal.ToString());

                        return 0;
                    }
                    else
                    {
                        JObject retVal = new JObject();

                        retVal.Add("result", false);
                        retVal.Add("err", "ERROR_UNKNOWN_ERROR");

                        Console.WriteLine(retVal.ToString());

                        return 1;
                    }

                }
                else
                {
                    JObject retVal = new JObject();

                    retVal.Add("result", false);
                    retVal.Add("err", "ERROR_SERVICE_NOT_RUNNING");

                    Console.WriteLine(retVal.ToString());

                    return 1;
                }
            }
            else
            {
                // Error codes across this class are fixed strings under "err", so callers compare
                // that text rather than the method's numeric return.
                JObject retVal = new JObject();

                retVal.Add("result", false);
                retVal.Add("err", "ERROR_SERVICE_NOT_INSTALLED");

                Console.WriteLine(retVal.ToString());

                return 1;
            }
        }

    }
}
