/*
 * OWIN startup class that WebApp.Start uses to configure the web app. It builds one CORS policy
 * from the comma-separated Origins setting in the SignalR section of the service's ini file. It
 * applies that policy to every request and then maps the SignalR hub endpoint.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web.Cors;

namespace RVServerService.SignalR
{
    public class SignalRStartup
    {
        public void Configuration(IAppBuilder app)
        {
            // Browsers may call the hub only from the monitor pages' origins listed in the settings.
            IniFile ini = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "RVservconfig.ini"));
            CorsPolicy policy = new CorsPolicy { AllowAnyHeader = true, AllowAnyMethod = true, SupportsCredentials = true };
            // Blank entries are skipped, so a missing setting leaves the origin list empty.
            foreach (string origin in ini.GetPrivateProfileString("SignalR", "Origins", "").Split(','))
            {
                if (!String.IsNullOrWhiteSpace(origin))
                {
                    policy.Origins.Add(origin.Trim());
                }
            }
            // CORS is registered before MapSignalR so it runs ahead of hub requests in the
            // pipeline.
            app.UseCors(new CorsOptions { PolicyProvider = new CorsPolicyProvider { PolicyResolver = request => Task.FromResult(policy) } });
            app.MapSignalR();
        }
    }
}
