using System;
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;

namespace BiominiAgentService
{
    /// <summary>
    /// The class that describes installation process for our Windows service.
    /// The son will install a WindowsService instance meanwhile the parent class
    /// will above chores for the process.
    /// </summary>
    [RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        /// <summary>
        /// Standard Constructor class for WindowsServiceInstaller reads from the MyWindowsServiceInstaller class
        /// in this namespace.
        /// </summary>
        public MyWindowsServiceInstaller()
        {
            var processInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //set the privileges
            processInstaller.Account = ServiceAccount.LocalSystem;
            
            serviceInstaller.DisplayName = "ESI BiominiAgent Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            
            // Must match the name passed to ServiceController in ServiceInstaller_AfterInstall, or
            // the post-install start cannot find the service.
            serviceInstaller.ServiceName = "ESI BiominiAgent Service";
            // A ServiceInstaller needs a ServiceProcessInstaller in the same collection to supply
            // its run account.
            this.Installers.Add(processInstaller);
            this.Installers.Add(serviceInstaller);

            // this is where to add custom features to this installer, make sure to have the method void ServiceInstaller_AfterInstall(System.Object sender, InstallEventArgs e) created
            //
            this.AfterInstall += new InstallEventHandler(ServiceInstaller_AfterInstall);
        }

        /// <summary>
        /// System event that run after the program is successfully installed. At the moment, this method will start windows services
        /// </summary>
        private void ServiceInstaller_AfterInstall(System.Object sender, InstallEventArgs e)
        {
            // Runs only after installation succeeds. Start returns without waiting for the Running
            // state and throws InvalidOperationException if the service cannot start.
            using (ServiceController s = new ServiceController("ESI BiominiAgent Service"))
            {
                s.Start();
            }
        }
    }
}
