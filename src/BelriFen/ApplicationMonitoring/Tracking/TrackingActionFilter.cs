/*
 * Times each MVC action with a Tracker that lives from OnActionExecuting to OnActionExecuted on
 * the same request. The tracker is kept in HttpContext.Items under a fixed key so the second call
 * can find it, mark it failed when the action threw, and dispose it. Errors in the tracking itself
 * go to Monitoring.OnError instead of failing the request; exceptions from the base
 * OnActionExecuting are rethrown after the tracker is disposed.
 */
using System;
using System.Web.Mvc;

namespace BelriFen.ApplicationMonitoring.Tracking
{
    public class TrackingActionFilter : ActionFilterAttribute
    {
        const string TrackerVariableName = "_ls_action_tracker";
        /// <summary>
        /// Also used by ProfilingViewEngine, so view renders share the operation type of actions.
        /// </summary>
        public const string OperationType = "MVC";

        /// <summary>
        /// Executes before the action
        /// </summary>
        /// <param name="filterContext"></param>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            bool fatal = false;

            try
            {
                // Controller.ToString falls back to the type's full name, so action Index on
                // Shop.HomeController gives 'Shop.HomeController.Index'.
                var controllerName = filterContext.Controller.ToString();
                var controllerAction = controllerName + "." + filterContext.ActionDescriptor.ActionName;
                var tracker = new Tracker(OperationType, controllerAction, Tracker.DefaultDetail & ~TrackingDetail.OSInfo); //no OS info and cpu counters
                SetTracker(filterContext, tracker);

                try
                {
                    base.OnActionExecuting(filterContext);
                }
                catch (Exception)
                {
                    tracker.Dispose();
                    // Marks the exception as coming from the base call, so the outer catch
                    // rethrows it instead of only reporting it.
                    fatal = true;
                    throw;
                }
            }
            catch (Exception e)
            {
                if (fatal) throw;
                Monitoring.OnError("TrackingActionFilter.OnActionExecuting", e); 
            }
        }

        /// <summary>
        /// Executes after the action
        /// </summary>
        /// <param name="filterContext"></param>
        public override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            try
            {
                var tracker = GetTracker(filterContext);

                //// this would mean that OnActionExecuting had issued exception and this method ( OnActionExecuted ) would still be invoked
                if( null != tracker )
                {
                    try
                    {
                        if (filterContext.Exception != null) 
                        {
                            tracker.Failed(filterContext.Exception);
                        }
                    }
                    finally
                    {
                        // Runs even if Failed throws, so a tracker that was found is closed.
                        tracker.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Monitoring.OnError("TrackingActionFilter", e);
            }

            // Outside the try, so exceptions from the base call reach the caller, after the
            // tracker has been closed.
            base.OnActionExecuted(filterContext);
        }

        private Tracker GetTracker(ActionExecutedContext context)
        {
            // Null when the item is missing or is not a Tracker.
            return context.HttpContext.Items[TrackerVariableName] as Tracker;
        }

        private void SetTracker(ActionExecutingContext context, Tracker tracker)
        {
            context.HttpContext.Items[TrackerVariableName] = tracker;
        }

    }
}
