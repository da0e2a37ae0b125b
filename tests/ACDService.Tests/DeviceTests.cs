using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AcdServiceConfigurator;
using Xunit;

namespace ACDService.Tests
{
    /// <summary>
    /// One collector against the device stand-in, started as Server.StartCollectingData starts it.
    /// </summary>
    public class DeviceTests : TestBase
    {
        const string Data = "group sales\ngroup support\nagent alice Alice Smith\nagent bob Bob Jones\nagent carol Carol White\n"
            + "member sales alice 1\nmember sales bob 2\nmember support bob 1\nmember support carol 3\n";

        AcdClient client;
        Thread collector;

        void StartCollecting(QuadroConfiguration entry)
        {
            client = new AcdClient(entry.IpAddress, entry.Port, entry.DbServer, entry.DbPort, entry.DbUser, entry.DbPassword);
            // DbStatus comes from the first database check and is set before the tables are
            // cleaned and the collector thread starts.
            client.DbStatus = AcdClient.CheckDatabaseForFirstTime(client) ? "Y" : "N";
            AcdClient.DbCleanTables(client);
            AcdClient.CollectData = true;
            collector = new Thread(AcdClient.CollectDataProc) { IsBackground = true };
            collector.Start(client);
        }

        public override void Dispose()
        {
            // Join waits at most 3 seconds; the thread is a background one, so it cannot keep the
            // test process alive.
            if (client != null)
            {
                AcdClient.CollectData = false;
                client.DisconnectFromQuadro();
                collector.Join(3000);
            }
            base.Dispose();
        }

        [Fact]
        public void Connect_LoadsGroupsAgentsRelationsAndClockDifference()
        {
            QuadroConfiguration entry = Entry(FreePort());
            using (new Device(entry.Port, Data))
            {
                StartCollecting(entry);
                // The wait ends when all four Data memberships have a Status. The registry status
                // is expected as link state then database state: Y-Y when both are up.
                WaitFor(() => Rows("SELECT * FROM acd_db.stock_relations WHERE Status IS NOT NULL").Count == 4, 10);
                WaitFor(() => RegistryStatus(entry) == "Y-Y", 5);
            }
            Assert.Equal(new[] { "sales|1", "support|1" }, Rows("SELECT Group_Name, State+0 FROM acd_db.stock_groups ORDER BY Group_Name"));
            Assert.Equal(new[] { "alice|Alice Smith", "bob|Bob Jones", "carol|Carol White" },
                Rows("SELECT Agent_Name, Agent_FullName FROM acd_db.stock_agents ORDER BY Agent_Name"));
            Assert.Equal(new[] { "sales|alice|1|1", "sales|bob|1|2", "support|bob|1|1", "support|carol|1|3" },
                Rows("SELECT Group_Name, Agent_Name, State+0, Status FROM acd_db.stock_relations ORDER BY Group_Name, Agent_Name"));
            Assert.Single(Rows("SELECT TimeDiff FROM acd_db.stock_time WHERE Serv_Name='127.0.0.1' AND ABS(TimeDiff) < 5"));
        }

