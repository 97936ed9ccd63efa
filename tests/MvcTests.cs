/*
 * Tests for the MVC integration: the tracking action filter, the profiling view engine that wraps
 * another engine, and the error filter that decides which exception to report. Stub engines, views
 * and a controller stand in for a real MVC pipeline. The Stopped helper collects every tracker
 * stopped while an action runs, so each test can check the names, types and errors of those
 * trackers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Mvc;
using System.Web.Routing;
using BelriFen.ApplicationMonitoring;
using BelriFen.ApplicationMonitoring.Automatic.Mvc;
using BelriFen.ApplicationMonitoring.Tracking;
using Xunit;

namespace MonitoringTests
{
    public class MvcTests
    {
        public class ShopController : Controller
        {
            /// <summary>
            /// The action is never called. It only gives ReflectedActionDescriptor a real method to
            /// describe.
            /// </summary>
            public ActionResult Checkout()
            {
                return null;
            }
        }

        /// <summary>
        /// FindView reports "Missing" as not found, with one searched location, and returns a View
        /// for every other name. ReleaseView remembers the released view so a test can check it was
        /// passed through.
        /// </summary>
        private class Engine : IViewEngine
        {
            public IView Released;
            public ViewEngineResult FindPartialView(ControllerContext context, string name, bool useCache) { return new ViewEngineResult(new View(), this); }
            public ViewEngineResult FindView(ControllerContext context, string name, string master, bool useCache)
            {
                return name == "Missing" ? new ViewEngineResult(new[] { "~/Views/Missing.cshtml" }) : new ViewEngineResult(new View(), this);
            }
            public void ReleaseView(ControllerContext context, IView view) { Released = view; }
        }

        private class View : IView
        {
            public void Render(ViewContext viewContext, TextWriter writer) { writer.Write("rendered"); }
        }

        /// <summary>
        /// Exposes the protected GetException so tests can call it directly with any exception.
        /// </summary>
        private class ExposedErrorFilter : HandleErrorAttributeWithHealthMonitoring
        {
            public Exception Pick(Exception error)
            {
                return GetException(new ExceptionContext(Controller(new FakeContext()), error));
            }
        }

        private static ControllerContext Controller(FakeContext http)
        {
            return new ControllerContext(http, new RouteData(), new ShopController());
        }

        /// <summary>
        /// Subscribes to Tracker.Stopped only while the action runs. Unsubscribing in finally keeps
        /// the handler from collecting trackers in later tests.
        /// </summary>
        private static List<Tracker> Stopped(Action action)
        {
            var stopped = new List<Tracker>();
            EventHandler<TrackerEventArgs> onStopped = (s, e) => stopped.Add(e.Operation);
            Tracker.Enable = true;
            Tracker.Stopped += onStopped;
            try
            {
                action();
            }
            finally
            {
                Tracker.Stopped -= onStopped;
            }
            return stopped;
        }

        [Fact]
        public void ActionFilterTracksTheActionAndItsFailure()
        {
            var http = new FakeContext();
            var context = Controller(http);
            var action = new ReflectedActionDescriptor(typeof(ShopController).GetMethod("Checkout"), "Checkout", new ReflectedControllerDescriptor(typeof(ShopController)));
            var filter = new TrackingActionFilter();
            var failure = new InvalidOperationException("declined");

            var stopped = Stopped(() =>
            {
                filter.OnActionExecuting(new ActionExecutingContext(context, action, new Dictionary<string, object>()));
                // While the action runs, the current tracker is named after the controller's full
                // type name plus the action name.
                Assert.Equal(typeof(ShopController).FullName + ".Checkout", Tracker.Current.Name);
                // The exception passed to OnActionExecuted must end up as the stopped tracker's
                // Error.
                filter.OnActionExecuted(new ActionExecutedContext(context, action, false, failure));
            });

            var tracker = Assert.Single(stopped);
            Assert.Equal(TrackingActionFilter.OperationType, tracker.OperationType);
            Assert.Same(failure, tracker.Error);
        }

        [Fact]
        public void ProfilingViewEngineTracksEachRenderOfTheViewsItFinds()
        {
            var inner = new Engine();
            var engine = new ProfilingViewEngine(inner);
            var context = Controller(new FakeContext());
            var output = new StringWriter();

            var stopped = Stopped(() =>
            {
                var view = engine.FindView(context, "Index", null, false);
                // The result names the profiling engine, not the inner one, so MVC later hands
                // ReleaseView back to the profiling engine.
                Assert.Same(engine, view.ViewEngine);
                // Rendering with a null view context still writes output and produces one tracker
                // per render.
                view.View.Render(null, output);
                engine.FindPartialView(context, "_Menu", false).View.Render(null, output);
                engine.ReleaseView(context, view.View);
                // The inner engine receives the same view object the caller was given.
                Assert.Same(view.View, inner.Released);
            });

            // A full view is named "Render : Index" and a partial view "Render partial: _Menu".
            Assert.Equal(new[] { "Render : Index", "Render partial: _Menu" }, stopped.ConvertAll(t => t.Name));
            Assert.Equal("renderedrendered", output.ToString());
            // When the inner engine finds no view, the result keeps no view and passes on the
            // locations that were searched.
            var missing = engine.FindView(context, "Missing", null, false);
            Assert.Null(missing.View);
            Assert.Contains("~/Views/Missing.cshtml", missing.SearchedLocations);
        }

        /// <summary>
        /// Throwing the exception fills in its StackTrace. An exception that is only constructed
        /// has none, and the composite check below depends on real stack traces.
        /// </summary>
        private static Exception Thrown(Func<Exception> create)
        {
            try
            {
                throw create();
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Fact]
        public void ErrorFilterPicksTheExceptionToReport()
        {
            var filter = new ExposedErrorFilter();
            var cause = new ArgumentException("cause");
            // A TargetInvocationException is unwrapped to its cause, but an ordinary exception is
            // returned as it is, even when it has an inner exception.
            Assert.Same(cause, filter.Pick(new TargetInvocationException(cause)));
            var wrapper = new Exception("wrapper", cause);
            Assert.Same(wrapper, filter.Pick(wrapper));

            HandleErrorAttributeWithHealthMonitoring.LogRootExceptions = true;
            try
            {
                // With LogRootExceptions on, the filter follows the inner chain to the end: outer
                // to wrapper to cause.
                Assert.Same(cause, filter.Pick(new Exception("outer", wrapper)));
            }
            finally
            {
                HandleErrorAttributeWithHealthMonitoring.LogRootExceptions = false;
            }

            var inner = Thrown(() => new ArgumentException("inner"));
            var outer = Thrown(() => new Exception("outer", inner));
            // The expected text is captured before the flag is set, because picking the exception
            // rewrites inner's StackTrace.
            var expected = inner.StackTrace + "\r\n" + outer.StackTrace + "\r\n";
            HandleErrorAttributeWithHealthMonitoring.BuildCompositeException = true;
            try
            {
                Assert.Same(inner, filter.Pick(outer));
            }
            finally
            {
                HandleErrorAttributeWithHealthMonitoring.BuildCompositeException = false;
            }
            // The composite trace is the inner trace, then the outer trace, each followed by CRLF.
            Assert.Equal(expected, inner.StackTrace);
        }

        [Fact]
        public void ErrorFilterLeavesAnErrorThatTheRequestIgnores()
        {
            var http = new FakeContext();
            // The request ignores errors, so even with SetExceptionOnRequest on, the filter must
            // leave both the request's Error and its error variables unset.
            http.SetIgnoreError(true);
            HandleErrorAttributeWithHealthMonitoring.SetExceptionOnRequest = true;
            try
            {
                new HandleErrorAttributeWithHealthMonitoring().OnException(new ExceptionContext(Controller(http), new Exception("ignored")));
            }
            finally
            {
                HandleErrorAttributeWithHealthMonitoring.SetExceptionOnRequest = false;
            }
            Assert.Null(http.Error);
            Assert.False(http.IsErrorSet());
        }
    }
}
