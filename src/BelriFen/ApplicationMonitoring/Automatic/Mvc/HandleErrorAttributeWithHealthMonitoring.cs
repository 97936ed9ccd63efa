/*
 * An MVC exception filter that reports a controller action's exception to the monitoring layer.
 * OnException takes one of two paths. If the exception is already marked handled, it records it
 * with Monitoring and may raise a custom web event. Otherwise, if SetExceptionOnRequest is on, it
 * adds the exception to the request's errors or replaces the current error. Both paths use
 * GetException to choose which exception in the inner chain to report, guided by static switches
 * that all instances share.
 */
namespace BelriFen.ApplicationMonitoring.Automatic.Mvc {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Web;
    using System.Web.Mvc;
    using BelriFen.ApplicationMonitoring.Web;
    using PreApplicationStartCode = BelriFen.ApplicationMonitoring.Automatic.PreApplicationStartCode;

    public class HandleErrorAttributeWithHealthMonitoring : HandleErrorAttribute
    {
        public static bool LogRootExceptions { get; set; }
        /// <summary>
        /// Holds exact runtime types, since subclasses don't match. GetException unwraps these to
        /// their inner exception. The set starts with TargetInvocationException only.
        /// </summary>
        public static HashSet<Type> LogInnerExceptionsFor { get; private set; }
        public static bool SetExceptionOnRequest { get; set; }
        public static bool OverridePreviousExceptions { get; set; }
        public static bool BuildCompositeException { get; set; }

