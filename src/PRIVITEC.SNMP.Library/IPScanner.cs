/*
 * Scans the local subnet for SNMP devices and prints a JSON report to the console. IPScan takes
 * this machine's IPv4 address, keeps everything up to its last dot, and starts one thread per host
 * from .1 to .253. Each thread walks that host's system-description subtree and, on a reply, adds
 * the cleaned text to one shared JObject under a lock. After a fixed ten-second sleep, IPScan
 * prints what has been collected with result true, or result false with an error code if setup
 * throws. It returns 0 either way.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Threading;

namespace PRIVITEC.SNMP.Library
{
    public class IPScanner
    {
        public static int IPScan() //send data from server to IP list
        {
            try
            {
                string subnetPrefix;
                subnetPrefix = NetworkInterfaceWorker.GetIPAddress();
                // Only the last octet is replaced, whatever the real subnet mask is. A failure in
                // GetIPAddress lands in the catch below.
                subnetPrefix = subnetPrefix.Substring(0, subnetPrefix.LastIndexOf('.')) + ".";
                JObject scannedIPList = new JObject();
                for (int i = 1; i < 254; i++)
                {
                    // The for-loop variable i is shared by all iterations. Copying it gives each
                    // delegate its own host number, so threads do not read a later value.
                    int host = i;
                    Thread t = new Thread(delegate () {
                        GetSNMPModelName(subnetPrefix + host.ToString(), scannedIPList);
                    });
                    t.Start();
                }
                // The threads are never joined. This sleep matches the 10000 ms SNMP timeout per
                // host, and any reply arriving afterwards is not in the printed report.
                Thread.Sleep(10000);

                JObject ipScanResult = new JObject();

                ipScanResult.Add("result", true);
                ipScanResult.Add("scannedIpList", scannedIPList);

                Console.WriteLine(ipScanResult.ToString());
                return 0;
            }
            catch
            {
                JObject ipScanResult = new JObject();

                ipScanResult.Add("result", false);
                ipScanResult.Add("err", "UNKNOWN_ERROR");

                Console.WriteLine(ipScanResult.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 only when the walk throws something other than a timeout; a timeout yields ""
        /// and the host is skipped. Example trace: 'STRING: "Model X; rev 2"|' is cut from index 9
        /// to 'Model X; rev 2"|', then at the semicolon to 'Model X'. Without a semicolon, the
        /// trailing '"|' is removed instead.
        /// </summary>
        private static int GetSNMPModelName(string targetIP, JObject scannedIPList)
        {
            try
            {
                string id = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.1.1", 10000);
                try
                {
                    if (id != "")
                    {
                        if(id.StartsWith("STRING: "))
                        {
                            id = id.Substring(id.IndexOf(": \"") + 3, id.Length - id.IndexOf(": ") - 3);   // STRING: "return value"|
                        }

                        if (id.IndexOf(';') != -1)
                        {
                            id = id.Substring(0, id.IndexOf(';'));
                        }

                        if (id.EndsWith("\"|"))
                        {
                            id = id.Substring(0, id.Length - 2);
                        }
                        // JObject is not safe for concurrent writes from the scan threads. A
                        // duplicate key makes Add throw, and the inner catch drops that entry.
                        lock (scannedIPList)
                        {
                            scannedIPList.Add(targetIP, id);
                        }
                    }
                }catch { }
                return 0;
            }catch
            {
                return 1;
            }
        }
    }
}
