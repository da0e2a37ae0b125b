/*
 * Holds the static collection state. LoadSettings reads the configuration and builds one AcdClient
 * per usable server entry. StartCollectingData checks each client's database and starts one
 * background thread per client, and StopCollectingData disconnects the clients and joins those
 * threads. A one-shot watchdog timer re-arms itself every 30 seconds while AcdClient.CollectData
 * is true, replacing any dead thread in AcdClientProc and matching clients to slots by m_ThreadID.
 * LoadSettings must run first, since it alone fills the client list.
 */
using System;
using System.Collections.Generic;
using System.IO;

using NLog;
using AcdServiceConfigurator;

namespace ACDService
{
    /// <summary>
    /// Date is the device's timestamp, read as seconds since 1970 UTC.
    /// </summary>
    public class RelationStatusEventArgs : EventArgs
    {
        public string Host { get; set; }
        public string Group { get; set; }
        public string Agent { get; set; }
        public DateTime Date { get; set; }
        public UInt32 Status { get; set; }
        public RelationStatusEventArgs(int date, UInt32 status, string agentname, string groupname, string host)
        {
            // For example, a date of 3600 gives 01:00 UTC on the epoch day.
            Date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(date);
            Status = status;
            Agent = agentname;
            Group = groupname;
            Host = host;
        }
    }

    class Server
    {
        static Server() { }
        /// <summary>
        /// Each construction overwrites Instance; ACDService creates one in a static field.
        /// </summary>
        internal Server() { Instance = this; }
        public static Server Instance { get; set; }
        #region Variables
        private static readonly Logger LOG = LogManager.GetCurrentClassLogger();
        private static string connectionString = string.Empty;
        /// <summary>
        /// Null until LoadSettings runs; after that it is never null, because a null load falls
        /// back to a default Settings.
        /// </summary>
        internal static Settings _settings;
        /// <summary>
        /// Slot i holds the thread started for the client whose m_ThreadID is i; the watchdog
        /// replaces entries in place.
        /// </summary>
        private static List<System.Threading.Thread> AcdClientProc = new List<System.Threading.Thread>();
        /// <summary>
        /// A one-shot watchdog timer that the elapsed handler re-arms while collection runs.
        /// </summary>
        private static System.Timers.Timer mGuardTimer = new System.Timers.Timer();
        /// <summary>
        /// Clients built from the configuration entries that pass the field check, in AcdServers
        /// order.
        /// </summary>
        private static List<AcdClient> _quadroList = new List<AcdClient>();
        #endregion

        internal static bool LoadSettings()
        {
            // The file is read from a fixed folder under the all-users application data directory.
            string cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Daldator Technologies\\ACD Service", "settings.cfg");
            LOG.Debug("Cfg path = " + cfgPath);
            _settings = (Settings)XmlSerializable.Load(typeof(Settings), cfgPath);
            if (_settings == null)
            {
                _settings = new Settings();
            }

            foreach (QuadroConfiguration quadroConfiguration in _settings.AcdServers)
            {
                // Entries with an empty DbServer, IpAddress or DbUser are skipped without a log
                // line; DbPassword is not checked.
                if (!String.IsNullOrEmpty(quadroConfiguration.DbServer) && !String.IsNullOrEmpty(quadroConfiguration.IpAddress) && !String.IsNullOrEmpty(quadroConfiguration.DbUser))
                    _quadroList.Add(new AcdClient(quadroConfiguration.IpAddress, quadroConfiguration.Port, quadroConfiguration.DbServer, quadroConfiguration.DbPort, quadroConfiguration.DbUser, quadroConfiguration.DbPassword));
            }
            // This counts configured entries, including skipped ones. With 3 entries where 1 lacks
            // an IpAddress, it logs 3 and returns true while only 2 clients exist.
            LOG.Info("Loaded " + _settings.AcdServers.Count + " Server(s)");
            return _settings.AcdServers.Count > 0;
        }

