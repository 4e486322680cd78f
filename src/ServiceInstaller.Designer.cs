namespace AgentService
{
    using System.ComponentModel;
    using System.Diagnostics;
    using System.ServiceProcess;

    using Installer = System.Configuration.Install.Installer;

    [RunInstaller(true)]
    public class ServiceInstaller : Installer
    {
        public ServiceInstaller()
        {
            this.InitializeComponent();
            this.Agent.AfterInstall += this.ServiceInstallerAfterInstall;

            // Attach a 'committed' event to the installer.
            this.Agent.Committed += this.Agent_Committed;
        }

        private void Agent_Committed(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            SetRecoveryOptions("Agent");
        }

        private static void SetRecoveryOptions(string serviceName)
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // tell Windows that the service should restart if it fails
                startInfo.Arguments = "failure \"" + serviceName + "\" reset= 0 actions= restart/60000";

                process.Start();
                process.WaitForExit();

                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
            {
                throw new System.InvalidOperationException();
            }
        }

        private void ServiceInstallerAfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {
            try
            {
                using (ServiceController srvc = new ServiceController(this.Agent.ServiceName))
                {
                    srvc.Start();
                }
            }
            catch (System.Exception)
            {
            }
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.Agent = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // Agent
            // 
            this.Agent.DelayedAutoStart = true;
            this.Agent.Description = "Surveillance Software";
            this.Agent.ServiceName = "Agent";
            this.Agent.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceProcessInstaller1, this.Agent });

        }
        #endregion

        #region Instance Variables
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller Agent;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