        [Fact]
        public void Events_AreRecorded()
        {
            // Starting without acd_db means every row checked below came from this run.
            Rows("DROP DATABASE IF EXISTS acd_db");
            QuadroConfiguration entry = Entry(FreePort());
            string events = "event 1500 status sales alice 4\n"
                + "event 100 status support dave 2\n"
                + "event 100 cdr sales alice 1700000000 5 60 5551234 guid-0001 2 1\n"
                + "event 100 call sales bob call-0001 1 0 3\n"
                + "event 100 groupupdate support 0\n"
                + "event 100 agentupdate sales bob 0\n"
                + "event 100 overallagentupdate dave 1 Dave Brown\n"
                + "event 100 overallagentupdate alice 1 Alice Green\n";
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acd.log");
            // Only log text written after this point is checked, since acd.log can hold earlier
            // runs.
            int logStart = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            using (var device = new Device(entry.Port, Data + events))
            {
                StartCollecting(entry);
                WaitFor(() => device.Said("Sent event overallagentupdate alice"), 15);
                WaitFor(() => Rows("SELECT * FROM acd_db.stock_agents WHERE Agent_FullName='Alice Green'").Count == 1, 5);
            }
            // the group-disable update of the relations is valid SQL
            Assert.DoesNotContain("Error on DbAgentOnGroupRelation", File.ReadAllText(log).Substring(logStart));
            // the status change closes alice's earlier interval; dave had no relation row, so his is empty
            Assert.Equal(new[] { "sales|alice|1|1", "support|dave|2|0" },
                Rows("SELECT Group_Name, Agent_Name, Status, TimeEnd - TimeStart > 0 FROM acd_db.stock_status ORDER BY ID"));
            // Trace: groupupdate support 0 set bob, carol and dave in support to State 0, and
            // agentupdate sales bob 0 did the same for sales bob. Dave's row came from his status
            // event, and alice's status is now 4.
            Assert.Equal(new[] { "sales|alice|1|4", "sales|bob|0|2", "support|bob|0|1", "support|carol|0|3", "support|dave|0|2" },
                Rows("SELECT Group_Name, Agent_Name, State+0, Status FROM acd_db.stock_relations ORDER BY Group_Name, Agent_Name"));
            // The cdr fields map in order: start 1700000000, queue 5, call 60, caller, GUID, state
            // 2, reason 1. That gives Queue_Dur 5 and Call_Dur 60.
            Assert.Equal(new[] { "sales|alice|1700000000|60|5551234|guid-0001|2|1|5" },
                Rows("SELECT Group_Name, Agent_Name, Timestamp, Call_Dur, Caller_Usur, Call_GUID, Call_State, Close_Reason, Queue_Dur FROM acd_db.stock_cdr"));
            Assert.Equal(new[] { "sales|bob|call-0001|1|0" }, Rows("SELECT Group_Name, Agent_Name, Call_ID, Call_State, Close_Reason FROM acd_db.stock_calls"));
            // The call event's queue size of 3 lands on sales; support was disabled by its
            // groupupdate.
            Assert.Equal(new[] { "sales|1|3", "support|0|0" }, Rows("SELECT Group_Name, State+0, Calls_inQueue FROM acd_db.stock_groups ORDER BY Group_Name"));
            // overallagentupdate renames alice and adds dave, whose full name is every word after
            // the status.
            Assert.Equal(new[] { "alice|Alice Green", "bob|Bob Jones", "carol|Carol White", "dave|Dave Brown" },
                Rows("SELECT Agent_Name, Agent_FullName FROM acd_db.stock_agents ORDER BY Agent_Name"));
        }

        [Fact]
        public void LinkLoss_IsReported_AndTheCollectorReconnectsAndLoadsAgain()
        {
            QuadroConfiguration entry = Entry(FreePort());
            using (new Device(entry.Port, Data))
            {
                StartCollecting(entry);
                WaitFor(() => RegistryStatus(entry) == "Y-Y", 10);
            }
            WaitFor(() => RegistryStatus(entry) == "N-Y", 5);
            // With the groups table emptied, the two rows awaited next can only come from a fresh
            // load after reconnecting.
            Rows("DELETE FROM acd_db.stock_groups");

            using (var device = new Device(entry.Port, Data))
            {
                WaitFor(() => Rows("SELECT * FROM acd_db.stock_groups").Count == 2, 40);

                AcdClient.CollectData = false;
                client.DisconnectFromQuadro();
                WaitFor(() => device.Said("Client link closed"), 5);
            }
        }

        [Fact]
        public void DatabaseDownAtStart_IsPreparedAndLoadedOnceItIsBack()
        {
            // Creating acd_db first lets the DROP TABLE succeed on a fresh server. With
            // stock_groups gone, its two rows below show that the tables were prepared after the
            // database came back.
            Rows("CREATE DATABASE IF NOT EXISTS acd_db; DROP TABLE IF EXISTS acd_db.stock_groups");
            // The entry's database port is a free port with no listener, so the database is
            // unreachable at start and the status is expected to be Y-N.
            QuadroConfiguration entry = Entry(FreePort(), "acd", FreePort());
            using (new Device(entry.Port, Data))
            {
                StartCollecting(entry);
                WaitFor(() => RegistryStatus(entry) == "Y-N", 10);

                // A listener on that same port, forwarding to MariaDB on 3306, brings the database
                // back without changing the entry.
                var database = new TcpListener(IPAddress.Loopback, entry.DbPort);
                database.Start();
                new Thread(() => ForwardToDatabase(database)) { IsBackground = true }.Start();
                try
                {
                    WaitFor(() => RegistryStatus(entry).EndsWith("-Y"), 20);
                    WaitFor(() => Rows("SELECT * FROM acd_db.stock_groups").Count == 2, 10);
                }
                finally
                {
                    // Stopping in finally frees the port even when a wait fails. It also makes
                    // AcceptTcpClient throw, which ends ForwardToDatabase.
                    database.Stop();
                }
            }
        }

