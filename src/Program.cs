/*
 * Process entry point that gives one RVServerService instance to the Windows service control
 * manager, which then drives its start and stop callbacks.
 */
using Microsoft.Owin.Hosting;
using System;
using System.ServiceProcess;

namespace RVServerService
{
    static class Program
    {
        private static IDisposable signalR;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] {
                new RVServerService()
            };

            // Blocks until the service has stopped.
            ServiceBase.Run(ServicesToRun);
        }

    }
}
