/*
 * Installer that registers the executable as a Windows service named RVServerService, with two
 * quoted start arguments appended to its path.
 */
using System.Collections;
using System.ComponentModel;

namespace RVServerService
{
    [RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private IContainer components = null;

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            string parameter = "MySource1\" \"MyLogFile1";
            // Quotes the path and appends the arguments, giving "path" "MySource1" "MyLogFile1";
            // the inner quotes in parameter close the first argument and open the second.
            Context.Parameters["assemblypath"] = "\"" + Context.Parameters["assemblypath"] + "\" \"" + parameter + "\"";
            base.OnBeforeInstall(savedState);
        }
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            serviceInstaller1.ServiceName = "RVServerService";
            Installers.AddRange(new System.Configuration.Install.Installer[] { serviceProcessInstaller1, serviceInstaller1 });
        }
    }
}
