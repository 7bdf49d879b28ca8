/*
 * Registers two Windows services that are installed together in one process, both set to start
 * automatically, and starts both once installation finishes. The single ServiceProcessInstaller
 * added first supplies the LocalSystem account for the process shared by both ServiceInstallers.
 * The AfterInstall handler finds the services by the same names set in the constructor, so those
 * names must be changed in both places together.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System;
namespace APIAgentService
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class when the assembly is
    /// installed.
    /// </summary>
    [RunInstaller(true)]
    public class MyWindowsServiceInstaller : Installer
    {
        public MyWindowsServiceInstaller()
        {
            ServiceProcessInstaller serviceProcessInstaller = new ServiceProcessInstaller();
            ServiceInstaller serviceInstaller = new ServiceInstaller();
            // service will run under system account
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            // service will have Start Type of Automatic
            serviceInstaller.DisplayName = "LORRITOR APIAgent Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;
            serviceInstaller.ServiceName = "LORRITOR APIAgent Service";
            this.Installers.Add(serviceProcessInstaller);
            this.Installers.Add(serviceInstaller);
            // the second service of the process (APIAgentService): both are then installed to share it
            ServiceInstaller devicesInstaller = new ServiceInstaller();
            devicesInstaller.StartType = ServiceStartMode.Automatic;
            devicesInstaller.ServiceName = "APIAgentService";
            this.Installers.Add(devicesInstaller);
            // AfterInstall is raised after the child installers have run, so both services are
            // registered by the time the handler starts them.
            this.AfterInstall += new InstallEventHandler(ServiceInstaller_AfterInstall);
        }
        private void ServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (System.ServiceProcess.ServiceController sc = new
                System.ServiceProcess.ServiceController("LORRITOR APIAgent Service"))
            {
                // Start only sends the start request and does not wait for the service to reach
                // Running; if the service cannot be started, the exception leaves this handler.
                sc.Start();
            }
            using (System.ServiceProcess.ServiceController sc = new
                System.ServiceProcess.ServiceController("APIAgentService"))
            {
                sc.Start();
            }
        }
    }
}
