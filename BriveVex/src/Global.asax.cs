/*
 * Configures the web application once at startup: loads the SQL Server types native assemblies
 * from the bin folder, registers MVC areas, Web API, Swagger and routes, then adjusts the Web API
 * JSON formatter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace BriveVex
{
    public class Global : HttpApplication
    {
        void Application_Start(object sender, EventArgs e)
        {
            SqlServerTypes.Utilities.LoadNativeAssemblies(Server.MapPath(@"~/bin"));
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            SwaggerConfig.Register();
            RouteConfig.RegisterRoutes(RouteTable.Routes);

            var formatters = GlobalConfiguration.Configuration.Formatters;
            var jsonFormatter = formatters.JsonFormatter;
            // Skips a property that would point back to an object already being written instead of
            // throwing on the loop.
            jsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
            var settings = jsonFormatter.SerializerSettings;
            // The cast throws InvalidCastException if the resolver is not a
            // DefaultContractResolver; the flag makes [Serializable] types serialize by public
            // members, not fields.
            var resolver = (DefaultContractResolver)settings.ContractResolver;
            resolver.IgnoreSerializableAttribute = true;


            
        }
    }

}
