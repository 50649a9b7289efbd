/*
 * Keeps agent settings in an XML file next to the application base directory. Each instance loads
 * the file once into an element tree. Get reads a child element's text, and Set updates or creates
 * that element, then rewrites the whole file. If the file is missing, the constructor first writes
 * a default with an empty MacAddress and a GatheringInterval of 10.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace PRIVITEC.SNMP.Library
{
    public class PRIVITECAgentSettings
    {
        XElement config;
        // mono-service gives the service a base directory without the trailing separator
        static readonly string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIVITECAgentConfig.xml");

        public PRIVITECAgentSettings()
        {
            if (File.Exists(configPath))
            {
                config = XElement.Load(configPath);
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
                File.WriteAllLines(configPath, lines);
                config = XElement.Load(configPath);
            }
        }

        public string Get(string key)
        {
            // A key with no matching element makes Element return null, so this throws. Set, by
            // contrast, creates missing elements.
            return config.Element(key).Value;
        }

        public bool Set(string key, string value)
        {
            config.SetElementValue(key, value);
            config.Save(configPath);
            return true;
        }
    }
}
