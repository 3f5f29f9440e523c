// Stand-in for Swashbuckle.Core 5.x (not served by the package registry). It serves swagger/docs/{apiVersion}, a
// Swagger 2.0 document built from Web API's ApiExplorer, and swagger/ui/index, a plain HTML list of the operations.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using Newtonsoft.Json;
using Swashbuckle.Swagger;

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public class Operation
    {
        public IList<Parameter> parameters;
    }

    public class Parameter
    {
        public string name;
        public string @in;
        public string description;
        public bool? required;
        public string type;
        public object schema;
    }

    /// <summary>
    /// Empty here, so operation filters get no schemas to register or read. Swashbuckle's registry
    /// builds JSON schemas for the API's types.
    /// </summary>
    public class SchemaRegistry
    {
    }
}

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var config = new SwaggerDocsConfig();
            configure(config);
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null, new SwaggerHandler(httpConfig, config, false));
            return new SwaggerEnabledConfiguration(httpConfig, config);
        }
    }

    public class SwaggerDocsConfig
    {
        private readonly List<IOperationFilter> _operationFilters = new List<IOperationFilter>();
        /// <summary>
        /// Conflicting actions on one path and verb default to the first one here. Swashbuckle
        /// instead throws unless ResolveConflictingActions was given a resolver.
        /// </summary>
        private Func<IEnumerable<ApiDescription>, ApiDescription> _conflictResolver = descriptions => descriptions.First();
        internal string Version, Title;

        public void OperationFilter<TFilter>() where TFilter : IOperationFilter, new() => _operationFilters.Add(new TFilter());

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver) => _conflictResolver = conflictingActionsResolver;

        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        /// <summary>
        /// Operations by path and lower-case verb, with the operation filters applied.
        /// </summary>
        internal SortedDictionary<string, SortedDictionary<string, object>> Paths(HttpConfiguration httpConfig)
        {
            var paths = new SortedDictionary<string, SortedDictionary<string, object>>();
            var registry = new SchemaRegistry();
            foreach (var group in httpConfig.Services.GetApiExplorer().ApiDescriptions.GroupBy(d => new { Path = "/" + d.RelativePath.Split('?')[0], Verb = d.HttpMethod.Method.ToLowerInvariant() }))
            {
                var description = _conflictResolver(group);
                var controller = description.ActionDescriptor.ControllerDescriptor.ControllerName;
                var operation = new Operation { parameters = description.ParameterDescriptions.Select(p => ToParameter(p, group.Key.Path)).ToList() };
                foreach (var filter in _operationFilters)
                    filter.Apply(operation, registry, description);
                if (!paths.TryGetValue(group.Key.Path, out var verbs))
                    paths[group.Key.Path] = verbs = new SortedDictionary<string, object>();
                // Each operation gets only tags, an id, its parameters and one bare 200 response.
                // Swashbuckle also describes the response from the action's return type.
                verbs[group.Key.Verb] = new
                {
                    tags = new[] { controller },
                    operationId = controller + "_" + description.ActionDescriptor.ActionName,
                    operation.parameters,
                    responses = new Dictionary<string, object> { ["200"] = new { description = "OK" } }
                };
            }
            return paths;
        }

        /// <summary>
        /// A body parameter's schema holds only a type name such as "object". Swashbuckle refers to
        /// a schema it builds for the parameter's type.
        /// </summary>
        private static Parameter ToParameter(ApiParameterDescription description, string path)
        {
            var inPath = path.Contains("{" + description.Name + "}");
            var inBody = !inPath && description.Source == ApiParameterSource.FromBody;
            var type = SwaggerType(description.ParameterDescriptor.ParameterType);
            return new Parameter
            {
                name = description.Name,
                @in = inPath ? "path" : inBody ? "body" : "query",
                description = description.Documentation,
                required = inPath || !description.ParameterDescriptor.IsOptional,
                type = inBody ? null : type,
                schema = inBody ? new { type } : null
            };
        }

        private static string SwaggerType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean:
                    return "boolean";
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                    return "integer";
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return "number";
                case TypeCode.Object:
                    return type == typeof(Guid) ? "string" : "object";
                default:
                    return "string";
            }
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig config)
        {
            _httpConfig = httpConfig;
            _config = config;
        }

        public void EnableSwaggerUi(Action<SwaggerUiConfig> configure)
        {
            configure(new SwaggerUiConfig());
            _httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/index", null, null, new SwaggerHandler(_httpConfig, _config, true));
        }
    }

    public class SwaggerUiConfig
    {
    }

    internal class SwaggerHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration _httpConfig;
        private readonly SwaggerDocsConfig _config;
        private readonly bool _ui;

        public SwaggerHandler(HttpConfiguration httpConfig, SwaggerDocsConfig config, bool ui)
        {
            _httpConfig = httpConfig;
            _config = config;
            _ui = ui;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (!_ui && request.GetRouteData().Values["apiVersion"] as string != _config.Version)
                return Task.FromResult(request.CreateResponse(HttpStatusCode.NotFound));
            var paths = _config.Paths(_httpConfig);
            if (!_ui)
            {
                var formatter = new JsonMediaTypeFormatter();
                formatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                var document = new { swagger = "2.0", info = new { version = _config.Version, title = _config.Title }, paths };
                return Task.FromResult(request.CreateResponse(HttpStatusCode.OK, document, formatter));
            }
            var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(_config.Title) + "</title></head><body><h1>"
                + WebUtility.HtmlEncode(_config.Title + " " + _config.Version) + "</h1><p><a href=\"../docs/" + WebUtility.HtmlEncode(_config.Version) + "\">Swagger 2.0 JSON</a></p><ul>");
            foreach (var path in paths)
                foreach (var verb in path.Value)
                    html.Append("<li><b>" + verb.Key.ToUpperInvariant() + "</b> " + WebUtility.HtmlEncode(path.Key) + "</li>");
            return Task.FromResult(new HttpResponseMessage { Content = new StringContent(html.Append("</ul></body></html>").ToString(), Encoding.UTF8, "text/html") });
        }
    }
}
