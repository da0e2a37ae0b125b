using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;


namespace ACDService
{
    /// <summary>
    /// Установщик и дсинсталлятор проекта.
    /// </summary>
    public partial class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller acdProcessInstaller;
        private System.ServiceProcess.ServiceInstaller acdServiceInstaller;

        /// <summary>
        /// Обработчик окончания установщика.
        /// </summary>
        private void acdProcessInstaller_Committed(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.acdProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.acdServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // acdProcessInstaller
            // 
            this.acdProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.acdProcessInstaller.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.acdServiceInstaller});
            this.acdProcessInstaller.Password = null;
            this.acdProcessInstaller.Username = null;
            this.acdProcessInstaller.Committed += new System.Configuration.Install.InstallEventHandler(this.acdProcessInstaller_Committed);
            // 
            // acdServiceInstaller
            // 
            this.acdServiceInstaller.ServiceName = "ACDService";
            this.acdServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.acdProcessInstaller});

        }

        #endregion
    }
}
