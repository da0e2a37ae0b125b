/*
 * Runs ACD data collection as a service. OnStart launches one worker thread, which loads settings
 * through Server, starts collection and then sleeps on the static pause event. OnStop calls
 * StopService to set that event. It then blocks on waitForCloseEvent until the worker has called
 * Server.StopCollectingData and signalled back, so shutdown depends on these two events being set
 * in that order. Logging goes through NLog, and WriteLog absorbs any exception the logger throws.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.DirectoryServices;
using System.Threading;

using NLog;

namespace ACDServiceNS
{
    public class ACDService : ServiceBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created in OnStart and read by StopService to decide whether there is a worker to
        /// signal.
        /// </summary>
        private Thread workerThread = null;
        /// <summary>
        /// Despite its name, this event is the stop request: the worker ends its loop as soon as it
        /// is set.
        /// </summary>
        private static ManualResetEvent pause = new ManualResetEvent(false);
        /// <summary>
        /// Set only by the worker after collection has stopped; OnStop waits on it.
        /// </summary>
        private static ManualResetEvent waitForCloseEvent = new ManualResetEvent(false);

        private static bool bInitfailure = true;
        private static bool bSettingsLoaded = false;

        /// <summary>
        /// Constructed when the class is first used. Server's instance constructor stores it in
        /// Server.Instance. The worker only checks it for null, because every Server call made here
        /// is static.
        /// </summary>
        private static global::ACDService.Server dbController = new global::ACDService.Server();

        private System.ComponentModel.IContainer components = null;
        private System.Diagnostics.EventLog eventLogger;

        /// <summary>
        /// Holds the most recently constructed service object.
        /// </summary>
        public static ACDService ServiceInstance { get; set; }

        // Writes some text into the log.    
        internal static void WriteLog(LogLevel logLevel, string logMessage)
        {
            // Any exception from the logger is swallowed, so logging never breaks the caller,
            // including the worker's catch blocks.
            try
            {
                logger.Log(logLevel, logMessage);
            }
            catch { }

        }
        // An error occured.
        internal static void LogError(System.Exception throwedException, string funcName)
        {
            // Only the exception's Message is logged, not its type or stack. For example, funcName
            // "Load" and message "Boom" give "An error occured in Load. Boom".
            WriteLog(
                LogLevel.Error, string.Format("An error occured in {0}. {1}", funcName, throwedException.Message));
        }

        public ACDService()
        {
            InitializeComponent();

            // Repeats the Source and Log values already set in InitializeComponent.
            this.eventLogger.Source = "ACDService";
            this.eventLogger.Log = "Application";
            ServiceInstance = this;
        }

        // Start this service.
        protected override void OnStart(string[] args)
        {
            WriteLog(LogLevel.Info, "OnStart");
            // OnStart returns as soon as the thread is started; settings loading and collection
            // run on that thread.
            ThreadStart threadEntryPoint = new ThreadStart(ServiceWorkerMethod);
            workerThread = new Thread(threadEntryPoint);
            workerThread.Start();
        }

        protected void StopService()
        {
            // The worker is signalled only while it is running, and it reacts within its current
            // wait.
            if (workerThread != null)
                if (workerThread.IsAlive)
                {
                    pause.Set();
                    //based on MSDN, if thread.IsAlive, Thread has a non-null reference
                }
        }

        static private void ServiceWorkerMethod()
        {
            try
            {
                bool exiting = false;
                TimeSpan pollingTimeSpan = new TimeSpan(0, 0, 20);
                // The first wait is 1 second and every later wait is 20 seconds; either way,
                // setting pause ends the wait at once.
                TimeSpan firstWaitTimeSpan = new TimeSpan(0, 0, 1);
                TimeSpan timeToWait = firstWaitTimeSpan;

                try
                {
                    // A failure here is reported through the ArgumentException catch below.
                    // Settings are then not loaded, but the wait loop still runs.
                    if (dbController == null)
                    {
                        throw new System.ArgumentException();
                    }
                    logger.Debug("Loading settings");
                    if (!global::ACDService.Server.LoadSettings())
                    {
                        WriteLog(LogLevel.Error, "Failed to load settings");
                    }
                    else
                    {
                        // Collection starts only after LoadSettings succeeds, which needs at least
                        // one configured server entry.
                        if(!global::ACDService.Server.StartCollectingData())
                            WriteLog(LogLevel.Error, "Failed to start collecting ACD data");
                    }

                }
                catch (System.ArgumentException argEx)
                {
                    WriteLog(LogLevel.Error, "Argument exception" + argEx.ToString());
                }
                catch (System.Exception exc)
                {
                    WriteLog(LogLevel.Error, "Exception" + exc.ToString());
                }

                // Nothing is polled on timeout; the loop only waits for the stop signal.
                do
                {
                    // WaitOne returns true when pause is set and false when the timeout expires.
                    exiting = pause.WaitOne(timeToWait, true);

                    if (exiting)
                    {
                        WriteLog(LogLevel.Info, "Signaled exiting. ");
                        // Collection is stopped and its threads joined before OnStop is released.
                        global::ACDService.Server.StopCollectingData();

                        // Releases OnStop, which is blocked on this event.
                        waitForCloseEvent.Set();
                        break;
                    }
                    timeToWait = pollingTimeSpan;
                }
                while (true);

            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception)
            {
            }
        }

        // Stops this service.
        protected override void OnStop()
        {

            WriteLog(LogLevel.Info, "OnStop. ");
            StopService();
            WriteLog(LogLevel.Info, "OnStop. WaitOne:");
            // There is no timeout, so OnStop does not return until the worker has finished
            // stopping collection.
            waitForCloseEvent.WaitOne();
 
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

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLogger = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLogger)).BeginInit();
            // 
            // eventLogger
            // 
            this.eventLogger.Log = "Application";
            this.eventLogger.Source = "ACDService";
            // 
            // ACDService
            // 
            this.ServiceName = "ACDService";
            ((System.ComponentModel.ISupportInitialize)(this.eventLogger)).EndInit();

        }

        #endregion
    }
}