        /// <summary>
        /// Plays MariaDB on another port: each connection is passed on to the real server.
        /// </summary>
        static void ForwardToDatabase(TcpListener listener)
        {
            // AcceptTcpClient throws once the listener is stopped; swallowing that ends the
            // thread.
            try
            {
                while (true)
                {
                    TcpClient inbound = listener.AcceptTcpClient();
                    var outbound = new TcpClient("127.0.0.1", 3306);
                    // Each direction is copied by its own task. When one direction ends, the
                    // opposite socket is closed, which ends the other copy too.
                    inbound.GetStream().CopyToAsync(outbound.GetStream()).ContinueWith(t => outbound.Close());
                    outbound.GetStream().CopyToAsync(inbound.GetStream()).ContinueWith(t => inbound.Close());
                }
            }
            catch (Exception)
            {
            }
        }

        [Fact]
        public void BodyLargerThanTheBuffer_DropsTheLink()
        {
            // Port 0 lets the system pick a free port; the test then plays the device itself with
            // raw bytes.
            var device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            StartCollecting(Entry(((IPEndPoint)device.LocalEndpoint).Port));
            using (Socket link = device.AcceptSocket())
            {
                // response to ACD_GROUPS_GET whose size gives a body of 5000 bytes
                byte[] header = { 0, 6, 0, 1, 0, 5, 0, 0, 0, 0, 0, 1, 0, 0, 0x13, 0x9c, 0, 0, 0, 0 };
                link.Send(header);
                // the client closes the link instead of reading past its buffer
                link.ReceiveTimeout = 5000;
                var buffer = new byte[4096];
                // Receive returns 0 when the client closes the link, which ends the loop; anything
                // the collector sends meanwhile is discarded. If nothing arrives for 5 seconds,
                // Receive throws and the test fails instead of hanging.
                while (link.Receive(buffer) > 0)
                {
                }
            }
            device.Stop();
        }

        [Fact]
        public void MessagesWithoutBodyOrWithAFailureReason_AndSplitReads_KeepTheStreamInStep()
        {
            var device = new TcpListener(IPAddress.Loopback, 0);
            device.Start();
            StartCollecting(Entry(((IPEndPoint)device.LocalEndpoint).Port));
            using (Socket link = device.AcceptSocket())
            {
                // ACD_CONFIG_SUBSCRIBE confirmation with no body, then ACD_STATUS_NOTIFY with reason
                // ACD_FAILURE and a 36-byte body, then the first half of an ACD_GROUPS_GET header
                var first = new byte[86];
                // The 86 bytes hold a 20-byte header at 0, a 20-byte header with a 36-byte body at
                // 20, and the first 10 header bytes at 76.
                new byte[] { 0, 6, 0, 1, 0, 3, 0, 0, 0, 0, 0, 1, 0, 0, 0, 20, 0, 0, 0, 0 }.CopyTo(first, 0);
                new byte[] { 0, 6, 0, 2, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0, 56, 0, 0, 0, 0 }.CopyTo(first, 20);
                new byte[] { 0, 6, 0, 1, 0, 5, 0, 0, 0, 0 }.CopyTo(first, 76);
                link.Send(first);
                // The pause makes the first 10 header bytes likely to reach the client in a
                // separate read from the rest.
                Thread.Sleep(300);
                // the rest of that header and its body: one group, "sales"
                var rest = new byte[30];
                // The unset bytes of rest stay zero, padding the group name the way Wire.Name pads
                // names.
                new byte[] { 0, 3, 0, 0, 0, 40, 0, 0, 0, 0, 0, 0, 0, 1, (byte)'s', (byte)'a', (byte)'l', (byte)'e', (byte)'s' }.CopyTo(rest, 0);
                link.Send(rest);
                // Finding sales shows the client stayed in step through the bodiless confirmation,
                // the failure-reason event and the split header.
                WaitFor(() => Rows("SELECT * FROM acd_db.stock_groups WHERE Group_Name='sales'").Count == 1, 10);
            }
            device.Stop();
        }
    }
}
