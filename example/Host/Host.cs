// Stands in for IIS, which does not run here: hosts the example site with System.Web's ApplicationHost, gives it
// IIS's identity (application id, APP_POOL_ID, SYSTEMDRIVE), lets modules write server variables as IIS's
// integrated pipeline does, and runs each request path named on the command line.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using BelriFen.ApplicationMonitoring;

namespace ExampleHost
{
    public class Host : MarshalByRefObject
    {
        public static void Main(string[] paths)
        {
            var site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            if (Environment.GetEnvironmentVariable("SYSTEMDRIVE") == null)
            {
                Environment.SetEnvironmentVariable("SYSTEMDRIVE", Path.Combine(site, "..", "SystemDrive"));
            }
            if (Environment.GetEnvironmentVariable("APP_POOL_ID") == null)
            {
                Environment.SetEnvironmentVariable("APP_POOL_ID", "ExampleAppPool");
            }
            var host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
            foreach (var path in paths)
            {
                Console.WriteLine(host.Process(path));
            }
        }

        public Host()
        {
            // The IIS form of the application id, which the error debugger monitor reads.
            AppDomain.CurrentDomain.SetData(".appId", "/LM/W3SVC/1/ROOT");
            Monitoring.Error += (sender, e) => Console.WriteLine("Monitoring.Error: {0}: {1}: {2}", e.OperationName, e.Exception.GetType().Name, e.Exception.Message);
            HttpApplication.RegisterModule(typeof(ServerVariablesModule));
        }

        public string Process(string pathAndQuery)
        {
            var parts = pathAndQuery.Split(new[] { '?' }, 2);
            var body = new StringWriter();
            var request = new WorkerRequest(parts[0].TrimStart('/'), parts.Length > 1 ? parts[1] : "", body);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne();

            var result = new StringBuilder();
            result.AppendFormat("=== {0}: {1}\n{2}\n", pathAndQuery, request.Status, body);
            var variables = request.Context != null ? request.Context.Request.ServerVariables : new NameValueCollection();
            foreach (string name in variables.AllKeys)
            {
                if (name.StartsWith("LS_", StringComparison.Ordinal))
                {
                    result.AppendFormat("{0}={1}\n", name, variables[name]);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// IIS's part of the pipeline: makes the request's server variables writable and hands the context to the host.
        /// </summary>
        public class ServerVariablesModule : IHttpModule
        {
            private static readonly PropertyInfo s_readOnly = typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic);

            public void Init(HttpApplication application)
            {
                application.BeginRequest += (sender, e) =>
                {
                    var context = application.Context;
                    var variables = context.Request.ServerVariables;
                    // Mono fills the collection on its first read and makes it read-only then.
                    var loaded = variables.Count;
                    s_readOnly.SetValue(variables, false, null);
                    ((WorkerRequest)((IServiceProvider)context).GetService(typeof(HttpWorkerRequest))).Context = context;
                };
            }

            public void Dispose()
            {
            }
        }

        private class WorkerRequest : SimpleWorkerRequest
        {
            public WorkerRequest(string page, string query, TextWriter output) : base(page, query, output)
            {
                Done = new ManualResetEvent(false);
            }

            public ManualResetEvent Done { get; private set; }
            public HttpContext Context { get; set; }
            public string Status { get; private set; }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Status = statusCode + " " + statusDescription;
                base.SendStatus(statusCode, statusDescription);
            }

            public override void EndOfRequest()
            {
                base.EndOfRequest();
                Done.Set();
            }

            public override void CloseConnection()
            {
                base.CloseConnection();
                Done.Set();
            }
        }
    }
}
