/*
 * Installer that installation tools such as InstallUtil find through RunInstaller(true) and run
 * when the service is installed or removed.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using NLog;

namespace ACDService
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {            
            InitializeComponent();                                                
        }                
    }
}
