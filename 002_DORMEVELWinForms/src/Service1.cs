/*
 * A Windows service whose start, stop, pause and continue handlers each append one timestamped
 * line to a fixed log file. A matching installer registers the service under LocalSystem with
 * automatic start.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.ComponentModel;
using System.IO;

namespace DORMEVEL.WinForms
{
    public class MyService : ServiceBase
    {
        public MyService()
        {
            // Must equal the ServiceName set in ProjectInstaller, because the service is
            // registered and controlled under that name.
            this.ServiceName = "TranquiL";
            this.CanStop = true;
            // Without this flag, OnPause and OnContinue are never called.
            this.CanPauseAndContinue = true;
            this.CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            // AppendAllText creates the log file if it is missing; any I/O exception propagates
            // out of OnStart.
            File.AppendAllText(@"C:\MyServiceLog.txt", $"{DateTime.Now}: Service started{Environment.NewLine}");
        }

        protected override void OnStop()
        {
            File.AppendAllText(@"C:\MyServiceLog.txt", $"{DateTime.Now}: Service stopped{Environment.NewLine}");
        }

        protected override void OnPause()
        {
            File.AppendAllText(@"C:\MyServiceLog.txt", $"{DateTime.Now}: Service paused{Environment.NewLine}");
        }

        protected override void OnContinue()
        {
            File.AppendAllText(@"C:\MyServiceLog.txt", $"{DateTime.Now}: Service continued{Environment.NewLine}");
        }
    }

    /// <summary>
    /// Lets installer tools find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            // Service will run under LocalSystem
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            // Basic service setup
            serviceInstaller.ServiceName = "TranquiL";
            serviceInstaller.DisplayName = "TranquiL";
            serviceInstaller.Description = "Runs my app as a Windows Service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // The process installer supplies the account and the service installer supplies the
            // name and start mode.
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }
    }
}
