// Replacement for the unserved OWIN and CORS packages (Owin, Microsoft.Owin, Microsoft.Owin.Hosting,
// Microsoft.Owin.Cors, Microsoft.AspNet.Cors): only the members RVServerService calls, serving HTTP
// through the framework's HttpListener.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Cors;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Owin;

namespace Owin
{
    /// <summary>
    /// UseCors and MapSignalR are members of this interface in the stub. In the real packages,
    /// IAppBuilder holds Use, Build, New and Properties, and these two are extension methods.
    /// </summary>
    public interface IAppBuilder
    {
        IAppBuilder UseCors(CorsOptions options);
        IAppBuilder MapSignalR();
    }
}

namespace Microsoft.Owin
{
    public interface IOwinRequest { }
}

namespace System.Web.Cors
{
    public class CorsPolicy
    {
        public bool AllowAnyHeader { get; set; }
        public bool AllowAnyMethod { get; set; }
        public bool SupportsCredentials { get; set; }
        public IList<string> Origins { get; } = new List<string>();
    }
}

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public CorsPolicyProvider PolicyProvider { get; set; }
    }

    public class CorsPolicyProvider
    {
        public Func<IOwinRequest, Task<CorsPolicy>> PolicyResolver { get; set; }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>Creates TStartup, calls its Configuration(app) and listens on url until disposed.</summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            app.Listener.Prefixes.Add(url.TrimEnd('/') + "/");
            app.Listener.Start();
            new Thread(app.Serve) { IsBackground = true }.Start();
            return app;
        }
    }

    class AppBuilder : IAppBuilder, IDisposable
    {
        public readonly HttpListener Listener = new HttpListener();
        private CorsOptions cors;
        private bool signalR;

        public IAppBuilder UseCors(CorsOptions options) { cors = options; return this; }

        public IAppBuilder MapSignalR()
        {
            HubServer.FindHubs();
            signalR = true;
            return this;
        }

        public void Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                try { context = Listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(context); }
                    catch (Exception) { context.Response.Abort(); }
                });
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            string origin = request.Headers["Origin"];
            if (cors != null && origin != null)
            {
                // The policy's resolver takes no member of the request here.
                CorsPolicy policy = cors.PolicyProvider.PolicyResolver(null).Result;
                bool allowed = policy.Origins.Contains(origin);
                if (allowed)
                {
                    response.AddHeader("Access-Control-Allow-Origin", origin);
                    if (policy.SupportsCredentials) response.AddHeader("Access-Control-Allow-Credentials", "true");
                }
                // Every OPTIONS request that carries an Origin ends here, whether allowed or not.
                // The real CORS middleware short-circuits only preflights, which also carry
                // Access-Control-Request-Method, and passes other OPTIONS requests on.
                if (request.HttpMethod == "OPTIONS")
                {
                    if (allowed && policy.AllowAnyMethod)
                    {
                        response.AddHeader("Access-Control-Allow-Methods", request.Headers["Access-Control-Request-Method"] ?? "GET, POST");
                    }
                    if (allowed && policy.AllowAnyHeader && request.Headers["Access-Control-Request-Headers"] != null)
                    {
                        response.AddHeader("Access-Control-Allow-Headers", request.Headers["Access-Control-Request-Headers"]);
                    }
                    response.Close();
                    return;
                }
            }
            if (signalR && request.Url.AbsolutePath.StartsWith("/signalr/"))
            {
                HubServer.Handle(context);
                return;
            }
            response.StatusCode = 404;
            response.Close();
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
