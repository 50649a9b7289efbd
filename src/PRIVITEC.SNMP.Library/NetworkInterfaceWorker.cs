/*
 * Reports on the local network interfaces and checks a MAC address against a remote approval
 * service. GetIPAddress finds the IPv4 address used for outbound traffic, and IPScanner builds its
 * subnet from it. GetMacAddresses and GetNetworkDevices list adapters that are up and not
 * loopback, formatting MACs as colon-separated hex pairs; GetNetworkDevices adds names, speed and
 * IPv4 addresses as JSON. ValidateMacAddress checks the format locally, then posts the address
 * through HttpConnector.POSTSend and maps the JSON reply to a result/msg collection.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PRIVITEC.SNMP.Library
{
    public class NetworkInterfaceWorker
    {
        /// <summary>
        /// Connecting a UDP socket sends no packet. It only makes the OS pick a route and bind a
        /// local endpoint, and that endpoint's address is returned. This throws when no route to
        /// the fixed remote host exists.
        /// </summary>
        public static string GetIPAddress()
        {
            string localIP = "";

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, 0))
            {
                socket.Connect("8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                localIP = endPoint.Address.ToString();
            }

            return localIP;
        }

        public static List<string> GetMacAddresses()
        {
            List<string> macAddresses = new List<string>();

            // An adapter with no physical address gives an empty byte array, which becomes an
            // empty string in the list.
            foreach (byte[] macAddressValues in NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(nic => nic.GetPhysicalAddress().GetAddressBytes()).ToList())
            {
                string macAddress = "";
                foreach (byte value in macAddressValues)
                {
                    // Each byte becomes two uppercase hex digits plus a colon, e.g. 0x0A gives
                    // "0A:". The trailing colon is trimmed afterwards.
                    macAddress += value.ToString("X2") + ":";
                }
                macAddresses.Add(macAddress.TrimEnd(':'));
            }
            return macAddresses;
        }

        /// <summary>
        /// Only up Ethernet and Wi-Fi adapters are included, keyed "0", "1", and so on in the order
        /// found. Any exception replaces the whole result with {result:false}, discarding devices
        /// already gathered.
        /// </summary>
        public static JObject GetNetworkDevices()
        {
            JObject result = new JObject();
            try
            {
                var upNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback).ToList();

                JObject dataList = new JObject();
                for (int i = 0; i < upNetworkInterfaces.Count; i++)
                {
                    if (upNetworkInterfaces[i].NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                        upNetworkInterfaces[i].NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        JObject device = new JObject();

                        byte[] macAddressValues = upNetworkInterfaces[i].GetPhysicalAddress().GetAddressBytes();
                        string macAddress = "";
                        foreach (byte value in macAddressValues)
                        {
                            macAddress += value.ToString("X2") + ":";
                        }
                        // Unlike GetMacAddresses, an empty address makes this Substring(0, -1)
                        // throw, which sends the whole call to the catch.
                        device.Add("macAddress", macAddress.Substring(0, macAddress.Length - 1));
                        device.Add("connectionName", upNetworkInterfaces[i].Name);
                        device.Add("deviceName", upNetworkInterfaces[i].Description);
                        device.Add("operational", upNetworkInterfaces[i].OperationalStatus.ToString());
                        string connectionSpeed;
                        // Speed is in bits per second, and integer division truncates. For
                        // example, 2500000000 gives "2Gbps", 100000000 gives "100Mbps", and -1
                        // gives "0Mbps".
                        if(upNetworkInterfaces[i].Speed >= 1000000000)
                        {
                            connectionSpeed = (upNetworkInterfaces[i].Speed / 1000000000) + "Gbps";
                        }
                        else
                        {
                            connectionSpeed = (upNetworkInterfaces[i].Speed / 1000000) + "Mbps";
                        }
                        device.Add("speed", connectionSpeed);
                        device.Add("nicType", upNetworkInterfaces[i].NetworkInterfaceType.ToString());

                        JObject ipAddresses = new JObject();
                        for (int j = 0; j < upNetworkInterfaces[i].GetIPProperties().UnicastAddresses.Count; j++)
                        {
                            if (upNetworkInterfaces[i].GetIPProperties().UnicastAddresses[j].Address.AddressFamily
                                == AddressFamily.InterNetwork)
                            {
                                // The key is the current count, so only IPv4 addresses take
                                // indexes "0", "1", and so on, in order. IPv6 entries are skipped
                                // without using an index.
                                ipAddresses.Add(ipAddresses.Count + "", upNetworkInterfaces[i].GetIPProperties().UnicastAddresses[j].Address.ToString());
                            }
                        }
                        device.Add("ipAddresses", ipAddresses);
                        dataList.Add(dataList.Count + "", device);
                    }
                }
                result.Add("result", true);
                result.Add("data", dataList);
            }catch
            {
                result = new JObject();
                result.Add("result", false);
            }
            return result;
        }

        /// <summary>
        /// Returns result "true" only when the format matches, the server's "result" is not "true",
        /// and its reply has no waiting_for_approval key. Every other case returns result "false"
        /// with a msg code.
        /// </summary>
        public static NameValueCollection ValidateMacAddress(string macAddress)
        {
            NameValueCollection macValidateResult = new NameValueCollection();
            // The pattern is anchored only at the start and accepts either letter case. Any string
            // beginning with six colon-separated hex pairs matches.
            Regex macRegex = new Regex(@"^[0-9a-fA-F][0-9a-fA-F]:[0-9a-fA-F][0-9a-fA-F]:[0-9a-fA-F][0-9a-fA-F]:[0-9a-fA-F][0-9a-fA-F]:[0-9a-fA-F][0-9a-fA-F]:[0-9a-fA-F][0-9a-fA-F]");
            if (macRegex.IsMatch(macAddress))
            {
                NameValueCollection data = new NameValueCollection();
                data.Add("mac", macAddress);
                // Network and JSON parse exceptions are not caught here, so they reach the caller.
                JObject macApprovalResult = JObject.Parse(HttpConnector.POSTSend("https://manage.example/privitec/privitec_approval/checkDuplicateMAC.php", data)); // Mac Approval interface path
                // This check runs before the waiting_for_approval test. A reply carrying both
                // reports ERROR_NO_MAC_REGISTERED.
                if (macApprovalResult.GetValue("result").ToString() == "true")
                {
                    macValidateResult = new NameValueCollection();
                    macValidateResult.Add("result", "false");
                    macValidateResult.Add("msg", "ERROR_NO_MAC_REGISTERED");                    
                }
                else if(macApprovalResult.ContainsKey("waiting_for_approval"))
                {
                    macValidateResult = new NameValueCollection();
                    macValidateResult.Add("result", "false");
                    macValidateResult.Add("msg", "ERROR_MAC_WAITING_FOR_APPROVAL");
                }
                else
                {
                    macValidateResult = new NameValueCollection();
                    macValidateResult.Add("result", "true");
                }
            }
            else
            {
                macValidateResult = new NameValueCollection();
                macValidateResult.Add("result", "false");
                macValidateResult.Add("msg", "ERROR_MAC_REGEX_NOT_MATCHED");
            }

            return macValidateResult;
        }
    }
}
