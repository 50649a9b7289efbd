/*
 * Calls the library directly and checks its results. The calls are config creation and
 * persistence, listing of the up NICs, MAC validation against the vendor stub's approval check,
 * the SNMP serial lookup's timeout, and how a GET query is built, tested against a local
 * HttpListener.
 */
using PRIVITEC.SNMP.Library;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace PRIVITEC.Tests
{
    /// <summary>Library calls that neither program reaches, inside the namespace of stubs/start.sh.</summary>
    public class LibraryTests
    {
        [Fact]
        public void SettingsAreAutoCreatedAndKeepWhatIsSet()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIVITECAgentConfig.xml");
            // Deleting first makes the constructor create the file afresh, so the defaults checked
            // below, an empty MAC and interval "10", come from that creation and not from an
            // earlier run.
            File.Delete(file);

            var settings = new PRIVITECAgentSettings();
            Assert.True(File.Exists(file));
            Assert.Equal("", settings.Get("MacAddress"));
            Assert.Equal("10", settings.Get("GatheringInterval"));

            Assert.True(settings.Set("MacAddress", "02:C0:FF:EE:00:01"));
            // A second instance reads the file again, so this proves Set wrote the value and did
            // not just cache it.
            Assert.Equal("02:C0:FF:EE:00:01", new PRIVITECAgentSettings().Get("MacAddress"));
        }

        [Fact]
        public void GetMacAddressesListsTheUpNics()
        {
            // Sorting makes the comparison independent of the order in which the NICs are
            // enumerated.
            Assert.Equal(new[] { "02:C0:FF:EE:00:01", "02:C0:FF:EE:00:20" }, NetworkInterfaceWorker.GetMacAddresses().ToArray().OrderBy(m => m));
        }

        [Fact]
        public void ValidateMacAddressNeverPassesTheApprovalCheck()
        {
            // Dashes fail the format check, and ..:99 is expected in the stub server's waiting
            // list. Any other colon MAC, even the agent's own, gets the stub's "not registered"
            // answer, which comes back here as result "false".
            Assert.Equal("ERROR_MAC_REGEX_NOT_MATCHED", NetworkInterfaceWorker.ValidateMacAddress("02-C0-FF-EE-00-01")["msg"]);
            Assert.Equal("ERROR_MAC_WAITING_FOR_APPROVAL", NetworkInterfaceWorker.ValidateMacAddress("02:C0:FF:EE:00:99")["msg"]);
            NameValueCollection other = NetworkInterfaceWorker.ValidateMacAddress("02:C0:FF:EE:00:01");
            Assert.Equal("false", other["result"]);
            Assert.Equal("ERROR_NO_MAC_REGISTERED", other["msg"]);
        }

        [Fact]
        public void GetSNKeepsToTheCallersTimeout()
        {
            // 10.77.0.30 does not answer: each of the three serial OIDs waits one second, not thirty
            var watch = Stopwatch.StartNew();
            Assert.Equal("", SnmpConnector.GetSN("10.77.0.30", 1000));
            // Three waits of 1000 ms take about 3 s. Ten seconds leaves room for that, yet fails
            // if each OID waited more than about 3.3 s.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task GetSendBuildsTheQueryAndReturnsTheBody()
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18080/agent/");
            listener.Start();
            try
            {
                // GETSend runs on another task because GetContext blocks this thread until the
                // request arrives; called inline, the two would wait on each other forever.
                Task<string> send = Task.Run(() => HttpConnector.GETSend("http://127.0.0.1:18080/agent/status",
                    new NameValueCollection { { "mac", "02:C0:FF:EE:00:01" }, { "ver", "45" } }));
                HttpListenerContext context = listener.GetContext();
                // The pairs appear in the collection's order, and the colons in the MAC are sent
                // unescaped.
                Assert.Equal("/agent/status?mac=02:C0:FF:EE:00:01&ver=45", context.Request.RawUrl);
                byte[] body = Encoding.UTF8.GetBytes("pong");
                context.Response.OutputStream.Write(body, 0, body.Length);
                // Closing the response ends the body, so GETSend's read can finish and return
                // "pong".
                context.Response.Close();
                Assert.Equal("pong", await send);
            }
            finally
            {
                // Closing in finally frees port 18080 even when an assertion above fails.
                listener.Close();
            }
        }
    }
}
