/*
 * Drives the shared service through whole swipes and checks what lands in MySQL: the log table,
 * presence in zaposleni, worked days in obradjeni_dani, and pushes to SignalR monitors on port
 * 8080. Each test owns an employee id from 901 to 904, and Employee clears that id's rows first so
 * a rerun starts clean. Dates lie 20, 30 or 40 days back, or within the past week, and times come
 * from ServiceFixture.Now so each record carries the current time of day.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Xunit;

namespace RVServerService.Tests
{
    [Collection("Service")]
    public class SwipeTests
    {
        private readonly ServiceFixture service;

        public SwipeTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>A new sector with an employee; schedules are (pocetak, kraj, pocetaksub, krajsub, pocetakned, krajned).</summary>
        private static int Employee(int id, params string[][] schedules)
        {
            // The deletes run before the inserts, and the sector is named after the id, so a rerun
            // does not duplicate it.
            ServiceFixture.Exec("delete from log where rb = @p0; delete from obradjeni_dani where zaposleniid = @p0; delete from zaposleni where id = @p0;"
                + " delete from sektori where naziv = @p1; insert into sektori(naziv) values (@p1)", id, "Sektor " + id);
            // The sector just inserted is taken to be the one with the highest id.
            int sector = (int)ServiceFixture.Count("select max(id) from sektori");
            ServiceFixture.Exec("insert into zaposleni(id, brojkartice, ime, prezime, sektorid) values (@p0, @p1, 'Ime', 'Prezime', @p2)", id, "K" + id, sector);
            foreach (string[] s in schedules)
            {
                ServiceFixture.Exec("insert into radnovreme(pocetak, kraj, pocetaksub, krajsub, pocetakned, krajned) values (@p0, @p1, @p2, @p3, @p4, @p5)", s);
                // Each schedule row is linked to the sector through rvsektori, using the highest
                // radnovreme id, which is the row just inserted.
                ServiceFixture.Exec("insert into rvsektori values (@p0, (select max(id) from radnovreme))", sector);
            }
            return sector;
        }

        private static DataRow Day(int employee, DateTime date)
        {
            // Newest row first, so Rows[0] is the latest row for that day; this throws when there
            // is none.
            return ServiceFixture.Query("select * from obradjeni_dani where zaposleniid = @p0 and datum = @p1 order by id desc", employee, date.Date).Rows[0];
        }

        private static DateTime On(DayOfWeek day)
        {
            // Starts a week back and walks forward, so the result lies 7 to 1 days before today.
            // On a Wednesday, On(Monday) is two days back and On(Wednesday) is seven.
            DateTime date = DateTime.Today.AddDays(-7);
            while (date.DayOfWeek != day) date = date.AddDays(1);
            return date;
        }

        [Fact]
        public async Task SwipeIsLoggedMarksPresenceAndReachesMonitors()
        {
            Employee(901);
            // Port 8080 is where the service logged its server as running.
            using (var monitor = new HubConnection("http://127.0.0.1:8080"))
            {
                Employee pushed = null;
                monitor.CreateHubProxy("MonitorHub").On<Employee>("Send", e => pushed = e);
                await monitor.Start(new ServerSentEventsTransport());

                // A record whose date does not parse is dropped, and the terminal is still read.
                service.Send("0000-00-00 00:00:00,901,0,1,0,0,0");
                DateTime at = ServiceFixture.Now(DateTime.Today);
                service.Swipe(at, 901, 0);
                var row = ServiceFixture.Query("select * from log where rb = '901'").Rows[0];
                // The whole row is compared in column order, so a new column in log breaks this
                // assertion.
                Assert.Equal(new object[] { "K901", "Ime", "Prezime", "Sektor 901", "901", "1", at.Date, at.TimeOfDay, "0", "0", 901, "901" }, row.ItemArray);
                // An entry (inout 0) sets prisutan to 1, and the exit below sets it back to 0.
                Assert.Equal(1L, ServiceFixture.Count("select prisutan from zaposleni where id = 901"));
                Assert.True(ServiceFixture.Eventually(() => pushed != null));
                Assert.Equal(new[] { "Ime", "Sektor 901", "0" }, new[] { pushed.Ime, pushed.Sektor, pushed.Ui });
            }

            service.Swipe(ServiceFixture.Now(DateTime.Today), 901, 1);
            Assert.Equal(0L, ServiceFixture.Count("select prisutan from zaposleni where id = 901"));

            // 999003 has no zaposleni row, yet the swipe is still logged, with null names and
            // IDRadnika.
            service.Swipe(ServiceFixture.Now(DateTime.Today), 999003, 0);
            var unknown = ServiceFixture.Query("select ime, prezime, IDRadnika from log where rb = '999003'").Rows[0];
            Assert.All(unknown.ItemArray, value => Assert.Equal(DBNull.Value, value));
        }

        [Fact]
        public void EntriesAndExitsMakeWorkedDays()
        {
            Employee(902);
            DateTime entry = ServiceFixture.Now(DateTime.Today.AddDays(-20));
            service.Swipe(entry, 902, 0);
            // A second entry on the same day adds no row and leaves the first entry's times in
            // place.
            service.Swipe(ServiceFixture.Now(entry), 902, 0);
            Assert.Equal(1L, ServiceFixture.Count("select count(*) from obradjeni_dani where zaposleniid = 902 and datum = @p0", entry.Date));
            var day = Day(902, entry);
            Assert.Equal(new object[] { entry, entry }, new[] { day["vremeulaska"], day["korigovanovu"] });

            // An entry 8 h before an exit (yesterday's when the exit is before 08:00) is closed by it.
            DateTime exit = ServiceFixture.Now(DateTime.Today.AddDays(-30));
            // For an exit at 07:30, the open entry is at 23:30 on the day before, and that is the
            // datum under which the row is filed and looked up.
            ServiceFixture.Exec("insert into obradjeni_dani(zaposleniid, datum, vremeulaska, korigovanovu) values (902, @p0, @p1, @p1)", exit.AddHours(-8).Date, exit.AddHours(-8));
            service.Swipe(exit, 902, 1);
            // A repeated exit must leave the closed row as it was.
            service.Swipe(ServiceFixture.Now(exit), 902, 1);
            day = Day(902, exit.AddHours(-8));
            // The worked hours come to 8.00 and the day type to RD.
            Assert.Equal(new object[] { exit, exit, 8.00m, "RD" }, new[] { day["vremeizlaska"], day["korigovanovi"], day["satiukupno"], day["tipdana"] });
            Assert.Equal(1L, ServiceFixture.Count("select count(*) from obradjeni_dani where zaposleniid = 902 and vremeizlaska is not null"));

            // 14 h after the open entry the exit stands alone.
            DateTime late = ServiceFixture.Now(DateTime.Today.AddDays(-40));
            ServiceFixture.Exec("insert into obradjeni_dani(zaposleniid, datum, vremeulaska, korigovanovu) values (902, @p0, @p1, @p1)", late.AddHours(-14).Date, late.AddHours(-14));
            // The exit gets its own row on its own date with no entry, and the earlier row stays
            // open.
            service.Swipe(late, 902, 1);
            day = Day(902, late);
            Assert.Equal(new object[] { DBNull.Value, late }, new[] { day["vremeulaska"], day["vremeizlaska"] });
            Assert.Equal(1L, ServiceFixture.Count("select count(*) from obradjeni_dani where zaposleniid = 902 and vremeulaska = @p0 and vremeizlaska is null", late.AddHours(-14)));
        }

        [Fact]
        public void TimesSnapToTheSectorsShifts()
        {
            DateTime monday = ServiceFixture.Now(On(DayOfWeek.Monday));
            // t gives monday's time of day shifted by whole minutes. Now avoids the first three
            // minutes of a day, so t(-2) stays on the same day.
            string t(int minutes) => monday.AddMinutes(minutes).ToString("HH:mm:ss");
            // The first schedule has only a Saturday end, t(-2). The second has a weekday start
            // t(2), a Saturday start t(-2) and a Sunday start t(30).
            Employee(903,
                new[] { "00:00:00", "00:00:00", "00:00:00", t(-2), "00:00:00", "00:00:00" },
                new[] { t(2), "00:00:00", t(-2), "00:00:00", t(30), "00:00:00" });

            service.Swipe(monday, 903, 0);
            // An entry 2 min before the shift start is corrected up to that start.
            Assert.Equal(monday.AddMinutes(2), Day(903, monday)["korigovanovu"]);

            DateTime saturday = ServiceFixture.Now(On(DayOfWeek.Saturday));
            service.Swipe(saturday, 903, 1);
            // An exit just after the Saturday end t(-2) is corrected back to it.
            Assert.Equal(saturday.Date + TimeSpan.Parse(t(-2)), Day(903, saturday)["korigovanovi"]);

            DateTime sunday = ServiceFixture.Now(On(DayOfWeek.Sunday));
            service.Swipe(sunday, 903, 0);
            // An entry 30 min before the Sunday start is kept unchanged.
            Assert.Equal(sunday, Day(903, sunday)["korigovanovu"]);
        }

        [Fact]
        public void PausedServiceLeavesTheTerminalAloneUntilResumed()
        {
            Employee(904);
            // aktivan 0 pauses the service, and poruka appears in the pause log entry.
            ServiceFixture.Exec("update sysparam set aktivan = 0, poruka = 'Odrzavanje'");
            try
            {
                Assert.True(ServiceFixture.Eventually(() => ServiceFixture.LogEntries("RV Server service paused! Odrzavanje") > 0));
                service.Send(ServiceFixture.Record(ServiceFixture.Now(DateTime.Today), 904, 0));
                // The record waits out 7 s that would be enough to handle it if the service were
                // reading.
                System.Threading.Thread.Sleep(7000);
                Assert.Equal(0L, ServiceFixture.Count("select count(*) from log where rb = '904'"));
                // The pause is logged only once, even though the service stays paused.
                Assert.Equal(1, ServiceFixture.LogEntries("RV Server service paused! Odrzavanje"));
            }
            finally
            {
                // The row is restored even on failure, because every test in the collection shares
                // this service.
                ServiceFixture.Exec("update sysparam set aktivan = 1");
            }
            Assert.True(ServiceFixture.Eventually(() => ServiceFixture.LogEntries("RV Server service resumed!") == 1));
            // The record sent during the pause is logged once, after the resume.
            Assert.True(ServiceFixture.Eventually(() => ServiceFixture.Count("select count(*) from log where rb = '904'") == 1));
        }
    }
}
