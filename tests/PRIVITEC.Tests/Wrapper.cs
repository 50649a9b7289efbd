using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRIVITEC.Tests
{
    /// <summary>Runs the built wrapper as a user does, inside the namespace of stubs/start.sh.</summary>
    static class Wrapper
    {
        /// <summary>
        /// This goes up five levels from the test output folder to the repository root, then into
        /// the wrapper's output for the same configuration. For example,
        /// tests/PRIVITEC.Tests/bin/Debug/net48/ gives src/PRIVITEC.SNMP.Wrapper/bin/Debug/net48.
        /// </summary>
        public static readonly string Folder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../src/PRIVITEC.SNMP.Wrapper/bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48"));

        /// <summary>The stand-ins' state folder: the parent of XDG_CONFIG_HOME that stubs/run.sh sets.</summary>
        public static readonly string State = Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

        public static string Run(params string[] args)
        {
            // The arguments are joined with spaces, so an argument that contains a space reaches
            // the wrapper as two.
            var info = new ProcessStartInfo("mono", "PRIVITEC.SNMP.Wrapper.exe " + string.Join(" ", args))
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                // All output is read before WaitForExit, so a full pipe cannot hold the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A byte order mark at the start of the output is dropped, so the text compares
                // and parses as plain JSON.
                return output.Replace("\uFEFF", "").Trim();
            }
        }

        public static JObject Json(params string[] args)
        {
            return JObject.Parse(Run(args));
        }

        /// <summary>Sets one element of the config beside the wrapper, making it first if need be.</summary>
        public static void Configure(string key, string value)
        {
            string file = Path.Combine(Folder, "PRIVITECAgentConfig.xml");
            if (!File.Exists(file))
            {
                new PRIVITEC.SNMP.Library.PRIVITECAgentSettings(); // auto-created beside the tests
                // The copy comes from where the constructor just wrote its defaults beside the
                // tests.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PRIVITECAgentConfig.xml"), file);
            }
            XElement config = XElement.Load(file);
            // SetElementValue adds the element when it is missing and replaces its value
            // otherwise.
            config.SetElementValue(key, value);
            config.Save(file);
        }
    }
}
