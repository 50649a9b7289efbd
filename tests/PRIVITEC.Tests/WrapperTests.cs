using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace PRIVITEC.Tests
{
    /// <summary>Each wrapper command as a user runs it, inside the namespace of stubs/start.sh.</summary>
    public class WrapperTests
    {
        /// <summary>
        /// The MAC of interface pv0, which is also configured as the agent's MacAddress.
        /// </summary>
        const string AgentMac = "02:C0:FF:EE:00:01";
        /// <summary>
        /// The vendor stub writes each DataGathering post here, as a numbered file ending in
        /// "-&lt;targetip&gt;.json".
        /// </summary>
        static readonly string Posts = Path.Combine(Wrapper.State, "posts");

        [Fact]
        public void NoOrUnknownCommandIsAnError()
        {
            // A missing command is reported under "msg" and an unknown one under "err", so each
            // assertion reads a different key.
            Assert.Equal("ERROR_NO_COMMAND", (string)Wrapper.Json()["msg"]);
            Assert.Equal("ERROR_INVALID_COMMAND", (string)Wrapper.Json("no_such_command")["err"]);
        }

        [Fact]
        public void GetCurrentVersionGivesTheLibraryBuildNumber()
        {
            JObject answer = Wrapper.Json("get_current_version");
            Assert.True((bool)answer["result"]);
            // The expected version is the Build part of the library assembly's version, e.g. "45"
            // for 1.0.45.0.
            Assert.Equal(typeof(PRIVITEC.SNMP.Library.VersionControl).Assembly.GetName().Version.Build.ToString(), (string)answer["version"]);
        }

        [Fact]
        public void GetNetworkDevicesListsTheAgentNic()
        {
            JObject answer = Wrapper.Json("get_network_devices");
            Assert.True((bool)answer["result"]);
            // Single throws unless exactly one NIC is named pv0.
            JToken agent = ((JObject)answer["data"]).Properties().Select(p => p.Value).Single(d => (string)d["connectionName"] == "pv0");
            Assert.Equal(AgentMac, (string)agent["macAddress"]);
            Assert.Equal("Ethernet", (string)agent["nicType"]);
            // ipAddresses is a JSON object keyed "0", "1" and so on, not an array.
            Assert.Equal("10.77.0.1", (string)agent["ipAddresses"]["0"]);
        }

        [Fact]
        public void IpScanFindsBothPrintersAndNothingElse()
        {
            JObject answer = Wrapper.Json("ipscan");
            Assert.True((bool)answer["result"]);
            var found = ((JObject)answer["scannedIpList"]).Properties().ToDictionary(p => p.Name, p => (string)p.Value);
            Assert.Equal(new Dictionary<string, string> { { "10.77.0.20", "Lumen LX-200" }, { "10.77.0.21", "Orbit P5 Color" } }, found);
        }

        [Fact]
        public void DevTestReadsTheSerialFromTheNextOidWhenTheFirstIsTooShort()
        {
            // printer B's Printer-MIB serial is "P5": GetSN goes on to the next serial OID
            Wrapper.Configure("DevTestIPAddress", "10.77.0.21");
            // Splitting on '\n' and trimming drops any '\r', so the comparison holds for CRLF
            // output too.
            string[] lines = Wrapper.Run("dev_test").Split('\n').Select(l => l.Trim()).ToArray();
            Assert.Equal(new[] { "STRING: \"ORB5-778899\"", "21" }, lines);
        }

        [Fact]
        public void DiagnoseDeviceRejectsBadOrSilentTargets()
        {
            // 300 is out of range for an octet, and a missing argument gets the same error.
            Assert.Equal("ERROR_INVALID_DIAGNOSE_TARGET_IP_ADDRESS", (string)Wrapper.Json("diagnose_device", "300.1.1.1")["err"]);
            Assert.Equal("ERROR_INVALID_DIAGNOSE_TARGET_IP_ADDRESS", (string)Wrapper.Json("diagnose_device")["err"]);
            // A well-formed address that gives no SNMP answer gets a connect error rather than the
            // address error.
            JObject silent = Wrapper.Json("diagnose_device", "10.77.0.30");
            Assert.False((bool)silent["result"]);
            Assert.Equal("ERROR_UNABLE_TO_CONNECT_DIAGNOSE_TARGET", (string)silent["err"]);
        }

        [Fact]
        public void DiagnoseDeviceWalksThePrinterAndUploadsTheFile()
        {
            JObject answer = Wrapper.Json("diagnose_device", "10.77.0.20");
            Assert.True((bool)answer["result"]);

            // the file name joins the application-data folder with a backslash, as written for Windows
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // On Linux the backslash does not separate folders, so the file lands in appData's
            // parent, Wrapper.State, with the leaf folder's name and a backslash at the start of
            // its name. When runs leave several files, Max takes the one that sorts last.
            string walkFile = Directory.GetFiles(Wrapper.State).Where(f => f.StartsWith(appData + "\\") && f.EndsWith("-10-77-0-20.txt")).Max();
            string[] lines = File.ReadAllLines(walkFile);
            Assert.Equal("1.3.6.1.2.1.1.1.0 (STRING) Lumen LX-200;Firmware 2.14;Network Printer", lines[0]);
            // A value with non-printable bytes is written as HEX-String, as space-separated hex
            // pairs.
            Assert.Contains("1.3.6.1.2.1.2.2.1.6.2 (HEX-String) 02 C0 FF EE 00 20", lines);
            Assert.Contains("1.3.6.1.2.1.43.10.2.1.4.1.1 (Counter32) 48213", lines);
            // an empty string and one of 127 bytes are text, not their BER headers in hex
            Assert.Contains("1.3.6.1.2.1.43.5.1.1.16.1 (STRING) ", lines);
            // The long message is checked only by its start and end.
            Assert.Contains(lines, l => l.StartsWith("1.3.6.1.2.1.43.18.1.1.8.1.2 (STRING) Paper jam in tray 2: ") && l.EndsWith(" to go on"));
            // The uploaded copy must match the local walk file line for line.
            Assert.Equal(lines, File.ReadAllLines(Path.Combine(Wrapper.State, "uploads", Path.GetFileName(walkFile))));
        }

        [Fact]
        public void GatherTestGathersEveryTargetAndPostsTwice()
        {
            // The stub server looks up the targets by ag_mac, so the agent's MAC must be
            // configured first.
            Wrapper.Configure("MacAddress", AgentMac);
            // Posts from earlier runs stay in the folder, so only files new since this snapshot
            // are checked.
            string[] before = Directory.GetFiles(Posts);

            JObject answer = Wrapper.Json("gather_test");

            // Results are keyed by target index, "0" to "2".
            Assert.True((bool)answer["0"]["result"]);
            Assert.Equal("STRING: \"Lumen LX-200\"|", (string)answer["0"]["modelName"]);
            // Printer A's model is expected to be known to the stub server, so the key is absent,
            // while printer B's is flagged as unanalyzed.
            Assert.Null(answer["0"]["UnanalyzedModel"]);
            Assert.True((bool)answer["1"]["result"]);
            Assert.True((bool)answer["1"]["UnanalyzedModel"]);
            Assert.Equal("ERROR_UNABLE_TO_CONNECT_DEVICE", (string)answer["2"]["error"]);
            Assert.Equal("10.77.0.30", (string)answer["2"]["targetIPAddress"]);

            var posts = Directory.GetFiles(Posts).Except(before).OrderBy(f => f)
                .Select(f => JObject.Parse(File.ReadAllText(f))).ToList();
            var printerA = posts.Where(p => (string)p["targetip"] == "10.77.0.20").ToList();
            // Each printer gets two posts: the first with an empty etc, the second carrying the
            // answers to the extra OIDs the server returned.
            Assert.Equal(2, printerA.Count);
            Assert.Equal("", (string)printerA[0]["etc"]);
            // the server's extra OIDs: #sysName (Get), !page counter (GetNext), supply levels (walk)
            Assert.Equal("STRING: \"printer-a\"|Counter32: 48213|INTEGER: 2150|INTEGER: 27400|", (string)printerA[1]["etc"]);
            // GetMAC skips the loopback's empty address for the first six-byte one
            Assert.Equal("02:C0:FF:EE:00:20", (string)printerA[1]["macdv"]);
            // Serial answers take the same "TYPE: value|" form as the model name.
            Assert.Equal("STRING: \"LX200-0042731\"|", (string)printerA[1]["sn"]);
            Assert.Equal(2, posts.Count(p => (string)p["targetip"] == "10.77.0.21"));
            // macag comes from the configured MacAddress, and inip is the agent's own address on
            // pv0.
            Assert.Equal(AgentMac, (string)printerA[1]["macag"]);
            Assert.Equal("10.77.0.1", (string)printerA[1]["inip"]);
        }

        [Fact]
        public void ServiceCommandsInstallStartGatherStopAndUninstall()
        {
            Wrapper.Configure("MacAddress", AgentMac);
            // The test needs a clean start: a service left installed by an earlier run fails this
            // first check.
            Assert.False((bool)Wrapper.Json("check_service_installed")["result"]);
            // Installing does not start the service.
            Assert.Equal("RESPONSE_SERVICE_INSTALLED_BUT_NOT_STARTED", (string)Wrapper.Json("install_service")["response"]);
            Assert.True((bool)Wrapper.Json("check_service_installed")["result"]);
            Assert.Equal("ERROR_SERVICE_ALREADY_INSTALLED", (string)Wrapper.Json("install_service")["err"]);
            Assert.False((bool)Wrapper.Json("check_service_running")["result"]);

            // The snapshot is taken before starting, because the service gathers as soon as it
            // starts.
            string[] before = Directory.GetFiles(Posts);
            Assert.Equal("RESPONSE_SERVICE_STARTED", (string)Wrapper.Json("start_service")["response"]);
            Assert.True((bool)Wrapper.Json("check_service_running")["result"]);
            Assert.Equal("ERROR_SERVICE_ALREADY_RUNNING", (string)Wrapper.Json("start_service")["err"]);

            // the service gathers at once: both printers' second posts reach the server
            Func<int> printerPosts = () => Directory.GetFiles(Posts).Except(before).Count(f => !f.EndsWith("10.77.0.30.json"));
            // This polls for up to 100 × 300 ms = 30 s until both printers' two posts, four in
            // all, are there; the silent host's posts are not counted.
            for (int i = 0; i < 100 && printerPosts() < 4; i++)
            {
                Thread.Sleep(300);
            }
            Assert.Equal(4, printerPosts());

            string lockFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "privitec-scm", "PRIVITECService.lock");
            // The pid is read before stopping, because the stop removes the lock file.
            string pid = File.ReadAllText(lockFile).Trim();
            Assert.Equal("RESPONSE_SERVICE_STOPPED", (string)Wrapper.Json("stop_service")["response"]);
            // After the stop the process must be gone or a zombie: its stat file is either missing
            // or shows state Z.
            Assert.False(File.Exists("/proc/" + pid + "/stat") && !File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z "));
            Assert.Equal("ERROR_SERVICE_NOT_RUNNING", (string)Wrapper.Json("stop_service")["err"]);
            Assert.Equal("RESPONSE_SERVICE_UNINSTALLED", (string)Wrapper.Json("uninstall_service")["response"]);

            // Once uninstalled, each of these commands must report the service as not installed.
            foreach (string command in new[] { "start_service", "stop_service", "uninstall_service", "check_service_running" })
            {
                Assert.Equal("ERROR_SERVICE_NOT_INSTALLED", (string)Wrapper.Json(command)["err"]);
            }
            Assert.False((bool)Wrapper.Json("check_service_installed")["result"]);
        }
    }
}