        internal static bool StartCollectingData()
        {
            LOG.Info("Start Collecting ACD data");
            // Set before any thread starts; StopCollectingData and the watchdog both test this
            // flag.
            AcdClient.CollectData = true;
            int i = 0;
            foreach (AcdClient acdClient in _quadroList)
            {
                // DbStatus becomes "N" when the first database check fails and "Y" otherwise; the
                // client gets a thread either way.
                if (!AcdClient.CheckDatabaseForFirstTime(acdClient))
                {
                    acdClient.DbStatus = "N";
                }
                else
                    acdClient.DbStatus = "Y";
                // The status string joins the two values with a dash, so QuadroStatus "X" with
                // DbStatus "Y" gives "X-Y".
                AcdClient.SetConnectionStatus(acdClient, String.Format("{0}-{1}", acdClient.QuadroStatus, acdClient.DbStatus));
                AcdClient.DbCleanTables(acdClient);
                try
                {
                    System.Threading.Thread t = new System.Threading.Thread(AcdClient.CollectDataProc);
                    AcdClientProc.Add(t);
                    // Background threads do not keep the process alive on their own.
                    t.IsBackground = true;
                    // m_ThreadID matches this thread's index in AcdClientProc, which is how the
                    // watchdog finds the client for a dead slot.
                    acdClient.m_ThreadID = i;
                    t.Start(acdClient);
                    // Spins without sleeping until the new thread reports itself alive.
                    do { } while (!t.IsAlive);
                    ++i;
                }
                catch(Exception ex)
                {
                    LOG.Error("StartMonitoring: " + ex.ToString());
                }
            }
            //Watchdog logic starts. it is checking threads every 30 seconds
            mGuardTimer.AutoReset = false;
            // 30000 ms is 30 s. Because AutoReset is false, the timer fires once and
            // OnCheckTimerElapsed re-arms it, so checks never overlap.
            mGuardTimer.Interval = 30000;//in milliseconds
            mGuardTimer.Elapsed += new System.Timers.ElapsedEventHandler(OnCheckTimerElapsed);
            mGuardTimer.Enabled = true;
            // Returns true even when some threads failed to start; those failures are only logged.
            return true;
        }
        internal static void StopCollectingData()
        {
            // Returns at once when collection is not running, so a second call does nothing.
            if (!AcdClient.CollectData)
                return;
            LOG.Info("Stop Collecting ACD data");
            // Cleared first so that the watchdog neither restarts threads nor re-arms itself.
            AcdClient.CollectData = false;
            foreach (AcdClient acdClient in _quadroList)
            {
                acdClient.DisconnectFromQuadro();
            }
            mGuardTimer.Stop();
            // A copy, since the watchdog may be replacing a dead thread in the list meanwhile.
            foreach (System.Threading.Thread thread in AcdClientProc.ToArray())
            {
                // Waits up to 3 seconds per thread, so 4 clients can hold up stopping for up to 12
                // seconds.
                thread.Join(3000);
            }
        }
        //every timer interval we will check is threads are alive
        private static void OnCheckTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // The count is read once; slots are replaced in place and never added.
                int count = AcdClientProc.Count;
                for (int i = 0; i < count; i++)
                {
                    // if current thread is not alive we will restart it
                    if (!AcdClientProc[i].IsAlive)
                    {
                        // Finds the client assigned to slot i; if none matches or collection has
                        // stopped, the dead thread is left as it is.
                        foreach (AcdClient acdClient in _quadroList)
                        {
                            if (acdClient.m_ThreadID == i && AcdClient.CollectData)
                            {
                                try
                                {
                                    // The thread is no longer alive, so this Join does not wait,
                                    // and any exception it raises is ignored.
                                    AcdClientProc[i].Join(3000);
                                }
                                catch { }
                                try
                                {
                                    // The replacement reuses the slot, so the client keeps the
                                    // same m_ThreadID.
                                    AcdClientProc[i] = new System.Threading.Thread(AcdClient.CollectDataProc);
                                    AcdClientProc[i].IsBackground = true;

                                    acdClient.m_ThreadID = i;
                                    AcdClientProc[i].Start(acdClient);
                                    // Polls every 10 ms until the replacement is running.
                                    while (AcdClientProc[i].IsAlive != true)
                                        System.Threading.Thread.Sleep(10);
                                }
                                catch (Exception ex1)
                                {
                                    LOG.Error("OnCheckTimerElapsed: ReCreating Thread. " + ex1.ToString());
                                }
                                LOG.Info(String.Format("Restarting Client[{0}]", acdClient.ToString()));
                                // At most one client is restarted for each dead slot.
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                LOG.Error("OnCheckTimerError: " + ex.Message);
            }
            // The timer is re-armed only while collecting, so the watchdog cycle ends after
            // StopCollectingData.
            if (AcdClient.CollectData)
            {
                mGuardTimer.Start();
            }
        }
    }
}
