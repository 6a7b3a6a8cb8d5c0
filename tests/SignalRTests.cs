/*
 * Hosts SignalRStartup on a free port, joins it with the SignalR client over Server-Sent Events,
 * and checks MonitorHub both ways. A server push through GlobalHost must reach the client as Send,
 * and the client's own Send call must come back as Notify. It ends by checking that a negotiate
 * from an unlisted origin gets no Allow-Origin header.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using Microsoft.Owin.Hosting;
using RVServerService.SignalR;
using Xunit;

namespace RVServerService.Tests
{
    public class SignalRTests
    {
        [Fact]
        public async Task MonitorGetsPushedSwipesAsSendAndItsOwnHubCallsAsNotify()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            // Binding and releasing a listener finds a free port for WebApp to take.
            listener.Stop();
            using (WebApp.Start<SignalRStartup>(url))
            using (var connection = new HubConnection(url))
            {
                var proxy = connection.CreateHubProxy("MonitorHub");
                Employee sent = null, notified = null;
                proxy.On<Employee>("Send", e => sent = e);
                proxy.On<Employee>("Notify", e => notified = e);
                await connection.Start(new ServerSentEventsTransport());

                var swipe = new Employee { Ime = "Ana", Prezime = "Jovic", Sektor = "Magacin", IdRadnika = "12", Ui = "1", Datum = new DateTime(2026, 3, 4) };
                GlobalHost.ConnectionManager.GetHubContext("MonitorHub").Clients.All.Send(swipe);
                Assert.True(ServiceFixture.Eventually(() => sent != null));
                Assert.Equal(new[] { "Ana", "Jovic", "Magacin", "12", "1" }, new[] { sent.Ime, sent.Prezime, sent.Sektor, sent.IdRadnika, sent.Ui });
                // Datum must survive the JSON round trip unchanged.
                Assert.Equal(swipe.Datum, sent.Datum);

                await proxy.Invoke("Send", swipe);
                Assert.True(ServiceFixture.Eventually(() => notified != null));
                // Ui is left out of the Notify comparison.
                Assert.Equal(new[] { "Ana", "Jovic", "Magacin", "12" }, new[] { notified.Ime, notified.Prezime, notified.Sektor, notified.IdRadnika });

                // A page from an origin the settings do not list may not call the hub.
                var request = WebRequest.CreateHttp(url + "/signalr/negotiate?clientProtocol=1.5");
                request.Headers["Origin"] = "http://other.example";
                // GetResponse throws on an error status, so here the request itself succeeds and
                // only the missing header shows the origin was refused.
                using (var response = request.GetResponse())
                {
                    Assert.Null(response.Headers["Access-Control-Allow-Origin"]);
                }
            }
        }
    }
}
