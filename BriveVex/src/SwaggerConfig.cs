/*
 * Turns on Swashbuckle's Swagger document and UI for the global Web API configuration. The API is
 * described as the single version "v1" titled BriveVex, and each operation is run through
 * AddRequiredHeaderParameter.
 */
using BriveVex.Filters;
using Swashbuckle.Application;
using System.Linq;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Description;


namespace BriveVex
{
    public class SwaggerConfig
    {
        public static void Register()
        {
            Assembly thisAssembly = typeof(SwaggerConfig).Assembly;

            GlobalConfiguration.Configuration
                .EnableSwagger(c =>
                {
                    c.OperationFilter<AddRequiredHeaderParameter>();
                    // When several actions share a route and method, only the first description is
                    // documented.
                    c.ResolveConflictingActions(apiDescriptions => apiDescriptions.First());
                    c.SingleApiVersion("v1", "BriveVex");
                })
                .EnableSwaggerUi(c =>
                {
                });
        }
    }
}
