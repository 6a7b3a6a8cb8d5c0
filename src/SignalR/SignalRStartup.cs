using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Cors;
using Owin;

namespace RVServerService.SignalR
{
    public class SignalRStartup
    {
        public void Configuration(IAppBuilder app)
        {
            app.UseCors(CorsOptions.AllowAll);
            app.MapSignalR();
        }
    }
}
