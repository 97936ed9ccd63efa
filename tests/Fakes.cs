using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace MonitoringTests
{
    /// <summary>
    /// A request whose items and server variables can be written, as IIS's integrated pipeline gives them.
    /// </summary>
    internal class FakeContext : HttpContextBase
    {
        private readonly Hashtable _items = new Hashtable();
        private readonly FakeRequest _request = new FakeRequest();
        private readonly FakeResponse _response = new FakeResponse();
        private Exception _error;

        public FakeContext(Guid? requestId = null)
        {
            if (requestId != null)
            {
                Worker = new FakeWorkerRequest(requestId.Value);
            }
        }

        public HttpWorkerRequest Worker { get; private set; }
        public NameValueCollection Variables { get { return _request.ServerVariables; } }
        public List<string> Log { get { return _response.Log; } }
        public Dictionary<string, string> Extensions { get { return (Dictionary<string, string>)_items["_LS_Extensions"]; } }

        public override IDictionary Items { get { return _items; } }
        public override HttpRequestBase Request { get { return _request; } }
        public override HttpResponseBase Response { get { return _response; } }
        public override Exception Error { get { return _error; } }
        public override void AddError(Exception errorInfo) { _error = errorInfo; }
        public override object GetService(Type serviceType) { return Worker; }

        private class FakeRequest : HttpRequestBase
        {
            private readonly NameValueCollection _variables = new NameValueCollection();
            private readonly NameValueCollection _headers = new NameValueCollection();
            private readonly NameValueCollection _query = new NameValueCollection();
            public override NameValueCollection ServerVariables { get { return _variables; } }
            public override NameValueCollection Headers { get { return _headers; } }
            public override NameValueCollection QueryString { get { return _query; } }
        }

        private class FakeResponse : HttpResponseBase
        {
            public readonly List<string> Log = new List<string>();
            private int _statusCode = 200;
            public override int StatusCode { get { return _statusCode; } set { _statusCode = value; } }
            public override int SubStatusCode { get; set; }
            public override void AppendToLog(string param) { Log.Add(param); }
        }

        private class FakeWorkerRequest : SimpleWorkerRequest
        {
            private readonly Guid _id;
            public FakeWorkerRequest(Guid id) : base("page", "", TextWriter.Null) { _id = id; }
            public override Guid RequestTraceIdentifier { get { return _id; } }
        }
    }

    /// <summary>
    /// The agent's folders under a SYSTEMDRIVE of the test's own, and the counter category its install creates.
    /// </summary>
    internal static class Agent
    {
        public static string UseNewSystemDrive()
        {
            var systemDrive = Path.Combine(Path.GetTempPath(), "systemdrive-" + Guid.NewGuid().ToString("N"));
            foreach (var folder in new[] { "Errors", "AppPools", "Control" })
            {
                Directory.CreateDirectory(Path.Combine(systemDrive, "VelvoTro", "SentinelAgent", "Temp", folder));
            }
            Environment.SetEnvironmentVariable("SYSTEMDRIVE", systemDrive);
            return Path.Combine(systemDrive, "VelvoTro", "SentinelAgent", "Temp");
        }

        public static void EnsureCounterCategory()
        {
            if (!PerformanceCounterCategory.Exists("BelriFen Process"))
            {
                var counters = new CounterCreationDataCollection();
                foreach (var name in new[] { "Transactions", "Transactions/sec", "Work product", "Work product/sec", "Min worker threads", "Max worker threads", "Active worker threads", "Min io threads", "Max io threads", "Active io threads", "Thread pool delay", "Finalizer delay" })
                {
                    counters.Add(new CounterCreationData(name, name, PerformanceCounterType.NumberOfItems64));
                }
                PerformanceCounterCategory.Create("BelriFen Process", "BelriFen process counters", PerformanceCounterCategoryType.MultiInstance, counters);
            }
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs = 10000)
        {
            var timer = Stopwatch.StartNew();
            while (!condition())
            {
                if (timer.ElapsedMilliseconds > timeoutMs)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }
    }
}
