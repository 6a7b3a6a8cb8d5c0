using Microsoft.AspNet.SignalR;

namespace RVServerService.SignalR
{
    public class MonitorHub : Hub
    {
        /// <summary>
        /// Sends to every connected client, including the caller, through the client-side Notify.
        /// </summary>
        public void Send(Employee zaposleni)
        {
            // Call the Notify method to update clients.
            Clients.All.Notify(zaposleni);
        }
    }
}
