/*
 * Runs as a Windows service that hosts a SignalR web endpoint and periodically reconnects to a
 * configured list of devices. The constructor sets up the event log and starts the OWIN web app on
 * port 8080, keeping its handle in signalR. OnStart reports start-pending, then reads device
 * addresses, the database host and a reconnect interval from data/RVservconfig.ini into the shared
 * DeviceCommunicator singleton. A timer then calls connectToDevice, which connects each listed
 * device that is not already connected. Progress, settings and errors go to the static EventLog1.
 */
using Microsoft.Owin.Hosting;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace RVServerService
{
    public class RVServerService : ServiceBase
    {
        private IDisposable signalR;
        private Timer _recconecTimer;
        /// <summary>
        /// Reconnect period in milliseconds, derived in OnStart from a value given in minutes.
        /// </summary>
        private int RecconectInterval;

        /// <summary>
        /// Static, so every instance and the timer callback write through the same log, configured
        /// in the constructor.
        /// </summary>
        public static EventLog EventLog1 = new EventLog();
        /// <summary>
        /// Values match the Win32 service state codes, so they can be passed directly in
        /// ServiceStatus.
        /// </summary>
        public enum ServiceState
        {
            SERVICE_STOPPED = 0x00000001,
            SERVICE_START_PENDING = 0x00000002,
            SERVICE_STOP_PENDING = 0x00000003,
            SERVICE_RUNNING = 0x00000004,
            SERVICE_CONTINUE_PENDING = 0x00000005,
            SERVICE_PAUSE_PENDING = 0x00000006,
            SERVICE_PAUSED = 0x00000007,
        }
        /// <summary>
        /// Mirrors the Win32 SERVICE_STATUS structure; sequential layout keeps the field order
        /// required by SetServiceStatus.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ServiceStatus
        {
            public int dwServiceType;
            public ServiceState dwCurrentState;
            public int dwControlsAccepted;
            public int dwWin32ExitCode;
            public int dwServiceSpecificExitCode;
            public int dwCheckPoint;
            public int dwWaitHint;
        };

        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        private System.ComponentModel.IContainer components = null;

        public RVServerService()
        {
            InitializeComponent();

            string eventSourceName = "RVServer";
            string logName = "RVServerLOG";

            AutoLog = false;
            // The source is registered once under logName; later starts find it and reuse it.
            if (!EventLog.SourceExists(eventSourceName))
            {
                EventLog.CreateEventSource(eventSourceName, logName);
            }
            EventLog1.Source = eventSourceName;
            EventLog1.Log = logName;

            // The wildcard host makes the web app listen on every host name for port 8080.
            string url = "http://*:8080";
            try
            {
                // If startup fails, the error is only logged, construction continues and signalR
                // stays null.
                signalR = WebApp.Start<SignalR.SignalRStartup>(url);
                EventLog1.WriteEntry("Server running on " + url);
            }
            catch (Exception e)
            {
                EventLog1.WriteEntry(e.GetBaseException().ToString());
            }
        }
        protected override void OnStart(string[] args)
        {
            EventLog1.WriteEntry("Starting RVServer Service");

            // Update the service state to Start Pending.
            ServiceStatus serviceStatus = new ServiceStatus();
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            // Tells the service control manager to expect the next status report within 5000 ms.
            serviceStatus.dwWaitHint = 5000;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            string location = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "RVservconfig.ini");
            EventLog1.WriteEntry(location);
            IniFile ini = new IniFile(location);
            //read ip addresses

            string[] ipAdresses = ini.GetPrivateProfileString("Connection", "IP", "").Split(',');
            // Falls back to localhost when the Database section has no IP entry.
            DeviceCommunicator.Instance.dbServer = ini.GetPrivateProfileString("Database", "IP", "localhost");
            DataManager dataManager = new DataManager();

            EventLog1.WriteEntry(ini.GetPrivateProfileString("Connection", "IP", ""));
            EventLog1.WriteEntry(ini.GetPrivateProfileString("Database", "IP", "localhost"));
            foreach (var ipAddress in ipAdresses)
            {
                if (!String.IsNullOrWhiteSpace(ipAddress) && !DeviceCommunicator.Instance.IpAddresses.Contains(ipAddress.Trim()))
                {
                    DeviceCommunicator.Instance.IpAddresses.Add(ipAddress.Trim());
                    EventLog1.WriteEntry("IP Added : " + ipAddress);
                }
            }
            //read recconect interval
            RecconectInterval = ini.GetPrivateProfileInt("Connection", "Recconect interval", 0) * 60 * 1000;

            _recconecTimer = new Timer(new TimerCallback(connectToDevice));
            // The first check runs after one second. A setting of 5 gives 5 * 60 * 1000 = 300000
            // ms between checks. A missing or zero setting gives period 0, so the callback runs
            // only once.
            _recconecTimer.Change(1000, RecconectInterval);
            // Update the service state to Running.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(this.ServiceHandle, ref serviceStatus);
            EventLog1.WriteEntry("RV Server service started!");
        }

        /// <summary>
        /// Timer callback running on a thread-pool thread; the state argument is not used.
        /// </summary>
        private void connectToDevice(Object sender)
        {
            try
            {
                // While the communicator reports it is not active, no device is contacted and each
                // tick only logs a warning.
                if (DeviceCommunicator.Instance.IsServiceActive())
                {
                    foreach (string ip in DeviceCommunicator.Instance.IpAddresses)
                    {
                        // Only devices without a current connection are retried, so connected ones
                        // are left untouched.
                        if (!DeviceCommunicator.Instance.IsConnected(ip))
                        {
                            DeviceCommunicator.Instance.ConnectToDevice(ip);
                        }
                    }
                }
                else
                {
                    EventLog1.WriteEntry("RV Server service paused!" + DeviceCommunicator.Instance.Source, EventLogEntryType.Warning);
                }
            }
            catch (Exception e)
            {
                // An error here, such as the database being down, would end the service process.
                EventLog1.WriteEntry("Error connecting to devices " + e.Message, EventLogEntryType.Warning);
            }
        }

        protected override void OnStop()
        {
            EventLog1.WriteEntry("RV Server service stopped!", EventLogEntryType.Error);
        }

        /// <summary>
        /// Releases the component container created in InitializeComponent before the base service
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "RVServerService";
        }
    }
}
