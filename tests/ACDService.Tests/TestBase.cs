/*
 * Shared base for the service tests: it snapshots the settings file when a test instance is built
 * and puts it back in Dispose. The helpers build and save server entries, run SQL, read and set
 * the registry values the service writes, poll a condition, pick a port, and run the device
 * program as a process while collecting its console lines. Parallel runs are disabled for the
 * assembly because all tests share one settings file, one registry key, one database and loopback
 * ports.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AcdServiceConfigurator;
using Microsoft.Win32;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ACDService.Tests
{
    /// <summary>
    /// Helpers for the tests, which need MariaDB with the acd user (README) and MONO_IOMAP=all.
    /// Each test puts back the settings.cfg that was there before it.
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        /// <summary>
        /// The folder path is joined with backslashes by hand, and only the file name is added with
        /// Path.Combine.
        /// </summary>
        protected static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Daldator Technologies\\ACD Service", "settings.cfg");
        /// <summary>
        /// The initializer runs each time a test instance is built, before the test body, so the
        /// snapshot is the file as it was before the test.
        /// </summary>
        readonly string savedSettings = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;

        public virtual void Dispose()
        {
            // A null snapshot means no file existed, so the file the test wrote is deleted to
            // restore that state.
            if (savedSettings != null)
                File.WriteAllText(SettingsPath, savedSettings);
            else
                File.Delete(SettingsPath);
        }

        /// <summary>
        /// The defaults give a complete entry; passing null for dbUser gives an entry without a
        /// database user.
        /// </summary>
        protected static QuadroConfiguration Entry(int port, string dbUser = "acd", int dbPort = 3306)
        {
            return new QuadroConfiguration { IpAddress = "127.0.0.1", Port = port, DbServer = "127.0.0.1", DbPort = dbPort, DbUser = dbUser, DbPassword = "acd" };
        }

        protected static void WriteSettings(params QuadroConfiguration[] servers)
        {
            var settings = new Settings();
            settings.AcdServers.AddRange(servers);
            settings.Save(SettingsPath);
        }

        /// <summary>
        /// Runs SQL as the acd user and gives each row as its values joined by '|'.
        /// </summary>
        protected static List<string> Rows(string sql)
        {
            // The connection names no database, so SQL must qualify tables with acd_db and can
            // drop and create it.
            using (var connection = new MySqlConnection("server=127.0.0.1;port=3306;uid=acd;pwd=acd"))
            {
                connection.Open();
                var rows = new List<string>();
                // Statements that return no rows, such as DROP or INSERT, give an empty list; a
                // row ("g", 1) becomes "g|1".
                using (var reader = new MySqlCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                }
                return rows;
            }
        }

        /// <summary>
        /// The status that the service wrote for the entry, or null.
        /// </summary>
        protected static string RegistryStatus(QuadroConfiguration entry)
        {
            // The key is opened read-only; if it has never been created, null is returned.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Daldator Technologies\ACD Service\Configs"))
            {
                // The value name is entry.ToString(), so status is looked up per entry.
                return key == null ? null : (string)key.GetValue(entry.ToString());
            }
        }

        protected static void SetRegistryStatus(QuadroConfiguration entry, string status)
        {
            // CreateSubKey opens the key for writing and creates it when absent.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Daldator Technologies\ACD Service\Configs"))
            {
                // Passing false makes DeleteValue ignore a value that does not exist.
                if (status == null)
                    key.DeleteValue(entry.ToString(), false);
                else
                    key.SetValue(entry.ToString(), status);
            }
        }

        protected static void WaitFor(Func<bool> condition, int seconds)
        {
            // Checks every 100 ms, up to seconds * 10 times, stopping early once true; for 20
            // seconds that is at most 200 checks.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            // The final check turns a timeout into a failed assertion.
            Assert.True(condition());
        }

        protected static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so the caller can
            // bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The device stand-in from stubs/, run as its own process on the given data.
        /// </summary>
        protected class Device : IDisposable
        {
            /// <summary>
            /// Lines are added on the output event thread and read by Said, so both lock this list.
            /// </summary>
            readonly List<string> output = new List<string>();
            readonly Process process;

            public Device(int port, string data)
            {
                // The data goes to a temp file whose path is passed with the port as the program's
                // arguments.
                string file = Path.GetTempFileName();
                File.WriteAllText(file, data);
                // The working directory is the test output folder, so the relative AcdDevice.exe
                // path resolves there.
                process = Process.Start(new ProcessStartInfo("mono", string.Format("AcdDevice.exe {0} {1}", port, file))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                // At end of stream e.Data is null; Said skips null entries.
                process.OutputDataReceived += (sender, e) => { lock (output) output.Add(e.Data); };
                process.BeginOutputReadLine();
                // The constructor returns only after the process printed a line starting with
                // "Listening", within 10 seconds.
                WaitFor(() => Said("Listening"), 10);
            }

            /// <summary>
            /// Matches by prefix against every line received so far.
            /// </summary>
            public bool Said(string text)
            {
                lock (output)
                    return output.Any(line => line != null && line.StartsWith(text));
            }

            public void Dispose()
            {
                // The process is killed if still running, then awaited so it has ended before the
                // next test.
                if (!process.HasExited)
                    process.Kill();
                process.WaitForExit();
            }
        }
    }
}
