/*
 * Windows service whose start and stop requests are forwarded to MyStart and MyStop, kept outside
 * these overrides.
 */
using System.ServiceProcess;

namespace ACDService
{
    partial class ACD : ServiceBase
    {
        public ACD()
        {
            InitializeComponent();
            // Turns off ServiceBase's automatic event-log entries for start and stop.
            this.AutoLog = false;
        }


        protected override void OnStart(string[] args)
        {            
            MyStart();
        }

        protected override void OnStop()
        {
            MyStop();
        }
    }
}
