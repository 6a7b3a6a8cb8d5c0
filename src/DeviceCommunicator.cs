/*
 * Wraps the plcommpro.dll device library behind one shared instance. ConnectToDevice opens a TCP
 * handle for each "ip:port" string and records it in ConnectionStatus, where IntPtr.Zero means not
 * connected. GetDeviceRTLog polls a device's real-time log and raises RTLogRead with the
 * comma-split record; a failed read disconnects and reconnects that device. SetParameter pushes
 * the server clock in the device's packed time format, and IsServiceActive reads the active flag
 * and Source from the sysparam table.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;


namespace RVServerService
{
    //Communication with device
    public class DeviceCommunicator
    {
        #region DLL Imports
        [DllImport(@"C:\WINDOWS\system32\plcommpro.dll")]
        private static extern IntPtr Connect(string parameters);

        [DllImport("plcommpro.dll")]
        private static extern int GetDeviceData(IntPtr h, ref byte buffer, int buffersize, string tablename, string filename, string filter, string options);

        [DllImport("plcommpro.dll")]
        private static extern void Disconnect(IntPtr h);

        [DllImport("plcommpro.dll")]
        private static extern int GetRTLog(IntPtr h, ref byte buffer, int buffersize);

        [DllImport("plcommpro.dll")]
        public static extern int SetDeviceParam(IntPtr h, string itemvalues);
        #endregion

        #region Public Membars
        public string Source;
        private static DeviceCommunicator _instance;
        /// <summary>
        /// Created on first access and reused afterwards; DataManager and its callbacks all reach
        /// the devices through it.
        /// </summary>
        public static DeviceCommunicator Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DeviceCommunicator();
                }

                return _instance;
            }
        }

        /// <summary>
        /// Raised by GetDeviceRTLog with the string[] record as sender and EventArgs.Empty.
        /// </summary>
        public event DataRead RTLogRead;


        #endregion


        #region Private Membars
        private string _devtablename = "transaction";
        private string _devdatfilter = "";
        /// <summary>
        /// Holds the handle from the most recent Connect call; reads and disconnects look handles
        /// up in ConnectionStatus.
        /// </summary>
        private static IntPtr _h = IntPtr.Zero;


        /// <summary>
        /// "ip:port" strings polled by DataManager. When dbServer isn't empty, it replaces
        /// "localhost" in the connection strings here and in DataManager.
        /// </summary>
        public List<string> IpAddresses = new List<string>();
        public string dbServer = "";
        private string str = "server=localhost;database=rvadmin;user id=rvadmin;password=<password>;";

        /// <summary>
        /// One handle per address. A failed Connect is stored as IntPtr.Zero, so IsConnected
        /// reports false for it.
        /// </summary>
        public Dictionary<string, IntPtr> ConnectionStatus = new Dictionary<string, IntPtr>();
        #endregion

        /// <summary>
        /// Expects "host:port"; a string without a colon makes p[1] throw IndexOutOfRangeException.
        /// Any earlier entry for the address is replaced by the new handle.
        /// </summary>
        public void ConnectToDevice(string ip)
        {

            //IP:PORT
            string[] p = ip.Split(':');

            String parameter =
              "protocol=TCP,ipaddress=" + p[0].Trim() + ",port=" + p[1].Trim() + ",timeout=2000,passwd=";
            _h = Connect(parameter);
            if (ConnectionStatus.ContainsKey(ip))
            {
                ConnectionStatus.Remove(ip);
            }

            ConnectionStatus.Add(ip, _h);

            if (_h == IntPtr.Zero)
            {
                RVServerService.EventLog1.WriteEntry($"Unable to connect to {ip}");
            }
            else
            {
                RVServerService.EventLog1.WriteEntry($"Connection succesfull to {ip}");
            }
        }

        /// <summary>
        /// Reads row 0 of sysparam: column 2, converted to bool, is returned, and column 3 is
        /// stored in Source. There is no catch, so a database error reaches the caller after the
        /// connection is closed, and an empty table throws IndexOutOfRangeException.
        /// </summary>
        public bool IsServiceActive()
        {
            MySqlConnection conn = null;
            if (dbServer != "")
            {
                str = str.Replace("localhost", dbServer);
            }
            conn = new MySqlConnection(str);
            var dt = new DataTable();
            try
            {
                conn.Open();

                var sqlcmd = new MySqlCommand("Select * from sysparam", conn);
                var adapter = new MySqlDataAdapter(sqlcmd);
                adapter.Fill(dt);
            }
            finally
            {
                conn.Close();
            }
            bool newval = Convert.ToBoolean(dt.Rows[0][2]);
            Source = dt.Rows[0][3].ToString();
            return newval;          
        }

        /// <summary>
        /// Zeroes the entry before the native disconnect so that IsConnected turns false, then
        /// reconnects at once. An unknown address does nothing.
        /// </summary>
        public void DiscconectFromDevice(string ip)
        {
            IntPtr temp;
            if (ConnectionStatus.TryGetValue(ip, out temp))
            {
                ConnectionStatus[ip] = IntPtr.Zero;
                Disconnect(temp);
                RVServerService.EventLog1.WriteEntry($"Disconnected from : {ip}", System.Diagnostics.EventLogEntryType.Warning);
                ConnectToDevice(ip);
            }
        }

        /// <summary>
        /// An unknown address leaves ptr at its default, IntPtr.Zero, and so counts as not
        /// connected.
        /// </summary>
        public bool IsConnected(string ip)
        {
            IntPtr ptr;
            ConnectionStatus.TryGetValue(ip, out ptr);
            return ptr != IntPtr.Zero;
        }

        /// <summary>
        /// Takes the address as object; anything other than a string does nothing. Up to five
        /// reads, 100 ms apart, drain queued records. A positive read is decoded from the whole
        /// 256-byte buffer with the system default encoding, but only when RTLogRead has
        /// subscribers. ConnectionStatus[ip] throws for an address never connected, so callers
        /// check IsConnected first. If all five reads succeed, no reconnect happens.
        /// </summary>
        public void GetDeviceRTLog(object param)
        {
            string ip = param as string;
            if (ip != null)
            {
                int returnValue = 0;
                int BUFFERSIZE = 256;
                string res = "";
                string[] resul = null;
                byte[] buffer = new byte[BUFFERSIZE];
                for (int c = 0; c < 5; c++)
                {
                    returnValue = GetRTLog(ConnectionStatus[ip], ref buffer[0], BUFFERSIZE);
                    if (returnValue > 0)
                    {
                        if (RTLogRead != null)
                        {
                            res = Encoding.Default.GetString(buffer);
                            resul = res.Split(',');
                            if (resul[1] != "0")
                            {
                                RTLogRead(resul, EventArgs.Empty); //invoke event RTLogRead
                                RVServerService.EventLog1.WriteEntry($"Log read at {resul[0]} from IP: {ip} Employee NO: {resul[1]}");
                            }
                        }
                    }
                    else
                    {
                        // Any non-positive result ends the poll with the handle still stored, so
                        // that the disconnect below releases it.
                        break;
                    }
                    Thread.Sleep(100);
                }
                // A non-positive result releases the handle and reconnects.
                if (returnValue <= 0)
                {
                    DiscconectFromDevice(ip);
                    RVServerService.EventLog1.WriteEntry("Error reading " + ip + " RTLog. ERROR: " + returnValue.ToString(), System.Diagnostics.EventLogEntryType.Warning);
                }
            }
        }

        /// <summary>
        /// Packs the server time the way DataManager.ConvertDateTimeFromRtLog unpacks it. Example:
        /// 01:01:01 on day 2 of month 1, 2000 gives (0·372 + 0·31 + 1)·86400 + 3600 + 60 + 1 =
        /// 90061. A negative return is logged as a failure.
        /// </summary>
        public void SetParameter(string ip)
        {
            DateTime d;
            int v;
            int ret = 0;
            d = DateTime.Now;
            v = (((d.Year - 2000) * 12 * 31 + (d.Month - 1) * 31 + (d.Day - 1)) * 24 * 60 * 60 + d.Hour * 60 * 60 + d.Minute * 60 + d.Second);
            String itemValues = "DateTime=" + v.ToString();
            ret = SetDeviceParam(ConnectionStatus[ip], itemValues);
            if (ret >= 0)
                RVServerService.EventLog1.WriteEntry("Vreme uspesno sinhronizovano za ip: " + ip, System.Diagnostics.EventLogEntryType.SuccessAudit);
            else
            {
                RVServerService.EventLog1.WriteEntry("Greskau sinhronizaciji vremena za ip: " + ip, System.Diagnostics.EventLogEntryType.FailureAudit);
            }

        }

    }
}
