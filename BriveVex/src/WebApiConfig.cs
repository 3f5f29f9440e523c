/*
 * Configures Web API for the given configuration by adding a global SetResourcesFilter that
 * applies to every action, then mapping attribute routes, then the conventional
 * api/{controller}/{id} route.
 */
using System.Web.Http;
using BriveVex.Filters;

namespace BriveVex
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // Web API configuration and services
            // Set resources filter
            config.Filters.Add(new SetResourcesFilter());

            // Web API routes
            config.MapHttpAttributeRoutes();

            // Because id is optional, both api/stores and api/stores/5 would reach a controller
            // named Stores.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
