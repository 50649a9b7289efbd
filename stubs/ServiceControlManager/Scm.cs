// Stand-in for the Windows Service Control Manager, in place of the framework's System.ServiceProcess
// (ServiceController) and System.Configuration.Install (AssemblyInstaller): under Mono on Linux the first
// throws NotImplementedException and the second never runs an assembly's installers.
// A service is recorded under the name that the assembly's [RunInstaller(true)] ServiceInstaller gives,
// in privitec-scm/ under the user's application-data folder; it runs under Mono's mono-service, whose lock
// file holds its pid, and stops on SIGTERM so that its OnStop runs.
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending = 2, StopPending = 3, Running = 4 }

    public class ServiceController
    {
        internal static readonly string Registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "privitec-scm");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string LockFile => Path.Combine(Registry, ServiceName + ".lock");

        /// <summary>The file that records an installed service: it holds the service's exe path.</summary>
        internal static string Record(string name)
        {
            return Path.Combine(Registry, name);
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(Record(ServiceName)))
                {
                    throw new InvalidOperationException("Service " + ServiceName + " was not found.");
                }
                return Pid() > 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public static ServiceController[] GetServices()
        {
            Directory.CreateDirectory(Registry);
            return Directory.GetFiles(Registry).Where(f => Path.GetExtension(f) == "")
                .Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is already running.");
            }
            string exe = File.ReadAllText(Record(ServiceName)).Trim();
            File.Delete(LockFile);
            Process.Start(new ProcessStartInfo("mono-service",
                "-l:\"" + LockFile + "\" -n:" + ServiceName + " -d:\"" + Path.GetDirectoryName(exe) + "\" \"" + exe + "\"")
            { UseShellExecute = false }).WaitForExit();
        }

        public void Stop()
        {
            if (Status != ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("Service " + ServiceName + " is not running.");
            }
            int pid = Pid();
            Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
            // mono-service drops its lock file before OnStop has ended: wait for the process itself
            for (int i = 0; i < 300 && Alive(pid); i++)
            {
                Thread.Sleep(100);
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus);
                }
                Thread.Sleep(200);
            }
        }

        /// <summary>The pid in the lock file while that process lives, else 0.</summary>
        private int Pid()
        {
            int pid;
            return File.Exists(LockFile) && int.TryParse(File.ReadAllText(LockFile).Trim(), out pid) && Alive(pid) ? pid : 0;
        }

        private static bool Alive(int pid)
        {
            string stat = "/proc/" + pid + "/stat";
            return File.Exists(stat) && File.ReadAllText(stat).Split(')').Last().Trim()[0] != 'Z';
        }
    }
}

namespace System.Configuration.Install
{
    public class AssemblyInstaller
    {
        private readonly string path;

        public AssemblyInstaller(string fileName, string[] commandLine)
        {
            path = Path.GetFullPath(fileName);
        }

        public bool UseNewContext { get; set; }

        public void Install(IDictionary savedState)
        {
            string name = ServiceName();
            string record = ServiceProcess.ServiceController.Record(name);
            if (File.Exists(record))
            {
                throw new InvalidOperationException("Service " + name + " already exists.");
            }
            Directory.CreateDirectory(ServiceProcess.ServiceController.Registry);
            File.WriteAllText(record, path);
        }

        public void Commit(IDictionary savedState)
        {
        }

        public void Uninstall(IDictionary savedState)
        {
            string record = ServiceProcess.ServiceController.Record(ServiceName());
            if (!File.Exists(record))
            {
                throw new InvalidOperationException("Service is not installed.");
            }
            File.Delete(record);
        }

        /// <summary>The ServiceName of the ServiceInstaller in the assembly's [RunInstaller(true)] installers.</summary>
        private string ServiceName()
        {
            foreach (Type type in Assembly.LoadFrom(path).GetTypes()
                .Where(t => t.GetCustomAttributes<RunInstallerAttribute>().Any(a => a.RunInstaller)))
            {
                foreach (object installer in (IEnumerable)type.GetProperty("Installers").GetValue(Activator.CreateInstance(type)))
                {
                    PropertyInfo serviceName = installer.GetType().GetProperty("ServiceName");
                    if (serviceName != null)
                    {
                        return (string)serviceName.GetValue(installer);
                    }
                }
            }
            throw new InvalidOperationException(path + " has no service installer.");
        }
    }
}
