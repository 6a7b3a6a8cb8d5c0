// Replacement for the unserved SignalR server package (Microsoft.AspNet.SignalR): only the members
// RVServerService calls, speaking SignalR 2's Server-Sent Events transport to the served clients.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubConnectionContext Clients { get; set; }
    }

    public class HubConnectionContext
    {
        internal HubConnectionContext(string hubName) { All = new ClientsProxy(hubName); }

        /// <summary>Any method called on it goes to every connected client.</summary>
        public dynamic All { get; private set; }
    }

    public class HubContext
    {
        public HubConnectionContext Clients { get; internal set; }
    }

    public class ConnectionManager
    {
        public HubContext GetHubContext(string hubName)
        {
            return new HubContext { Clients = new HubConnectionContext(hubName) };
        }
    }

    public static class GlobalHost
    {
        public static readonly ConnectionManager ConnectionManager = new ConnectionManager();
    }

    class ClientsProxy : DynamicObject
    {
        private readonly string hubName;

        public ClientsProxy(string hubName) { this.hubName = hubName; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            // Every connected stream gets the message, whichever hub its client uses. Real SignalR
            // sends a hub's Clients.All calls only to connections subscribed to that hub.
            HubServer.Broadcast(hubName, binder.Name, args);
            result = Task.FromResult<object>(null);
            return true;
        }
    }

    /// <summary>The /signalr endpoints: negotiate, connect (serverSentEvents), start, send and abort.</summary>
    static class HubServer
    {
        private static readonly Dictionary<string, Type> hubs = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Stream> streams = new Dictionary<string, Stream>();
        private static long messageId;

        public static void FindHubs()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    lock (hubs) hubs[type.Name] = type;
                }
            }
        }

        public static void Broadcast(string hubName, string method, object[] args)
        {
            string json = JsonConvert.SerializeObject(new { C = NextId(), M = new[] { new { H = hubName, M = method, A = args } } });
            byte[] data = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
            lock (streams)
            {
                foreach (var pair in streams.ToList())
                {
                    try
                    {
                        pair.Value.Write(data, 0, data.Length);
                        pair.Value.Flush();
                    }
                    catch (Exception)
                    {
                        streams.Remove(pair.Key);
                    }
                }
            }
        }

        public static void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string token = request.QueryString["connectionToken"];
            switch (request.Url.AbsolutePath.Substring("/signalr/".Length))
            {
                case "negotiate":
                    string id = Guid.NewGuid().ToString();
                    Answer(response, new
                    {
                        Url = "/signalr", ConnectionToken = id, ConnectionId = id, KeepAliveTimeout = (object)null,
                        DisconnectTimeout = 30, ConnectionTimeout = 110, TryWebSockets = false,
                        ProtocolVersion = request.QueryString["clientProtocol"], TransportConnectTimeout = 5, LongPollDelay = 0
                    });
                    return;
                // Any connect is answered as a Server-Sent Events stream, whatever transport the
                // query names. Real SignalR also serves long polling and forever frames.
                case "connect":
                    response.ContentType = "text/event-stream";
                    response.SendChunked = true;
                    var stream = response.OutputStream;
                    byte[] init = Encoding.UTF8.GetBytes("data: initialized\n\ndata: {\"C\":\"" + NextId() + "\",\"S\":1,\"M\":[]}\n\n");
                    lock (streams)
                    {
                        stream.Write(init, 0, init.Length);
                        stream.Flush();
                        streams[token] = stream;
                    }
                    return;
                case "start":
                    Answer(response, new { Response = "started" });
                    return;
                case "send":
                    lock (streams)
                    {
                        if (token == null || !streams.ContainsKey(token))
                        {
                            // Only a connection that negotiated and connected may call a hub.
                            response.StatusCode = 400;
                            response.Close();
                            return;
                        }
                    }
                    string body = new StreamReader(request.InputStream).ReadToEnd();
                    string data = body.Split('&').First(p => p.StartsWith("data=")).Substring(5);
                    Answer(response, Invoke(JObject.Parse(WebUtility.UrlDecode(data))));
                    return;
                case "abort":
                    lock (streams)
                    {
                        if (token != null && streams.TryGetValue(token, out stream))
                        {
                            streams.Remove(token);
                            stream.Close();
                        }
                    }
                    response.Close();
                    return;
            }
            response.StatusCode = 404;
            response.Close();
        }

        /// <summary>Runs a client's hub call {"I","H","M","A"} on a new hub and gives the answer to send back.</summary>
        private static object Invoke(JObject call)
        {
            string callId = (string)call["I"];
            try
            {
                Type type;
                lock (hubs) type = hubs[(string)call["H"]];
                var args = (JArray)call["A"] ?? new JArray();
                var method = type.GetMethods().First(m => string.Equals(m.Name, (string)call["M"], StringComparison.OrdinalIgnoreCase)
                    && m.GetParameters().Length == args.Count);
                var hub = (Hub)Activator.CreateInstance(type);
                hub.Clients = new HubConnectionContext(type.Name);
                var parameters = method.GetParameters();
                method.Invoke(hub, args.Select((a, i) => a.ToObject(parameters[i].ParameterType)).ToArray());
                // The hub method's return value is dropped, so the reply never carries a result
                // (R). Real SignalR sends the result back.
                return new { I = callId };
            }
            catch (Exception e)
            {
                // The exception message always reaches the caller here. Real SignalR sends it only
                // when detailed errors are enabled, and otherwise sends a generic message.
                return new { I = callId, E = e.GetBaseException().Message };
            }
        }

        private static void Answer(HttpListenerResponse response, object value)
        {
            byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            response.ContentType = "application/json; charset=UTF-8";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.Close();
        }

        private static string NextId()
        {
            return Interlocked.Increment(ref messageId).ToString();
        }
    }
}
