/*
 * Gathers on a timer as a Windows service: each tick passes the configured MacAddress, the agent's
 * IP and the service's event log to Gatherer.Gather, and OnStop disposes the timer that OnStart
 * created.
 */
using PRIVITEC.SNMP.Library;
using System;
using System.ServiceProcess;
using System.Threading;

namespace PRIVITEC.SNMP.Service
{
    public class PRIVITECService : ServiceBase
    {
        private Timer gatheringTimer;

        public PRIVITECService()
        {
            ServiceName = "PRIVITECService";
        }

        static void Main()
        {
            ServiceBase.Run(new PRIVITECService());
        }

        protected override void OnStart(string[] args)
        {
            // gather at once, then every GatheringInterval minutes
            int interval = int.Parse(new PRIVITECAgentSettings().Get("GatheringInterval"));
            // With GatheringInterval 10 the period is 10*60*1000 = 600000 ms; a non-numeric value
            // makes int.Parse throw, so OnStart fails.
            gatheringTimer = new Timer(GatherOnce, null, 0, interval * 60 * 1000);
        }

        protected override void OnStop()
        {
            gatheringTimer.Dispose();
        }

        private void GatherOnce(object state)
        {
            try
            {
                PRIVITECAgentSettings privitecSettings = new PRIVITECAgentSettings();
                Gatherer.Gather(privitecSettings.Get("MacAddress"), NetworkInterfaceWorker.GetIPAddress(), EventLog);
            }
            catch (Exception e)
            {
                // Logging here keeps an exception from escaping the timer callback, which would
                // end the service process.
                EventLog.WriteEntry("Gathering failed: " + e);
            }
        }
    }
}
