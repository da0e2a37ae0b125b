namespace ACDService
{
    partial class ACD
    {
        private void InitializeComponent()
        {
            this.ServiceName = "ACDService";
        }

        /// <summary>
        /// Loads the settings and, when that succeeds, starts collecting.
        /// </summary>
        private void MyStart()
        {
            if (Server.LoadSettings())
            {
                Server.StartCollectingData();
            }
        }

        private void MyStop()
        {
            Server.StopCollectingData();
        }
    }
}
