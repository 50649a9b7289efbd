using System;
using System.IO;
using System.Xml.Linq;

namespace PRIVITEC.SNMP.Library
{
    public class PRIVITECAgentSettings
    {
        XElement config;

        public PRIVITECAgentSettings()
        {
            if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECAgentConfig.xml"))
            {
                config = XElement.Load(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECAgentConfig.xml");
            }
            else
            {
                //Auto Creation
                string[] lines =
                {
                    "<?xml version=\"1.0\" encoding=\"utf-8\" ?>",
                    "<config>",
                    "<MacAddress></MacAddress>",
                    "<GatheringInterval>10</GatheringInterval>",
                    "<DevTestIPAddress>192.168.0.118</DevTestIPAddress>",
                    "</config>"
                };
                File.WriteAllLines(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECAgentConfig.xml", lines);
                config = XElement.Load(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECAgentConfig.xml");
            }
        }

        public string Get(string key)
        {
            return config.Element(key).Value.ToString();
        }

        public bool Set(string key, string value)
        {
            config.SetElementValue(key, value);
            config.Save(AppDomain.CurrentDomain.BaseDirectory + "PRIVITECAgentConfig.xml");
            return true;
        }
    }
}
