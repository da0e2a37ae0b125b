/*
 * Integration tests for settings loading, first-time database setup with per-host cleanup, and the
 * whole service run under mono-service against a separate device process. Each test relies on
 * TestBase to restore the settings file afterwards and to reach MySQL, the registry values and the
 * device's console output. Both database tests drop acd_db first, so its tables must be created
 * again by the code under test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AcdServiceConfigurator;
using Xunit;

namespace ACDService.Tests
{
    public class ServiceTests : TestBase
    {
        [Fact]
        public void LoadSettings_WithoutFile_GivesNoServers()
        {
            // With no file to read, LoadSettings must return false and leave the server list
            // empty.
            File.Delete(SettingsPath);

            Assert.False(Server.LoadSettings());
            Assert.Empty(Server._settings.AcdServers);
        }

        [Fact]
        public void DatabasePreparation_CreatesTables_AndCleaningRemovesOnlyThisHostsRows()
        {
            // Dropping the database first means the table count below can only pass if
            // CheckDatabaseForFirstTime creates the tables, not because of tables left by an
            // earlier run.
            Rows("DROP DATABASE IF EXISTS acd_db");
            // The device port is an unused one; this test only touches the database side of the
            // client.
            var client = new AcdClient("127.0.0.1", FreePort(), "127.0.0.1", 3306, "acd", "acd");

            Assert.True(AcdClient.CheckDatabaseForFirstTime(client));
            // Seven tables whose names start with stock_ are expected.
            Assert.Equal(7, Rows("SHOW TABLES FROM acd_db LIKE 'stock_%'").Count);

            // Each host gets one row in groups, agents and relations, so cleaning can be checked
            // against rows it must keep.
            foreach (string host in new[] { "127.0.0.1", "other" })
            {
                Rows(string.Format("INSERT INTO acd_db.stock_groups (Serv_Name, Group_Name) VALUES ('{0}', 'g');"
                    + "INSERT INTO acd_db.stock_agents (Serv_Name, Agent_Name) VALUES ('{0}', 'a');"
                    + "INSERT INTO acd_db.stock_relations (Serv_Name, Group_Name, Agent_Name) VALUES ('{0}', 'g', 'a')", host));
            }
            Assert.True(AcdClient.DbCleanTables(client));
            foreach (string table in new[] { "groups", "agents", "relations" })
            {
                Assert.Equal(new[] { "other" }, Rows("SELECT Serv_Name FROM acd_db.stock_" + table));
            }
        }

        /// <summary>
        /// The service as README starts it: entries with a database user become clients that
        /// report their link state in the registry, and a stop closes the device links.
        /// </summary>
        [Fact]
        public void Service_UnderMonoService_CollectsForCompleteEntries_AndStopClosesLinks()
        {
            Rows("DROP DATABASE IF EXISTS acd_db");
            int devicePort = FreePort();
            // closedDevice points at a port with no listener, withoutUser has a null database
            // user, and withDevice points at the port the Device below listens on.
            QuadroConfiguration closedDevice = Entry(FreePort()), withoutUser = Entry(FreePort(), null), withDevice = Entry(devicePort);
            foreach (QuadroConfiguration entry in new[] { closedDevice, withoutUser, withDevice })
            {
                // Clearing the registry values first means any value read later was written during
                // this run.
                SetRegistryStatus(entry, null);
            }
            WriteSettings(closedDevice, withoutUser, withDevice);

            // The service runs from a fresh copy of the test output without old logs, so acd.log
            // there holds only this run's lines.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !f.EndsWith(".log")))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string log = Path.Combine(dir, "acd.log");

            using (var device = new Device(devicePort, "group sales\n"))
            {
                // --no-daemon keeps the service in this process, so its Id can be signalled and
                // its exit awaited below.
                Process service = Process.Start(new ProcessStartInfo("mono-service", "-l:" + dir + "/lock -d:" + dir + " --no-daemon ACDService.exe") { UseShellExecute = false });
                // Waits up to 20 seconds for these exact status values on the two entries that
                // have a database user.
                WaitFor(() => RegistryStatus(withDevice) == "Y-Y" && RegistryStatus(closedDevice) == "N-Y", 20);
                Assert.Contains("Loaded 3 Server(s)", File.ReadAllText(log));
                // An entry without a database user gets no registry value.
                Assert.Null(RegistryStatus(withoutUser));
                Assert.Equal(7, Rows("SHOW TABLES FROM acd_db LIKE 'stock_%'").Count);

                // kill sends its default signal; the service must then exit within 20 seconds and
                // log its stop messages.
                Process.Start("kill", service.Id.ToString()).WaitForExit();
                Assert.True(service.WaitForExit(20000));
                string logText = File.ReadAllText(log);
                Assert.Contains("Signaled exiting.", logText);
                Assert.Contains("Stop Collecting ACD data", logText);
                Assert.DoesNotContain("Unusual command ID", logText);
                // The device process must report within 5 seconds that the client closed its link.
                WaitFor(() => device.Said("Client link closed"), 5);
            }
            Directory.Delete(dir, true);
        }
    }
}
