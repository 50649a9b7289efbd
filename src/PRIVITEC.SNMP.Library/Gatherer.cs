/*
 * Gathers SNMP data from the devices assigned to this agent and posts it to a remote agent server.
 * GetTargetList fetches target IP and callback URL pairs for the agent's MAC address. For each
 * target, GatherTarget checks that SNMP answers, walks a fixed set of OIDs and posts them. The
 * server's reply lists extra OIDs, and GatherTarget queries them and posts again with the results
 * in the etc field. Gather runs each target on its own thread, while GatherTestJSON runs targets
 * one after another and prints a single JSON object keyed by target index.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PRIVITEC.SNMP.Library
{
    public class Gatherer
    {
        /// <summary>
        /// Reads the address from the DevTestIPAddress setting and prints SnmpConnector.GetSN's
        /// result and its length; it prints exceptions instead of rethrowing them.
        /// </summary>
        public static void DevTest()
        {
            try
            {
                string result = SnmpConnector.GetSN(new PRIVITECAgentSettings().Get("DevTestIPAddress"));
                Console.WriteLine(result);
                Console.WriteLine(result.Length);
            }
            catch(Exception e)
            {
                Console.WriteLine("This is error");
                Console.WriteLine(e.ToString());
            }

        }
        
        /// <summary>
        /// Starts one thread per target and returns 0 at once without joining them, so the return
        /// value does not reflect gathering results. Exceptions from GetTargetList are not caught
        /// here.
        /// </summary>
        public static int Gather(string agentMacAddress, string agentIPAddress, System.Diagnostics.EventLog eventLog)
        {
            eventLog.WriteEntry("Acquiring target list...");
            List<string[]> targetIPs = GetTargetList(agentMacAddress);
            eventLog.WriteEntry("Target list acquired.");

            foreach (string[] target in targetIPs)
            {
                eventLog.WriteEntry("Gather for " + target[1] + "started.");
                // target[0] is the device IP and target[1] the callback URL, as built by
                // GetTargetList; each foreach iteration's target is captured separately.
                Thread t = new Thread(() => { GatherTarget(target[0], target[1], agentMacAddress, agentIPAddress, "string"); });
                t.Start();

            }

            return 0;
        }

        /// <summary>
        /// Writes a single JSON object such as {"0": {...},"1": {...}}. Each GatherTarget call
        /// writes one "index": value entry, and this loop supplies the braces and commas.
        /// </summary>
        public static int GatherTestJSON()
        {
            PRIVITECAgentSettings privitecSettings = new PRIVITECAgentSettings();
            string agentMacAddress = privitecSettings.Get("MacAddress");
            string agentIPAddress = NetworkInterfaceWorker.GetIPAddress();

            List<string[]> targetIPs = GetTargetList(agentMacAddress);

            Console.Write("{");

            foreach (string[] target in targetIPs)
            {
                GatherTarget(target[0], target[1], agentMacAddress, agentIPAddress, "json", targetIPs.IndexOf(target));

                // 콤마를 붙일까 말까 고민하는 부분
                if(targetIPs.Count > (targetIPs.IndexOf(target)+ 1))
                {
                    Console.Write(",");
                }
            }

            Console.Write("}");

            return 0;
        }

        /// <summary>
        /// PRIVITEC 서버로부터 데이터를 받아오고 Walk한 결과를 송출합니다.
        /// </summary>
        /// <param name="targetIP">Gathering 할 대상의 IP Address입니다.</param>
        /// <param name="callbackURL">대상의 Call Back URL입니다.</param>
        /// <returns>실행 결과 exit code.</returns>
        private static int GatherTarget(string targetIP, string callbackURL, string agentMacAddress, string agentIPAddress, string resultType = "string", int index = 0)
        {
            try
            {
                // In json mode every branch writes exactly one "index": {...} fragment, which
                // keeps GatherTestJSON's output well formed. In string mode, progress lines
                // prefixed with [ip] go to the console.
                if(resultType == "string")
                {
                    Console.WriteLine("[" + targetIP + "] Gathering " + targetIP + "...");
                }

                NameValueCollection post = new NameValueCollection();
                // An empty probe result sends the device to the branch that posts an empty report.
                if (IsSNMPConnectionAvailable(targetIP) != "")
                {
                    // Keeps the first pipe-separated entry and adds the pipe back, so "A|B|"
                    // becomes "A|".
                    post["md3"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.25.3.2.1.3").Split('|')[0] + "|";
                    if (resultType == "string")
                    {
                        Console.WriteLine("[" + targetIP + "] Model ID: " + post["md3"]);
                    }
                    post["macdv"] = SnmpConnector.GetMAC(targetIP);
                    post["tcnt"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.10.2.1.4");
                    post["md1"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.1.1");
                    post["sn"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.5.1.1.17");
                    post["somo1"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.11.1.1.6");
                    post["somo2"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.11.1.1.8");
                    post["somo3"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.11.1.1.9");
                    post["error"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.18.1.1.8");
                    post["sensor"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.6");
                    post["monitor"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.16");
                    post["lamp"] = SnmpConnector.GetWalkOid(targetIP, "1.3.6.1.2.1.43.17.6.1");
                    post["etc"] = "";
                    post["macag"] = agentMacAddress;
                    // "30" followed by the current version left-padded with zeros to seven
                    // characters; version 1234 gives "300001234".
                    post["ver"] = "30" + VersionControl.GetCurrentVersion().PadLeft(7, '0');
                    post["inip"] = agentIPAddress;
                    post["code"] = "0";
                    post["targetip"] = targetIP;

                    string result;
                    string additionalOIDs = "";


                    // The three somo walks are joined with no separator.
                    post["somo"] = post["somo1"] + post["somo2"] + post["somo3"];

                    if (resultType == "string")
                    {
                        Console.WriteLine("[" + targetIP + "] Receiving MIB...");
                    }
                    // The first post sends the base data, and its response lists extra OIDs. The
                    // same collection is posted again later with etc filled in.
                    result = HttpConnector.POSTSend("https://agent-server.example/Agent/DataGathering", post);
                    if (resultType == "string")
                    {
                        Console.WriteLine(result);
                        Console.WriteLine("[" + targetIP + "] MIB Received.");
                    }

                    if (result.Length > 0)
                    {
                        // The last character is dropped before splitting, so
                        // "#1.2.3|!1.2.4|1.2.5|" yields three entries. A leading # means a single
                        // Get and ! means GetNext; any other entry is walked. The results are
                        // concatenated in order.
                        string[] additionalOIDsList = result.Substring(0, result.Length - 1).Split('|');
                        if (resultType == "string")
                        {
                            Console.WriteLine("[" + targetIP + "] Size Gathering...");
                        }
                        foreach (string oid in additionalOIDsList)
                        {
                            switch (oid.Substring(0, 1))
                            {
                                case "#":
                                    additionalOIDs += (SnmpConnector.Get(targetIP, oid.Substring(1, oid.Length - 1)));
                                    break;
                                case "!":
                                    additionalOIDs += (SnmpConnector.GetNext(targetIP, oid.Substring(1, oid.Length - 1)));
                                    break;
                                default:
                                    additionalOIDs += (SnmpConnector.GetWalkOid(targetIP, oid));
                                    break;
                            }
                        }
                    }
                    else
                    {
                        additionalOIDs = "";
                    }

                    post["etc"] = additionalOIDs;
                    if (resultType == "string")
                    {
                        Console.WriteLine("[" + targetIP + "] Size Gathered.");
                    }


                    HttpConnector.POSTSend("https://agent-server.example/Agent/DataGathering", post);
                    if (resultType == "string")
                    {
                        Console.WriteLine("[" + targetIP + "] Data Sent.");
                    }

                    // 실행 결과를 Json으로 출력할 때
                    if(resultType == "json")
                    {
                        JObject resultJson = new JObject();
                        resultJson.Add("result", true);
                        resultJson.Add("modelName", post["md3"]);
                        resultJson.Add("targetIPAddress", targetIP);
                        // An empty etc, whether because no OIDs were returned or because the
                        // queries yielded nothing, is flagged as UnanalyzedModel.
                        if(additionalOIDs == "")
                        {
                            resultJson.Add("UnanalyzedModel", true);
                        }
                        Console.Write("\""+index + "\": " + resultJson);
                    }

                }
                else
                {
                    // The unreachable device is still posted, with all data fields empty and only
                    // the agent, version and target fields filled.
                    if (resultType == "string")
                    {
                        Console.WriteLine("[" + targetIP + "]: Unable to connect device.");
                    }

                    post["macdv"] = "";
                    post["tcnt"] = "";
                    post["md1"] = "";
                    post["md3"] = "";
                    post["sn"] = "";
                    post["somo1"] = "";
                    post["somo2"] = "";
                    post["somo3"] = "";
                    post["error"] = "";
                    post["sensor"] = "";
                    post["monitor"] = "";
                    post["lamp"] = "";
                    post["etc"] = "";
                    post["macag"] = agentMacAddress;
                    post["ver"] = "30" + VersionControl.GetCurrentVersion().PadLeft(7, '0');
                    post["inip"] = agentIPAddress;
                    post["code"] = "0";
                    post["targetip"] = targetIP;
                    post["somo"] = "";

                    HttpConnector.POSTSend("https://agent-server.example/Agent/DataGathering", post);

                    if(resultType == "json")
                    {
                        JObject resultJson = new JObject();
                        resultJson.Add("result", false);
                        resultJson.Add("error", "ERROR_UNABLE_TO_CONNECT_DEVICE");
                        resultJson.Add("targetIPAddress", targetIP);

                        Console.Write("\"" + index + "\": " + resultJson);
                    }
                    return 0;
                }

                return 0;
            }
            catch(WebException e )
            {
                // Web errors, such as a failed post to the server, get
                // ERROR_UNABLE_TO_CONNECT_SERVER; all other exceptions fall to the next catch.
                if (resultType == "string")
                {
                    Console.WriteLine("[" + targetIP + "] Error occured while Gathering.");
                    Console.WriteLine("[" + targetIP + "] " + e.ToString());
                }

                // Reads the server's error body when an HTTP response exists. Connection-level
                // failures have no response and give "".
                string errorResponseBody = e.Response != null ? new StreamReader(e.Response.GetResponseStream()).ReadToEnd() : "";

                if (resultType == "json")
                {
                    JObject resultJson = new JObject();
                    resultJson.Add("result", false);
                    resultJson.Add("error", "ERROR_UNABLE_TO_CONNECT_SERVER");
                    resultJson.Add("targetIPAddress", targetIP);

                    Console.Write("\"" + index + "\": " + resultJson);
                }

                if (resultType == "string")
                {
                    Console.WriteLine(errorResponseBody);
                }
                
                // Failures return 1. Success and the unreachable-device case return 0.
                return 1;
            }
            catch(Exception e)
            {
                if (resultType == "string")
                {
                    Console.WriteLine("[" + targetIP + "] Error occured while Gathering.");
                    Console.WriteLine("[" + targetIP + "] " + e.ToString());
                }

                if (resultType == "json")
                {
                    JObject resultJson = new JObject();
                    resultJson.Add("result", false);
                    resultJson.Add("error", "ERROR_UNKNOWN_PROGRAM_ERROR");
                    resultJson.Add("targetIPAddress", targetIP);
                    resultJson.Add("errorDetail", e.ToString());

                    Console.Write("\"" + index + "\": " + resultJson);
                }

                return 1;
            }
        }

        /// <summary>
        /// PRIVITEC 서버로부터 IP Address 목록을 받아옵니다.
        /// </summary>
        /// <returns>
        /// 서버로부터 받아온 IP Address 목록.
        /// 각 목록은 동적으로 크기가 변경되는 배열에 static Size인 String형 array입니다. array[0]은 대상 IP Address, array[1]은 대상 Call Back URL입니다.
        /// </returns>
        private static List<string[]> GetTargetList(string agentMacAddress)
        {
            // Posts the agent MAC with fixed com_code and sol_ver values and expects a JSON array
            // of objects with target_ip and callback_url. The literal response null yields an
            // empty list. Malformed or incomplete JSON throws to the caller.
            List<string[]> list = new List<string[]>();

            NameValueCollection post = new NameValueCollection();
            post["com_code"] = "0";
            post["ag_mac"] = agentMacAddress;
            post["sol_ver"] = "45";
            // Escaped quotes (\") are turned into plain quotes before parsing.
            string result = HttpConnector.POSTSend("https://agent-server.example/Agent/GetTargetIpList", post).Replace("\\\"", "\"");

            if (result != "null")
            {
                dynamic jsonParsed = JsonConvert.DeserializeObject(result);
                foreach (dynamic item in jsonParsed)
                {
                    string[] oneTarget = { item["target_ip"].ToString(), item["callback_url"].ToString() };
                    list.Add(oneTarget);
                }
            }

            return list;

        }

        /// <summary>
        /// Returns the first pipe-separated entry plus a pipe, or "" when the walk yields nothing
        /// or throws. GatherTarget only checks for emptiness and repeats the same walk for md3.
        /// </summary>
        private static string IsSNMPConnectionAvailable(string ipAddress)
        {
            string result = "";

            try
            {
                string parsedWalkOIDResult = SnmpConnector.GetWalkOid(ipAddress, "1.3.6.1.2.1.25.3.2.1.3");
                if (parsedWalkOIDResult != "")
                {
                    result = parsedWalkOIDResult.Split('|')[0] + "|";
                }
                else
                {
                    result = "";
                }
            }
            catch
            {
                result = "";
            }

            return result;
        }

    }


}
