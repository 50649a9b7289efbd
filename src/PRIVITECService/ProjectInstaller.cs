/*
 * Makes an installer register a service named PRIVITECService, the same ServiceName that
 * PRIVITECService sets, to start automatically under LocalSystem.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PRIVITEC.SNMP.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new System.ServiceProcess.ServiceInstaller { ServiceName = "PRIVITECService", StartType = ServiceStartMode.Automatic });
        }
    }
}
