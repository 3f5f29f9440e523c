/*
 * Swashbuckle calls Apply for each operation while it builds the Swagger document, and each call
 * adds the Brand header parameter.
 */
using System.Collections.Generic;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace BriveVex.Filters
{
    /// <summary>
    /// Documents the optional Brand header (the franchise id) on every operation.
    /// </summary>
    public class AddRequiredHeaderParameter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // The list can be null for an operation with no parameters, and creating it keeps Add
            // from throwing.
            if (operation.parameters == null)
                operation.parameters = new List<Parameter>();

            operation.parameters.Add(new Parameter
            {
                name = "Brand",
                @in = "header",
                type = "string",
                required = false,
                description = "Franchise id"
            });
        }
    }
}
