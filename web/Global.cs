using System;
using System.Web;
using System.Web.Routing;

namespace NorsaNo.Web
{
    /// <summary>
    /// The application class of Global.asax: registers the routes of the site and the AES-GCM of
    /// encrypted tokens.
    /// </summary>
    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            RegisterRoutes(RouteTable.Routes);
            Jose.JWT.DefaultSettings.RegisterJwe(Jose.JweEncryption.A256GCM, new AesGcmJwe());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            routes.MapPageRoute("discovery", ".well-known/{action}", "~/OidcDiscovery.aspx");
        }
    }
}
