/*
 * Reads the first command-line argument as a command name, passes control to the matching library
 * or wrapper routine, and prints a single JSON object to standard output for the calling process
 * to parse. The replies built in this file always carry a boolean "result". Failures add an error
 * code string, and successes may add data such as the version. A missing or unknown command is
 * answered here without calling any other routine.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PRIVITEC.SNMP.Library;
using System;
using System.Linq;
using System.Text;

namespace PRIVITEC.SNMP.Wrapper
{
    class Program
    {
        static void Main(string[] args)
        {
            // UTF-8 is set before anything is printed, so the JSON text the caller reads has the
            // same encoding whatever the console code page is.
            Console.OutputEncoding = Encoding.UTF8;

            if(args.Length == 0)
            {
                // With no arguments the error text goes under the key "msg". The invalid-command
                // reply further down uses "err", so a caller looking for errors has to check both
                // keys.
                JObject retVal = new JObject();
                retVal.Add("result", false);
                retVal.Add("msg", "ERROR_NO_COMMAND");

                Console.WriteLine(retVal.ToString());

                return;
            }

            //-----------------------------------------


            switch (args[0])
            {
                // Matching is exact and case-sensitive. Every case returns, so only a command name
                // that none of them matches falls through to the default error after the switch.
                case "ipscan":
                    IPScanner.IPScan();
                    return;
                case "install_service":
                    ServiceController.InstallService();
                    return;
                case "uninstall_service":
                    ServiceController.UninstallService();
                    return;
                case "start_service":
                    ServiceController.StartService();
                    return;
                case "stop_service":
                    ServiceController.StopService();
                    return;
                case "check_service_installed":
                    ServiceController.CheckServiceInstalled();
                    return;
                case "check_service_running":
                    ServiceController.CheckServiceRunning();
                    return;
                case "get_current_version":
                    // The int returned by GetCurrentVersion is discarded, and Main is void, so the
                    // process exit code does not reflect it.
                    GetCurrentVersion();
                    return;
                case "get_network_devices":
                    // This case prints the returned value itself, while the other cases leave the
                    // output to the routine they call.
                    Console.WriteLine(NetworkInterfaceWorker.GetNetworkDevices());
                    return;
                case "gather_test":
                    Gatherer.GatherTestJSON();
                    return;
                case "diagnose_device":
                    // A missing second argument is passed as an empty string, so "diagnose_device"
                    // on its own does not fail on args[1].
                    DiagnoseWalker.Walk((args.Count() >= 2) ? args[1] : "");
                    return;

                
                case "dev_test":
                    Gatherer.DevTest();
                    return;
            }

            //----------------------------------------

            JObject DefaultRetVal = new JObject();
            // This is reached only when args[0] matched none of the cases above.
            DefaultRetVal.Add("result", false);
            DefaultRetVal.Add("err", "ERROR_INVALID_COMMAND");

            Console.WriteLine(DefaultRetVal.ToString());

        }


        // Get the current PRIVITEC version

        // Possible return codes
        //  0 - Success
        //  1 - Failure


        static int GetCurrentVersion()
        {

            // try to read the current version
            // if this fails, return an error
            try
            {
                // read the current version from the version control module
                string CurrentVersion = VersionControl.GetCurrentVersion();

                // create the ret val
                JObject retVal = new JObject();
                // If the version lookup or anything else in the try block throws, the bare catch
                // below still writes exactly one JSON object, so the caller never gets unparsed
                // exception text.
                retVal.Add("result", true);
                retVal.Add("version", CurrentVersion);

                // return the value and exit the function
                Console.WriteLine(retVal.ToString());
                return 0;
            }
            catch
            {
                // failed to read the version, return an error
                JObject retVal = new JObject();
                retVal.Add("result", false);
                retVal.Add("err", "ERROR_UNKNOWN_ERROR");

                // return the value and exit the function
                Console.WriteLine(retVal.ToString());
                return 1;
            }            
        }



    }
}
