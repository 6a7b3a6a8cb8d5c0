/*
 * Starts one RVServerService for the test classes of the Service collection and lets them act as
 * the terminal and read what the service did. The event log is pointed at a fresh folder before
 * the service exists, and the fake terminal listens before the settings file naming it is written.
 * The sysparam row is made active before OnStart. Tests then check results through three channels:
 * lines on the terminal socket, the event log files LogEntries counts, and MySQL rows read by
 * Query.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace RVServerService.Tests
{
    /// <summary>
    /// The service as mono-service starts it (constructor, then OnStart) with a settings file written
    /// here, a TcpListener playing the terminal and a second address where nothing listens.
    /// </summary>
    public sealed class ServiceFixture
    {
        /// <summary>
        /// A new folder each run, so the entries LogEntries counts come only from this run's
        /// service.
        /// </summary>
        public static readonly string EventLogFolder = Path.Combine(Path.GetTempPath(), "rvserver-tests-" + Guid.NewGuid());
        private const string Db = "server=localhost;database=rvadmin;user id=rvadmin;password=<password>;";
        /// <summary>
        /// Port 0 lets the system pick a free port; the chosen one is read back from LocalEndpoint.
        /// </summary>
        private readonly TcpListener terminal = new TcpListener(IPAddress.Loopback, 0);
        public readonly string TerminalAddress, DeadAddress;
        public readonly RVServerService Service;
        /// <summary>
        /// Set by the accept thread and read by tests, and replaced on every reconnect, hence
        /// volatile.
        /// </summary>
        public volatile TcpClient Peer;
        private StreamReader peerReader;

        public ServiceFixture()
        {
            // Mono's event log reads MONO_EVENTLOG_TYPE; local:folder makes it keep entries as
            // files under that folder, in one subfolder per log, which LogEntries reads.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogFolder);
            terminal.Start();
            TerminalAddress = "127.0.0.1:" + ((IPEndPoint)terminal.LocalEndpoint).Port;
            var dead = new TcpListener(IPAddress.Loopback, 0);
            // Binding a free port and releasing it at once gives an address that refuses
            // connections.
            dead.Start();
            DeadAddress = "127.0.0.1:" + ((IPEndPoint)dead.LocalEndpoint).Port;
            dead.Stop();
            new Thread(AcceptTerminalConnections) { IsBackground = true }.Start();

            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Directory.CreateDirectory(data);
            // The IP line has spaces, an empty entry and the terminal twice.
            // StartReadsSettingsAndStopLogs expects this to become just TerminalAddress, then
            // DeadAddress.
            File.WriteAllText(Path.Combine(data, "RVservconfig.ini"),
                $"[Connection]\nIP= {TerminalAddress} ,, {TerminalAddress},{DeadAddress}\nRecconect interval=1\n[Database]\nIP=127.0.0.1\n");
            // A paused row left by an earlier run would otherwise keep the service from reading
            // the terminal, as PausedServiceLeavesTheTerminalAloneUntilResumed shows.
            Exec("update sysparam set aktivan = 1");
            Service = new RVServerService();
            // OnStart is not public, so it is reached through Call, with an empty argument array.
            Call("OnStart", new object[] { new string[0] });
            Assert.True(Eventually(() => Peer != null), "the service did not connect to the terminal");
        }

        public void Call(string method, params object[] args)
        {
            // Only non-public instance methods are found; a public method name gives null here and
            // so a NullReferenceException.
            typeof(RVServerService).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Service, args);
        }

        private void AcceptTerminalConnections()
        {
            while (true)
            {
                var client = terminal.AcceptTcpClient();
                // With this timeout, Receive fails after 15 s instead of blocking a test forever
                // when the service sends nothing.
                client.ReceiveTimeout = 15000;
                // peerReader is written before the volatile Peer, so a test that sees the new Peer
                // also reads through the new reader. Old connections are not closed here.
                peerReader = new StreamReader(client.GetStream());
                Peer = client;
            }
        }

        /// <summary>Types a line at the terminal.</summary>
        public void Send(string line)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(line + "\n");
            Peer.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>The next line the service sent to the terminal.</summary>
        public string Receive()
        {
            return peerReader.ReadLine();
        }

        /// <summary>A record as the terminal sends it: inout 1 is an exit.</summary>
        public static string Record(DateTime at, object employee, int inout)
        {
            // For example, employee 12 leaving gives the stamp followed by ,12,0,1,0,1,0.
            return $"{at:yyyy-MM-dd HH:mm:ss},{employee},0,1,0,{inout},0";
        }

        /// <summary>
        /// date at the current time of day. Records stamped with another hour take the server's
        /// time, so this waits out the end of an hour (and the first minutes of a day).
        /// </summary>
        public static DateTime Now(DateTime date)
        {
            // At 13:59:45 this sleeps until 14:00:00, and at 00:01:10 until 00:03:00, so a swipe
            // and its check fall within one hour and one day.
            while ((DateTime.Now.Minute == 59 && DateTime.Now.Second >= 40) || (DateTime.Now.Hour == 0 && DateTime.Now.Minute < 3))
            {
                Thread.Sleep(1000);
            }
            DateTime now = DateTime.Now;
            // Only the date part of the argument is used: Now(DateTime.Today.AddDays(-20)) gives
            // the day twenty days back at the current clock time.
            return date.Date + new TimeSpan(now.Hour, now.Minute, now.Second);
        }

        /// <summary>Sends the record and waits until the service has handled it (written it to the database).</summary>
        public void Swipe(DateTime at, int employee, int inout)
        {
            Func<int> handled = () => LogEntries($"Log read at {at:yyyy-MM-dd HH:mm:ss} from IP: {TerminalAddress} Employee NO: {employee}");
            // Counting before the send keeps earlier swipes with the same stamp from passing the
            // check.
            int before = handled();
            Send(Record(at, employee, inout));
            Assert.True(Eventually(() => handled() > before), "swipe not handled");
        }

        public static bool Eventually(Func<bool> condition, int seconds = 15)
        {
            // Polls every 200 ms until the deadline, then tries once more, so a condition that
            // turns true during the last sleep still passes.
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
            {
                if (condition()) return true;
            }
            return condition();
        }

        public static int LogEntries(string text)
        {
            string folder = Path.Combine(EventLogFolder, "RVServerLOG");
            // Counts files holding the text, not occurrences, and gives 0 while the service has
            // logged nothing yet.
            return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.log").Count(f => File.ReadAllText(f).Contains(text)) : 0;
        }

        public static DataTable Query(string sql, params object[] args)
        {
            using (var conn = new MySqlConnection(Db))
            {
                var cmd = new MySqlCommand(sql, conn);
                // Arguments bind by position to @p0, @p1 and so on.
                for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i]);
                var table = new DataTable();
                // Fill opens and closes the connection itself and runs every statement in the
                // text, so Exec sends deletes, inserts and updates through it too.
                new MySqlDataAdapter(cmd).Fill(table);
                return table;
            }
        }

        public static void Exec(string sql, params object[] args)
        {
            Query(sql, args);
        }

        public static long Count(string sql, params object[] args)
        {
            return Convert.ToInt64(Query(sql, args).Rows[0][0]);
        }
    }

    /// <summary>
    /// Every class marked Collection("Service") shares this one fixture, and xUnit runs those
    /// classes one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
