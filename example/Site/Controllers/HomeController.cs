using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Web.Mvc;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Tracking;

namespace ExampleSite.Controllers
{
    public class HomeController : Controller
    {
        // MVC action and view tracking.
        public ActionResult Index()
        {
            return View((object)"Hello from the example site");
        }

        // Error capture by the module. Mono would inline the action into MVC's dispatcher and lose its frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActionResult Fail()
        {
            throw new InvalidOperationException("The example action failed");
        }

        // The request annotation API and the monitoring state.
        public ActionResult Api()
        {
            HttpContext.SetUserId("user-42");
            HttpContext.SetTags("example,api");
            HttpContext.SetImportance(5);
            using (var tracker = new Tracker("Example", "Api section", TrackingDetail.Method | TrackingDetail.CpuTime))
            {
                tracker["step"] = "sleep";
                Thread.Sleep(50);
            }
            return Content(string.Format("Started: {0}\nStartException: {1}\nIssue: {2}",
                Monitoring.Started, Monitoring.StartException, Monitoring.Issue != null ? Monitoring.Issue.Name : "none"), "text/plain");
        }
    }
}