        /// <summary>
        /// LogRootExceptions and BuildCompositeException stay false. The two reflection lookups run
        /// once here. If either member is not found, its handle stays null and OnException falls
        /// back to AddError.
        /// </summary>
        static HandleErrorAttributeWithHealthMonitoring()
        {
            SetExceptionOnRequest = false;
            OverridePreviousExceptions = false;
            LogInnerExceptionsFor = new HashSet<Type>();
            LogInnerExceptionsFor.Add(typeof(TargetInvocationException));

            _httpContextWrapperContextField = typeof(System.Web.HttpContextWrapper)
                .GetField("_context", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            _httpContextSetTempErrorProperty = typeof(System.Web.HttpContext)
                .GetProperty("TempError", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty);
        }

        public override void OnException(ExceptionContext context)
        {

            if (Monitoring.GetIgnoreError(context.HttpContext))
                return;

            Action<Exception, bool> onException = (error, raiseEvent) =>
            {
                // Determine the controller and action types, to collect the error based on a problem type
                // (rather than full URL details or various URL combinations with query string params)
                var action = (context.RouteData != null ? context.RouteData.Values["action"] as string : null);
                var controller = (context.RouteData != null ? context.RouteData.Values["controller"] as string : null);
                // Controller Orders with action Details gives Orders/Details. A null action gives
                // just Orders, and an empty or missing controller gives null.
                var problemSource = (!string.IsNullOrEmpty(controller) ? controller + (action != null ? ("/" + action) : "") : null);

                // The unhandled path only stores the exception on the request. Only the handled
                // path calls Monitoring.SetError with the problem source and can raise the web
                // event.
                if (!raiseEvent)
                    ErrorHandlingModule.SetRequestException(context.HttpContext, error);
                else
                    Monitoring.SetError(context.HttpContext, error, problemSource);

                if (PreApplicationStartCode.RaiseWebEvent)
                {
                    if (raiseEvent)
                    {
                        // Raise custom error which will be picked up by our WebEventProvider
                        var webEvent = new MyRequestErrorWebEvent("An unhandled request exception was thrown", error);
                        webEvent.Raise();
                    }
                }
                if (PreApplicationStartCode.FlushOnError)
                {
                    // A failing flush is passed to Monitoring.OnError instead of escaping from the
                    // filter.
                    try
                    {
                        ErrorHandlingModule.TryFlushIfNeeded(context.HttpContext, finalFlush: false);
                    }
                    catch (Exception ex)
                    {
                        Monitoring.OnError("HandleErrorAttributeWithHealthMonitoring.OnException", ex);
                    }
                }
            };


            // If the exception is not handled and SetExceptionOnRequest is off, nothing is
            // recorded.
            if (context.ExceptionHandled)
            {
                var error = GetException(context);
                onException(error, true);
                return;
            }

            if (SetExceptionOnRequest)
            {
                // Mark this request as having errors
                var errorToSet = GetException(context);
                // Replacing needs an existing request error and both reflection handles. If those
                // hold but the context is not an HttpContextWrapper, no error is set, though
                // onException still runs.
                if (OverridePreviousExceptions && context.HttpContext.Error != null && _httpContextSetTempErrorProperty != null && _httpContextWrapperContextField != null)
                {
                    if (context.HttpContext is System.Web.HttpContextWrapper)
                    {
                        var realContext = (System.Web.HttpContext)_httpContextWrapperContextField.GetValue(context.HttpContext);
                        if (realContext != null)
                        {
                            // Writes the non-public TempError on the underlying HttpContext, so
                            // the current error is replaced rather than appended.
                            _httpContextSetTempErrorProperty.SetValue(realContext, errorToSet, null);
                        }
                    }
                }
                else
                {
                    context.HttpContext.AddError(errorToSet);
                }
                onException(errorToSet, false);
            }
        }

        /// <summary>
        /// With BuildCompositeException and an inner exception, it walks to the innermost exception
        /// and gives it a stack trace joining every non-empty trace in the chain. Each trace is
        /// inserted at the front, so the innermost comes first and the outermost last. The type
        /// loop then stops at once and returns that innermost exception. With LogRootExceptions
        /// instead, GetBaseException is returned directly, skipping the type filter.
        /// </summary>
        protected virtual Exception GetException(ExceptionContext context)
        {
            var e = context.Exception;
            if (e.InnerException != null)
            {
                if (BuildCompositeException)
                {
                    // first generate a composite stack trace
                    var sb = new StringBuilder(1024);
                    while (true)
                    {
                        string innerTrace = e.StackTrace;
                        if (!string.IsNullOrEmpty(innerTrace))
                            sb.Insert(0, innerTrace + "\r\n");

                        if (e == null || e.InnerException == null)
                            break;
                        else
                            e = e.InnerException;
                    }
                    ExceptionUtilities.SetStackTrace(e, sb.ToString());
                }
                else if (LogRootExceptions)
                {
                    var be = e.GetBaseException();
                    if (be != null)
                        return be;
                }
            }
            // Log specific inner exception by type, if present
            if (LogInnerExceptionsFor != null && LogInnerExceptionsFor.Count > 0)
            {
                // Unwraps while the current exception's type is listed. A
                // TargetInvocationException wrapping an InvalidOperationException yields the
                // InvalidOperationException, and an exception with no inner one is returned as is.
                while (true)
                {
                    if (e == null || e.InnerException == null)
                        break;
                    else
                    {
                        var exceptionType = e.GetType();
                        if (LogInnerExceptionsFor != null && LogInnerExceptionsFor.Contains(exceptionType))
                        {
                            e = e.InnerException;
                            continue;
                        }
                        else
                            break;
                    }
                }
            }
            return e;
        }

        private static FieldInfo _httpContextWrapperContextField;
        private static PropertyInfo _httpContextSetTempErrorProperty;
    }

    public class MyRequestErrorWebEvent : System.Web.Management.WebRequestErrorEvent
    {
        /// <summary>
        /// The code lies above the 100000 base that ASP.NET sets aside for custom event codes.
        /// </summary>
        public const int CustomEventCode = 100801;
        /// <summary>
        /// Passes null as the event source.
        /// </summary>
        public MyRequestErrorWebEvent(string msg, Exception exception)
            : base(msg, null, MyRequestErrorWebEvent.CustomEventCode, exception)
        { }
    }
}
