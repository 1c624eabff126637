/*
 * Registers the service with Windows at install time, found through the RunInstaller attribute, so
 * it runs as LocalSystem and starts automatically, delayed after boot.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WinRansomProtect.Service
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceProcessInstaller processInstaller;
        private ServiceInstaller serviceInstaller;

        public ProjectInstaller()
        {
            processInstaller = new ServiceProcessInstaller
            {
                Account = ServiceAccount.LocalSystem
            };

            // ServiceName matches the name ProtectService sets for itself and uses for its event
            // log entries.
            serviceInstaller = new ServiceInstaller
            {
                ServiceName = "WinRansomProtectService",
                DisplayName = "WinRansomProtect Service",
                Description = "Real-time ransomware protection service for WinRansomProtect.",
                StartType = ServiceStartMode.Automatic,
                DelayedAutoStart = true
            };

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
