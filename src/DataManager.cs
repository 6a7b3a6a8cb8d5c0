/*
 * Turns each real-time swipe read from the devices into database records and a live SignalR
 * broadcast. The constructor loads three timing parameters into static fields, subscribes
 * proccessData to DeviceCommunicator's RTLogRead event and starts a 3-second timer. Each tick,
 * RtLogTimer checks whether the service is active and polls each connected device, which raises
 * RTLogRead for every record whose second field isn't "0". proccessData writes a log row, sets the
 * employee's presence flag and opens or closes a row in obradjeni_dani, using KorekcijaVremena to
 * snap the swipe to the sector's scheduled start or end. ConvertDateTimeFromRtLog unpacks the
 * device time format that DeviceCommunicator.SetParameter packs.
 */
using Microsoft.AspNet.SignalR;
using MySql.Data.MySqlClient;
using RVServerService.SignalR;
using System;
using System.Data;
using System.Timers;

namespace RVServerService
{
    public class DataManager
    {
        #region Private Membars
        /// <summary>
        /// Repeating 3000 ms timer that drives RtLogTimer. Both RtLogTimer and proccessData switch
        /// it off while they work and back on when done. Because proccessData runs inside
        /// RtLogTimer's poll, its finally block can re-enable the timer before that poll has
        /// finished.
        /// </summary>
        private System.Timers.Timer _readRtLogTimer;
        /// <summary>
        /// Serializes the device polling loop in RtLogTimer across timer callbacks, which
        /// System.Timers.Timer raises on thread-pool threads.
        /// </summary>
        private object locker = new object();
        /// <summary>
        /// MySQL connection string whose "localhost" is swapped for
        /// DeviceCommunicator.Instance.dbServer when that is set. Once it has been swapped, later
        /// Replace calls find no "localhost" and leave it unchanged.
        /// </summary>
        private string str = "server=localhost;database=rvadmin;user id=rvadmin;password=<password>;";
        /// <summary>
        /// Pause flag for RtLogTimer. It is 0 while the service is active and 1 after the paused
        /// warning has been written, so each pause and each resume is logged once.
        /// </summary>
        private int brojac = 0;
        #endregion

        #region Public Membars
        /// <summary>
        /// Minutes read from column 2 of parametri rows 4, 5 and 0 at construction. They are static
        /// so that the static KorekcijaVremena can use them to size its match windows, and they
        /// stay 0 if the read fails.
        /// </summary>
        public static int offsetUlaz, offsetIzlaz, tolerancijaKas;
        public MonitorHub hab;
        #endregion

        #region Constructor
        /// <summary>
        /// Reads the parameters before subscribing to RTLogRead and starting the timer, so no swipe
        /// is handled before the offsets are loaded. A database error is only logged; the offsets
        /// keep whatever they already held, and the timer still starts.
        /// </summary>
        public DataManager()
        {
            hab = new MonitorHub();
            if (DeviceCommunicator.Instance.dbServer != "")
            {
                str = str.Replace("localhost", DeviceCommunicator.Instance.dbServer);
            }
            MySqlConnection conn = new MySqlConnection(str);
            try
            {
                conn.Open();
                var sqlcmd = new MySqlCommand("SELECT * FROM parametri", conn);
                var adapter = new MySqlDataAdapter(sqlcmd);
                var dt = new DataTable();
                adapter.Fill(dt);
                // Rows are picked by position, in the order the unordered SELECT returns them.
                // Fewer than six rows, or a column 2 that isn't an integer, throws into the catch
                // below, and any offset assigned before the failure is kept.
                offsetUlaz = int.Parse(dt.Rows[4][2].ToString());
                offsetIzlaz = int.Parse(dt.Rows[5][2].ToString());
                tolerancijaKas = int.Parse(dt.Rows[0][2].ToString());

            }
            catch (Exception ex)
            {
                RVServerService.EventLog1.WriteEntry("Error starting RVServer service " + ex.Message);
            }
            finally
            {
                conn.Close();
            }
            // Subscribed before the timer is enabled, so the first poll already delivers records
            // here.
            DeviceCommunicator.Instance.RTLogRead += proccessData;
            _readRtLogTimer = new System.Timers.Timer();
            _readRtLogTimer.Elapsed += new ElapsedEventHandler(RtLogTimer);
            _readRtLogTimer.Interval = 3000;
            _readRtLogTimer.AutoReset = true;
            _readRtLogTimer.Enabled = true;

        }
        #endregion

