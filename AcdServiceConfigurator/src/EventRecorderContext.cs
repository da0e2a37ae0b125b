using System;
using System.Windows.Forms;

using NLog;

namespace AcdServiceConfigurator
{
    /// <summary>
    /// Application context that hosts the configurator form as the
    /// main form and logs the start and exit of the application.
    /// </summary>
    public class EventRecorderContext : System.Windows.Forms.ApplicationContext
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
        public EventRecorderContext()
        {
            // The handler is attached before the form is built, so the stop line is still logged
            // if startup fails later.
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
            // Only the message text is written; the stack trace and inner exceptions are dropped.
            DoLog(LogLevel.Error, String.Format("An error occured in {0}. {1}", funcName, throwedException.Message));
        }

        #region Loading

        /// <summary>
        /// Initializes and shows the main form
        /// </summary>
        private void InitializeMainForm()
        {
            // Creating the form here ties it to the thread that constructs this context, which
            // must be the UI thread that runs it.
            mainForm = new ConfiguratorForm();
            mainForm.Closed += new EventHandler(OnFormClosed);
            // Assigning MainForm ends the message loop when this form closes, and that raises
            // ApplicationExit.
            MainForm = mainForm;

            // Assigning MainForm does not display the form, so Show is called explicitly.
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
            // Any exception from NLog is discarded, so a broken log target never brings down the
            // window.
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
