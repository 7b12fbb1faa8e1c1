/*
 * Enables attribute-routed Web API actions, then adds a convention route that has no prefix and
 * matches by controller, action and optional id.
 */
using System.Web.Http;

namespace Web.Dicom.Server {
    public static class WebApiConfig {
        public static void Register(HttpConfiguration config) {
            // Web API routes
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