        #region Public and Private methods

        /// <summary>
        /// Handles one RTLogRead record, which arrives as a string[] in sender rather than in
        /// EventArgs. Field 0 holds the date and time, field 1 the employee id, and field 5 sets
        /// Ui. A sender that isn't a string array, or an id of "0", is ignored. All database work
        /// shares one connection; any failure is logged as a warning and skips the remaining steps
        /// for that record.
        /// </summary>
        private void proccessData(object sender, EventArgs e)
        {
            string[] devDatas = sender as string[];

            if (devDatas != null)
            {
                Employee newLog = new Employee();
                if (devDatas[1] != "0")
                {
                    // Timer stays off during the database work; the finally block turns it back on
                    // whatever happens.
                    _readRtLogTimer.Enabled = false;
                    // Field 0 must hold a date and a time separated by one space. Both parts are
                    // parsed below with Convert.ToDateTime under the current culture.
                    string[] date = devDatas[0].Split(' ');

                    MySqlConnection conn = null;
                    if (DeviceCommunicator.Instance.dbServer != "")
                    {
                        str = str.Replace("localhost", DeviceCommunicator.Instance.dbServer);
                    }
                    conn = new MySqlConnection(str);
                    try
                    {
                        conn.Open();

                        // Employee lookup by id. The loop keeps the last row's values, and with no
                        // matching row the name fields stay null but are still logged and
                        // broadcast. Columns 4 and 7 are both zaposleni.id and are stored as
                        // BrKarticeInt and IdRadnika.
                        var sqlcmd = new MySqlCommand("Select brojkartice,ime,prezime,sektori.Naziv as sektor,zaposleni.id,aktivan,prisutan,zaposleni.id,slika,zaposleni.id from zaposleni,sektori where zaposleni.sektorid = sektori.id and zaposleni.id=@id", conn);
                        sqlcmd.Parameters.AddWithValue("@id", devDatas[1]);
                        MySqlDataReader reader = sqlcmd.ExecuteReader();
                        while (reader.Read())
                        {
                            newLog.BrKartice = reader.GetValue(0).ToString();
                            newLog.Ime = reader.GetValue(1).ToString();
                            newLog.Prezime = reader.GetValue(2).ToString();
                            newLog.Sektor = reader.GetValue(3).ToString();
                            newLog.BrKarticeInt = reader.GetValue(4).ToString();
                            newLog.Status = reader.GetValue(5).ToString();
                            newLog.IdRadnika = reader.GetValue(7).ToString();
                        }
                        reader.Close();

                        newLog.Datum = Convert.ToDateTime(date[0]);
                        newLog.Vreme = Convert.ToDateTime(date[1]);
                        // Rb takes the raw id string from the device, while IdRadnika comes from
                        // the database row.
                        newLog.Rb = devDatas[1];
                        string isclock = devDatas[5];
                        // Any value other than "1" becomes "0", so Ui is always "0" or "1". This
                        // lets int.Parse(newLog.Ui) further down succeed, and BrCitaca copies the
                        // same value.
                        newLog.Ui = isclock == "1" ? isclock : "0";
                        newLog.BrCitaca = newLog.Ui;
                    
                        DateTime now = DateTime.Now;
                        // When the swipe's hour differs from the server's current hour,
                        // SetParameter pushes the server clock to every connected device, and the
                        // swipe's time of day is replaced by the server's; Datum is kept. Example:
                        // server 10:05:12, swipe 09:59:50 gives Vreme 10:05:12.
                        if (now.Hour != newLog.Vreme.Hour)
                        {
                            foreach (string ip in DeviceCommunicator.Instance.IpAddresses)
                            {
                                if (DeviceCommunicator.Instance.IsConnected(ip))
                                {
                                    DeviceCommunicator.Instance.SetParameter(ip);
                                }
                            }

                            // Built without zero padding, for example "9:5:3". Convert.ToDateTime
                            // places that time on today's date, and only the time part is used
                            // later through Vreme.
                            string newTime = now.Hour.ToString() + ":";
                            newTime += now.Minute.ToString() + ":";
                            newTime += now.Second.ToString();

                            newLog.Vreme = Convert.ToDateTime(newTime);
                        }
                        // Sent through the "MonitorHub" hub context to all clients before any
                        // database write, so clients see the swipe even if a later insert fails.
                        var context = GlobalHost.ConnectionManager.GetHubContext("MonitorHub");
                        context.Clients.All.Send(newLog);
                        // Raw log row written before the obradjeni_dani steps and outside any
                        // transaction, so it remains even if those steps fail.
                        MySqlCommand cmd = conn.CreateCommand();
                        cmd.CommandText = "insert into log (BrKartice,ime,prezime,sektor,BrKarticeINT,status,datum,vreme,BrCitaca,ui,IDRadnika,rb) values(@BrKartice,@ime,@prezime,@sektor,@BrKarticeINT,@status,@datum,@vreme,@BrCitaca,@ui,@IDRadnika,@rb)";
                        cmd.Parameters.AddWithValue("@BrKartice", newLog.BrKartice);
                        cmd.Parameters.AddWithValue("@ime", newLog.Ime);
                        cmd.Parameters.AddWithValue("@prezime", newLog.Prezime);
                        cmd.Parameters.AddWithValue("@sektor", newLog.Sektor);
                        cmd.Parameters.AddWithValue("@BrKarticeINT", newLog.BrKarticeInt);
                        cmd.Parameters.AddWithValue("@status", newLog.Status);
                        cmd.Parameters.AddWithValue("@ui", newLog.Ui);
                        cmd.Parameters.AddWithValue("@datum", newLog.Datum);
                        cmd.Parameters.AddWithValue("@vreme", newLog.Vreme);
                        cmd.Parameters.AddWithValue("@BrCitaca", newLog.BrCitaca);
                        cmd.Parameters.AddWithValue("@IDRadnika", newLog.IdRadnika);
                        cmd.Parameters.AddWithValue("@rb", newLog.Rb);
                        cmd.ExecuteNonQuery();

                        cmd = conn.CreateCommand();
                        // prisutan becomes "0" when Ui is "1" and "1" when Ui is "0".
                        string prisutnos = newLog.Ui == "1" ? "0" : "1";
                        cmd.CommandText = "update zaposleni set prisutan =@prisutan where id=@id";
                        cmd.Parameters.AddWithValue("@prisutan", prisutnos);
                        cmd.Parameters.AddWithValue("@id", newLog.IdRadnika);
                        cmd.ExecuteNonQuery();
                        // Full event time: the date from Datum combined with the time of day from
                        // Vreme.
                        DateTime vremeDog = Vreme(newLog.Datum, newLog.Vreme);

                        // Sector id is looked up by the sector name taken from the employee row.
                        // With no match, korVreme stays the raw event time.
                        sqlcmd = new MySqlCommand("select id from sektori where naziv = @sektor", conn);
                        sqlcmd.Parameters.AddWithValue("@sektor", newLog.Sektor);
                        var adapter = new MySqlDataAdapter(sqlcmd);
                        var dt = new DataTable();
                        adapter.Fill(dt);
                        DateTime korVreme = vremeDog;
                        if (dt.Rows.Count > 0)
                        {
                            // Ui "0" selects the start columns in KorekcijaVremena and "1" the end
                            // columns. The unboxing cast needs sektori.id to come back as a 32-bit
                            // int.
                            korVreme = KorekcijaVremena(vremeDog, int.Parse(newLog.Ui), (int)dt.Rows[0]["id"]);
                        }

                        // Start of the two-minute window that skips repeated swipes of the same
                        // kind. Both lookups compare times of day only, as HH:mm:ss strings, on
                        // the given date.
                        DateTime twoMinutesAgo = vremeDog.AddMinutes(-2);
                        if (newLog.Ui == "0")
                        {
                            // Looks for an entry at the same time or up to two minutes earlier;
                            // only if none is found is a new row opened, with the raw time in
                            // vremeulaska and the corrected time in korigovanovu. Example: an
                            // entry already stored at 07:58:30 and a new swipe at 08:00:00 give
                            // the window 07:58:00–08:00:00, which matches, so nothing is inserted.
                            MySqlCommand cmdEventLookUp = new MySqlCommand("Select id, vremeulaska from obradjeni_dani where datum =@datum and time(vremeulaska) between @vremeOd and @vremeDo and zaposleniid =@idradnika"
                            , conn);
                            cmdEventLookUp.Parameters.AddWithValue("@datum", vremeDog.ToString("yyyy-MM-dd"));
                            cmdEventLookUp.Parameters.AddWithValue("@vremeOd", twoMinutesAgo.ToString("HH:mm:ss"));
                            cmdEventLookUp.Parameters.AddWithValue("@vremeDo", vremeDog.ToString("HH:mm:ss"));
                            cmdEventLookUp.Parameters.AddWithValue("@idradnika", newLog.IdRadnika);
                            //Check if the same date and employee id within the past two minutes exists.
                            MySqlDataReader dataReader = cmdEventLookUp.ExecuteReader();
                            if (!dataReader.HasRows)
                            {
                                dataReader.Close();
                                cmd = conn.CreateCommand();
                                cmd.CommandText = "insert into obradjeni_dani(zaposleniid,datum,vremeulaska,korigovanovu) values(@idradnika,@datum,@vreme,@korigovano)";
                                cmd.Parameters.AddWithValue("@idradnika", newLog.IdRadnika);
                                cmd.Parameters.AddWithValue("@datum", vremeDog.ToString("yyyy-MM-dd"));
                                cmd.Parameters.AddWithValue("@vreme", vremeDog);
                                cmd.Parameters.AddWithValue("@korigovano", korVreme);
                                cmd.ExecuteNonQuery();
                            }
                            dataReader.Close();
                        }
                        else if (newLog.Ui == "1")
                        {
                            // Same two-minute check, but against vremeizlaska. If no recent exit
                            // exists, the swipe either closes the latest open row or is stored on
                            // its own.
                            MySqlCommand cmdEventLookUp = new MySqlCommand("Select id, vremeulaska from obradjeni_dani where date(vremeizlaska) =@datum and time(vremeizlaska) between @vremeOd and @vremeDo and zaposleniid =@idradnika", conn);
                            cmdEventLookUp.Parameters.AddWithValue("@datum", vremeDog.ToString("yyyy-MM-dd"));
                            cmdEventLookUp.Parameters.AddWithValue("@vremeOd", twoMinutesAgo.ToString("HH:mm:ss"));
                            cmdEventLookUp.Parameters.AddWithValue("@vremeDo", vremeDog.ToString("HH:mm:ss"));
                            cmdEventLookUp.Parameters.AddWithValue("@idradnika", newLog.IdRadnika);
                            //Check if the same date and employee id within the past two minutes exists.
                            MySqlDataReader dataReader = cmdEventLookUp.ExecuteReader();
                            if (!dataReader.HasRows)
                            {
                                dataReader.Close();
                                DateTime vrijDanas = vremeDog;
                                DateTime vrijJuce = vremeDog.AddDays(-1);
                                // Latest row from today or yesterday that still lacks
                                // vremeizlaska, ordered by vremeulaska. Including yesterday lets
                                // an entry from before midnight be closed by an exit after it.
                                cmdEventLookUp = new MySqlCommand("Select id, korigovanovu from obradjeni_dani where (datum =@danas or datum =@juce) and zaposleniid =@idradnika and vremeizlaska is null order by vremeulaska desc limit 1", conn);
                                cmdEventLookUp.Parameters.AddWithValue("@danas", vrijDanas.ToString("yyyy-MM-dd"));
                                cmdEventLookUp.Parameters.AddWithValue("@juce", vrijJuce.ToString("yyyy-MM-dd"));
                                cmdEventLookUp.Parameters.AddWithValue("@idradnika", newLog.IdRadnika);
                                dataReader = cmdEventLookUp.ExecuteReader();
                                // When no open row exists, id stays 0 and vremeUl stays
                                // DateTime.MinValue, which leaves vremeRazlika at zero and sends
                                // the swipe to the insert branch.
                                int id = 0;
                                DateTime vremeUl = new DateTime();
                                TimeSpan vremeRazlika = TimeSpan.Zero;
                                if (dataReader.HasRows)
                                {
                                    while (dataReader.Read())
                                    {
                                        id = int.Parse(dataReader.GetValue(0).ToString());
                                        // vremeUl is read from korigovanovu, the corrected entry
                                        // time, so the 13-hour test is measured from the corrected
                                        // entry.
                                        vremeUl = Convert.ToDateTime(dataReader.GetValue(1).ToString());
                                    }
                                    vremeRazlika = vremeDog - vremeUl;

                                }
                                dataReader.Close();

                                // Closes the open row only when the exit comes after that entry by
                                // less than 13 hours. The vremeDog > vremeUl test excludes
                                // negative gaps, which would also pass the < 13 check. Example:
                                // entry 08:00 and exit 16:30 give 8.5 h, so the row is closed;
                                // entry 08:00 yesterday and exit 10:00 today give 26 h, so a new
                                // exit-only row is written.
                                if (((vremeRazlika.TotalSeconds / 3600) < 13) && vremeRazlika != TimeSpan.Zero && vremeDog > vremeUl)
                                {
                                    cmdEventLookUp = conn.CreateCommand();
                                    cmdEventLookUp.CommandText = "update obradjeni_dani set vremeizlaska = @vreme, korigovanovi = @korigovano where id=@id";
                                    cmdEventLookUp.Parameters.AddWithValue("@vreme", vremeDog);
                                    cmdEventLookUp.Parameters.AddWithValue("@id", id);
                                    cmdEventLookUp.Parameters.AddWithValue("@korigovano", korVreme);
                                    cmdEventLookUp.ExecuteNonQuery();
                                    cmdEventLookUp.Parameters.Clear();
                                    // Hours from the corrected entry to the corrected exit.
                                    // Example: 08:00 to 16:30 gives 30600 s / 3600 = 8.5, and
                                    // tipdana is set to 'RD'.
                                    cmdEventLookUp.CommandText = "update obradjeni_dani set satiukupno = time_to_sec(timediff(korigovanovi, korigovanovu)) / 3600, tipdana='RD'  where id=@id";
                                    cmdEventLookUp.Parameters.AddWithValue("@id", id);
                                    cmdEventLookUp.ExecuteNonQuery();
                                }
                                else
                                {
                                    // Exit with no usable entry: a row holding only the exit
                                    // times, dated on the exit day.
                                    cmd = conn.CreateCommand();
                                    cmd.CommandText = "insert into obradjeni_dani(zaposleniid,datum,vremeizlaska,korigovanovi) values(@idradnika,@datum,@vreme, @korigovano)";
                                    cmd.Parameters.AddWithValue("@idradnika", newLog.IdRadnika);
                                    cmd.Parameters.AddWithValue("@datum", vremeDog.ToString("yyyy-MM-dd"));
                                    cmd.Parameters.AddWithValue("@vreme", vremeDog);
                                    cmd.Parameters.AddWithValue("@korigovano", korVreme);
                                    cmd.ExecuteNonQuery();
                                }                                
                            }
                            dataReader.Close();

                        }
                    }
                    catch (Exception ex)
                    {
                        // Writes the full exception text; commands already executed for this
                        // record are not undone.
                        RVServerService.EventLog1.WriteEntry("Greska pri upisu u bazu:  " + ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                    }
                    finally
                    {
                        // Runs on both success and failure. It releases the connection, re-enables
                        // the polling timer, then forces a full garbage collection and waits for
                        // finalizers.
                        conn.Close();
                        conn.Dispose();
                        _readRtLogTimer.Enabled = true;
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }
            }
        }

        /// <summary>
        /// Snaps an event time to the sector's scheduled start (dogadjaj 0) or end (any other
        /// value) when it falls inside the tolerance window; otherwise it returns the time
        /// unchanged. It opens its own connection, and Saturday and Sunday read their own columns.
        /// Database errors are logged and also yield the unchanged time.
        /// </summary>
        public static DateTime KorekcijaVremena(DateTime vreme, int dogadjaj, int sektor)
        {
            string str = "server=localhost;database=rvadmin;user id=rvadmin;password=<password>;";
            if (DeviceCommunicator.Instance.dbServer != "")
            {
                str = str.Replace("localhost", DeviceCommunicator.Instance.dbServer);
            }
            MySqlConnection conn = new MySqlConnection(str);
            try
            {
                string kolona;

                conn.Open();
                if (dogadjaj == 0)
                {
                    if (vreme.DayOfWeek == DayOfWeek.Saturday)
                    {
                        kolona = "pocetaksub";
                    }
                    else if (vreme.DayOfWeek == DayOfWeek.Sunday)
                    {
                        kolona = "pocetakned";
                    }
                    else
                    {
                        kolona = "pocetak";
                    }
                }
                else
                {
                    if (vreme.DayOfWeek == DayOfWeek.Saturday)
                    {
                        kolona = "krajsub";
                    }
                    else if (vreme.DayOfWeek == DayOfWeek.Sunday)
                    {
                        kolona = "krajned";
                    }
                    else
                    {
                        kolona = "kraj";
                    }
                }

                // kolona is always one of the six literals above. A sector can map to several
                // radnovreme rows, and the first row whose window contains vreme wins.
                var sqlcmd = new MySqlCommand("SELECT " + kolona + " FROM radnovreme, rvsektori where rvsektori.sektorid = @sektor and radnovreme.id = rvsektori.rvid", conn);
                sqlcmd.Parameters.AddWithValue("@sektor", sektor);
                var adapter = new MySqlDataAdapter(sqlcmd);
                var dt = new DataTable();
                adapter.Fill(dt);
                if(dt.Rows.Count > 0)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // Rows holding "00:00:00" are skipped; other values must parse as a
                        // TimeSpan.
                        if (row[kolona].ToString() != "00:00:00")
                        {
                            TimeSpan timeSpan = TimeSpan.Parse(row[kolona].ToString());
                            // Example of the day shift below: a swipe at 00:10 against a start of
                            // 23:50 built on the same day differs by −0.986 days, which rounds to
                            // −1. korekcija therefore becomes 23:50 of the previous day, 20
                            // minutes before the swipe.
                            DateTime korekcija = new DateTime(vreme.Year, vreme.Month, vreme.Day, timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);
                            // The shift time on the day nearest the swipe, so that a window that
                            // crosses midnight still matches.
                            korekcija = korekcija.AddDays(Math.Round((vreme - korekcija).TotalDays));
                            DateTime offset;
                            if (dogadjaj == 0)
                            {
                                // Entry window runs from offsetUlaz minutes before the start to
                                // tolerancijaKas minutes after it. Example: start 08:00,
                                // offsetUlaz 30 and tolerancijaKas 5 give 07:30–08:05; a swipe at
                                // 07:45 returns 08:00, while one at 08:10 falls through.
                                offset = korekcija.AddMinutes(-offsetUlaz);
                                DateTime plusOffset = korekcija.AddMinutes(tolerancijaKas);
                                if (vreme >= offset && vreme <= plusOffset)
                                {
                                    return korekcija;
                                }
                            }
                            else
                            {
                                // Exit window runs from tolerancijaKas minutes before the end to
                                // offsetIzlaz minutes after it. Example: end 16:00, tolerancijaKas
                                // 5 and offsetIzlaz 60 give 15:55–17:00.
                                offset = korekcija.AddMinutes(offsetIzlaz);
                                DateTime minusOffset = korekcija.AddMinutes(-tolerancijaKas);
                                if (vreme >= minusOffset && vreme <= offset)
                                {
                                    return korekcija;
                                }
                            }
                        }
                    }
                }                
            }
            catch (Exception ex)
            {
                RVServerService.EventLog1.WriteEntry("Greska pri korekciji vremena:  " + ex.ToString(), System.Diagnostics.EventLogEntryType.Warning);
            }
            finally
            {
                conn.Close();
            }

            // Reached when there are no rows, when no window matches, or after an error.
            return vreme;
        }

