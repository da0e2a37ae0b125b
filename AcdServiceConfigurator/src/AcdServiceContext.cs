using System;
using System.Windows.Forms;

using NLog;

namespace AcdServiceConfigurator
{
    /// <summary>
    /// Application context that hosts the configurator form as the
    /// main form and logs the start and exit of the application.
    /// </summary>
    public class AcdServiceContext : System.Windows.Forms.ApplicationContext
    {
        /// <summary>
        /// Logger to use for this context
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private ConfiguratorForm mainForm;

        /// <summary>
        /// Creates an instance of the application context.
        /// Subscribes for the ApplicationExit event.
        /// Initializes the main form.
        /// </summary>
        public AcdServiceContext()
        {
            // Subscribing before the form is created ensures the stop line is still logged even if
            // form creation fails after startup.
            System.Windows.Forms.Application.ApplicationExit += new EventHandler(OnApplicationExit);

            DoLog(LogLevel.Info, "<<<<<<<<<<<<<<<<<< Application log started >>>>>>>>>>>>>>>>>>>>>");

            InitializeMainForm();
        }

        /// <summary>
        /// Does when the application exits
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnApplicationExit(object sender, EventArgs e)
        {
            DoLog(LogLevel.Info, "<<<<<<<<<<<<<<<<<< Application log stopped >>>>>>>>>>>>>>>>>>>>>");
        }

        /// <summary>
        /// Handles error by logging them
        /// </summary>
        /// <param name="throwedException">An exception that was wrapped</param>
        /// <param name="funcName">Name of a function that is wrapped</param>
        static internal void LogError(Exception throwedException, string funcName)
        {
            // Only the exception message is logged, so the stack trace and any inner exception are
            // lost.
            DoLog(LogLevel.Error, String.Format("An error occured in {0}. {1}", funcName, throwedException.Message));
        }

        #region Loading

        /// <summary>
        /// Initializes and shows the main form
        /// </summary>
        private void InitializeMainForm()
        {
            // The form is built inside the constructor, so it must be created on the UI thread
            // that will run this context.
            mainForm = new ConfiguratorForm();
            mainForm.Closed += new EventHandler(OnFormClosed);
            // Setting MainForm makes the context exit its message loop when this form closes,
            // which raises ApplicationExit.
            MainForm = mainForm;

            // Show is needed because assigning MainForm alone does not make the form visible.
            mainForm.Show();
        }
        #endregion

        #region Close

        /// <summary>
        /// Handles closing of the main form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFormClosed(object sender, EventArgs e)
        {
        }
        #endregion

        /// <summary>
        /// Logs a message if it is possible and skips an error if logging fails.
        /// </summary>
        /// <param name="logLevel"></param>
        /// <param name="logMessage"></param>
        public static void DoLog(LogLevel logLevel, string logMessage)
        {
            // NLog may throw when its configuration or target fails, so errors are swallowed here
            // to keep a logging fault from closing the settings window.
            try
            {
                logger.Log(logLevel, logMessage);
            }
            catch
            {
            }
        }        
        
    }
}
