using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Net.Sockets;
using System.Linq;
using System.Runtime.Caching;
using BRASALIX.Models;
using System.Reflection;
using System.Security.Principal;
using System.Data.SQLite;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Hosting;
using System.Web.Http.Results;
using BriveVex.Models;
using BriveVex.Filters;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BriveVex.Tests
{
    /// <summary>
    /// A fresh SQLite database made from App_Data/BRASALIX.sql for each test, the BRASALIXEntities
    /// connection pointed at it through |DataDirectory|, and a current HttpContext for Uow.Instance.
    /// </summary>
    public class TestDb : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "brasalix-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Under Mono the first HttpContext swaps in the web configuration system, which finds no
        /// web application here; the test's own App.config is put back. The application paths, and a
        /// first cookie made while the web configuration is in place, let System.Web make cookies
        /// outside a web host.
        /// </summary>
        static TestDb()
        {
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var original = configSystem.GetValue(null);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            new HttpCookie("");
            configSystem.SetValue(null, original);
            StartGeocoder();
        }

        /// <summary>
        /// Starts the geocoder stand-in on the port the settings name, unless it already runs; it
        /// ends with the test process.
        /// </summary>
        private static void StartGeocoder()
        {
            if (GeocoderListens())
                return;
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "stubs", "geocoder", "server.js")))
                root = root.Parent;
            Process.Start(new ProcessStartInfo("node", "server.js 5081 " + Process.GetCurrentProcess().Id) { WorkingDirectory = Path.Combine(root.FullName, "stubs", "geocoder"), UseShellExecute = false });
            for (int i = 0; i < 50 && !GeocoderListens(); i++)
                System.Threading.Thread.Sleep(100);
        }

        private static bool GeocoderListens()
        {
            try
            {
                new TcpClient("127.0.0.1", 5081).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public TestDb()
        {
            Directory.CreateDirectory(Folder);
            Directory.CreateDirectory(Path.Combine(Folder, "mail"));
            AppDomain.CurrentDomain.SetData("DataDirectory", Folder);
            var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BRASALIX.sql"));
            Execute(schema);
            ClearCaches();
            NewRequest();
        }

        /// <summary>
        /// Empties the in-process caches, which outlive a test's database.
        /// </summary>
        private static void ClearCaches()
        {
            var tables = (IDictionary<string, MemoryCache>)typeof(SqlDependancyCacheProvider).GetField("caches", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (var cache in tables.Values.Concat(new[] { MemoryCache.Default }))
                foreach (var entry in cache.ToList())
                    cache.Remove(entry.Key);
        }

        /// <summary>
        /// Starts a new request: a new HttpContext, so the next Uow.Instance is a new unit of work.
        /// </summary>
        public void NewRequest()
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        }

        /// <summary>
        /// Runs SQL against the test database; values go in as @p0, @p1, ...
        /// </summary>
        public int Execute(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteNonQuery());
        }

        public object Scalar(string sql, params object[] values)
        {
            return Run(sql, values, command => command.ExecuteScalar());
        }

        private TResult Run<TResult>(string sql, object[] values, Func<SQLiteCommand, TResult> run)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(Folder, "BRASALIX.db") + ";BinaryGUID=False"))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    for (int i = 0; i < values.Length; i++)
                        command.Parameters.AddWithValue("@p" + i, values[i] is Guid ? values[i].ToString() : values[i]);
                    return run(command);
                }
            }
        }

        /// <summary>
        /// Prepares a controller in a new request as Web API does: the UserInfo query naming the
        /// caller (Seed's when none is given), an anonymous principal, and the resources filter run
        /// before the action.
        /// </summary>
        public T Ready<T>(T controller, object userInfo = null) where T : ApiController
        {
            NewRequest();
            var config = new HttpConfiguration();
            controller.Request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/api?UserInfo=" + Uri.EscapeDataString(JsonConvert.SerializeObject(userInfo ?? Seed.UserInfo())));
            controller.Request.Properties[HttpPropertyKeys.HttpConfigurationKey] = config;
            controller.Configuration = config;
            controller.ControllerContext = new HttpControllerContext { Configuration = config, Request = controller.Request, Controller = controller };
            controller.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            new SetResourcesFilter().OnActionExecuting(new HttpActionContext { ControllerContext = controller.ControllerContext });
            return controller;
        }

        /// <summary>
        /// An action's answer, and its data as JSON.
        /// </summary>
        public static HttpResponseModel Answer(IHttpActionResult result) => ((OkNegotiatedContentResult<HttpResponseModel>)result).Content;

        public static JToken Json(IHttpActionResult result) => JToken.FromObject(Answer(result).Data);

        public void Dispose()
        {
            HttpContext.Current = null;
            SQLiteConnection.ClearAllPools();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