        /// <summary>
        /// Combines the date of datum with the time of day of vreme, dropping fractions of a
        /// second.
        /// </summary>
        private DateTime Vreme(DateTime datum, DateTime vreme)
        {
            return new DateTime(datum.Year, datum.Month, datum.Day, vreme.Hour, vreme.Minute, vreme.Second);
        }

        /// <summary>
        /// Each tick first asks the database whether the service is active. If it is, the tick logs
        /// a resume once after a pause and polls each connected device under locker. If not, it
        /// logs the pause once together with Source from sysparam. An exception from
        /// IsServiceActive leaves the handler before the timer is disabled, so the ticks continue.
        /// </summary>
        private void RtLogTimer(object sender, ElapsedEventArgs e)
        {
            if (DeviceCommunicator.Instance.IsServiceActive() == true)
            {
                if(brojac > 0){
                    RVServerService.EventLog1.WriteEntry("RV Server service resumed!", System.Diagnostics.EventLogEntryType.SuccessAudit);
                    brojac = 0;
                }
                _readRtLogTimer.Enabled = false;
                lock (locker)
                {
                    foreach (string ip in DeviceCommunicator.Instance.IpAddresses)
                    {
                        if (DeviceCommunicator.Instance.IsConnected(ip))
                        {
                            // Runs synchronously and raises RTLogRead, so proccessData runs on
                            // this thread, inside the lock, for each record.
                            DeviceCommunicator.Instance.GetDeviceRTLog(ip);
                        }
                    }
                }
                _readRtLogTimer.Enabled = true;
            }
            else
            {
                if (brojac == 0)
                {
                    RVServerService.EventLog1.WriteEntry("RV Server service paused! " + DeviceCommunicator.Instance.Source, System.Diagnostics.EventLogEntryType.Warning);
                    brojac++;
                }
            }
        }

        /// <summary>
        /// Unpacks the device's packed seconds count, in which every month has 31 days and every
        /// year 12 such months, counted from 2000; it reverses the packing in
        /// DeviceCommunicator.SetParameter. Each step truncates with (int) before applying %.
        /// Example: 90061 gives 1 s, 1 min, 1 h, day 2, month 1, year 2000. A day that doesn't
        /// exist in its month makes the DateTime constructor throw.
        /// </summary>
        public static DateTime ConvertDateTimeFromRtLog(double dateTimeValue)
        {
            int second = (int)dateTimeValue % 60;
            dateTimeValue = dateTimeValue / 60;
            int minute = (int)dateTimeValue % 60;
            dateTimeValue = dateTimeValue / 60;
            int hour = (int)dateTimeValue % 24;
            dateTimeValue = dateTimeValue / 24;
            int day = (int)dateTimeValue % 31 + 1;
            dateTimeValue = dateTimeValue / 31;
            int month = (int)dateTimeValue % 12 + 1;
            dateTimeValue = dateTimeValue / 12;
            int year = (int)dateTimeValue + 2000;

            return new DateTime(year, month, day, hour, minute, second);
        }

        #endregion
    }
}
