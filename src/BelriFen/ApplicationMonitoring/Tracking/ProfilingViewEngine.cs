/*
 * Wraps another MVC view engine so every view it finds is rendered inside a Tracker scope.
 * FindView and FindPartialView forward to the inner engine and replace a found view with a
 * WrappedView that knows the requested name and whether it is partial. A null result, or a result
 * without a view, such as one that lists searched locations, passes through unchanged.
 */
using System.IO;
using System.Web.Mvc;
using BelriFen.ApplicationMonitoring;

namespace BelriFen.ApplicationMonitoring.Tracking
{
    public class ProfilingViewEngine : IViewEngine
    {
        IViewEngine _wrapped;
        public ProfilingViewEngine(IViewEngine wrapped)
        {
            _wrapped = wrapped;
        }
        public IViewEngine Inner { get { return _wrapped; } }

        public ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
        {
            ViewEngineResult result = _wrapped.FindPartialView(controllerContext, partialViewName, useCache);
            if (result != null && result.View != null)
            {
                // The new result names this engine, not the inner one, as the engine that produced
                // the view.
                result = new ViewEngineResult(new WrappedView(result.View, partialViewName, isPartial: true), this);
            }

            return result;
        }

        public ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
        {
            ViewEngineResult result = _wrapped.FindView(controllerContext, viewName, masterName, useCache);
            if (result != null && result.View != null)
            {
                result = new ViewEngineResult(new WrappedView(result.View, viewName, isPartial: false), this);
            }

            return result;
        }

        public void ReleaseView(ControllerContext controllerContext, IView view)
        {
            _wrapped.ReleaseView(controllerContext, view);
        }

        class WrappedView : IView
        {
            IView _wrapped;
            string _name;
            bool _isPartial;

            public WrappedView(IView wrapped, string name, bool isPartial)
            {
                _wrapped = wrapped;
                _name = name;
                _isPartial = isPartial;
            }

            public void Render(ViewContext viewContext, TextWriter writer)
            {
                // The label is 'Render partial: name' for partials and 'Render : name' otherwise,
                // with default detail minus OS info as in the action filter; disposal closes the
                // scope even when Render throws.
                using (new Tracker(TrackingActionFilter.OperationType, "Render " + (_isPartial ? "partial" : "") + ": " + _name, Tracker.DefaultDetail & ~TrackingDetail.OSInfo))
                {
                    _wrapped.Render(viewContext, writer);
                }
            }
        }
    }

}
