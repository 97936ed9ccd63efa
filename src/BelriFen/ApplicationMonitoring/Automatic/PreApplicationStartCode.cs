/*
 * Hooks application monitoring into ASP.NET through PreApplicationStartMethod, so Start runs
 * before the application starts. The static constructor reads the appSettings flags once per
 * AppDomain. Start then runs once under a double-checked lock: it starts Monitoring, enables MVC
 * tracking, registers ErrorHandlingModule, and starts the error debugger monitor and IssueMonitor
 * only if their flags are enabled. Failures are either logged as a web error event or rethrown to
 * fail startup, depending on ThrowStartException.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Configuration;
using System.Web.Management;
using Microsoft.Web.Infrastructure.DynamicModuleHelper;

[assembly: PreApplicationStartMethod(typeof(BelriFen.ApplicationMonitoring.Automatic.PreApplicationStartCode), "Start")]

namespace BelriFen.ApplicationMonitoring.Automatic
{
    /// <summary>
    /// Provides health monitoring startup code to applications that use PreApplicationStartMethod attribute.
    /// </summary>
    public class PreApplicationStartCode
    {
        /// <summary>
        /// Keys looked up in appSettings by the static constructor and EnableMvcProfiling.
        /// </summary>
        public const string ThrowStartErrorAppSettingName = "BelriFen.ApplicationMonitoring.ThrowStartError";
        public const string RaiseWebEventSettingName = "BelriFen.ApplicationMonitoring.RaiseErrorWebEvent";
        public const string FlushOnErrorSettingName = "BelriFen.ApplicationMonitoring.FlushOnError";
        public const string TrackViewsSettingName = "BelriFen.ApplicationMonitoring.MvcTrackViews";
        public const string SetExceptionSettingName = "BelriFen.ApplicationMonitoring.MvcSetException";
        public const string SetOverrideExceptionSettingName = "BelriFen.ApplicationMonitoring.MvcOverrideException";
        public const string LogRootExceptionsSettingName = "BelriFen.ApplicationMonitoring.MvcLogRootExceptions";
        public const string BuildCompositeExceptionSettingName = "BelriFen.ApplicationMonitoring.MvcBuildCompositeException";
        public const string ErrorFilterTypeSettingName = "BelriFen.ApplicationMonitoring.MvcErrorFilterType";
        public const string EnableErrorDebuggingSettingName = "BelriFen.ApplicationMonitoring.EnableErrorDebugging";
        public const string ErrorDebuggingMinPeriodSettingName = "BelriFen.ApplicationMonitoring.ErrorDebuggingMinPeriod";
        public const string ErrorDebuggingMinPeriodPerErrorSettingName = "BelriFen.ApplicationMonitoring.ErrorDebuggingMinPeriodPerError";
        public const string EnableIssueMonitoringSettingName = "BelriFen.ApplicationMonitoring.EnableIssueMonitoring";
        
        /// <summary>
        /// Event code for ErrorEvent; custom web event codes must be at least
        /// WebEventCodes.WebExtendedBase (100000).
        /// </summary>
        public const int ErrorWebEventCode = 100701;
        
        /// <summary>
        /// s_lock and s_started make Start run its body once even when called from several threads.
        /// </summary>
        private static object s_lock = new object();
        private static bool s_started = false;
        private static bool s_throwStartException = false;
        private static bool s_raiseWebEvent;
        private static bool s_flushOnError;
        private static bool s_trackViews;
        private static bool s_enableErrorDebugging;
        private static bool s_enableIssueMonitoring;
        /// <summary>
        /// Held in a static field so the monitor stays referenced for the life of the AppDomain.
        /// </summary>
        private static BelriFenErrorDebuggerMonitor s_errorDebugger;

        /// <summary>
        /// Reads appSettings once per AppDomain. A value that does not parse is ignored and the
        /// default stays; any other exception stops reading, and flags not yet assigned keep their
        /// field default of false rather than the defaults set below.
        /// </summary>
        static PreApplicationStartCode()
        {
            try
            {
                string throwAppCfgStr = WebConfigurationManager.AppSettings[ThrowStartErrorAppSettingName];
                if (!String.IsNullOrEmpty(throwAppCfgStr))
                {
                    // "auto" follows the compilation debug flag. Any other value must parse as a
                    // bool, or the start error is not thrown.
                    if (String.Equals("auto", throwAppCfgStr, StringComparison.OrdinalIgnoreCase))
                    {
                        // The section is cast directly, so a missing compilation section throws
                        // here and ends the reading of settings.
                        s_throwStartException = ((CompilationSection)WebConfigurationManager.GetSection("system.web/compilation")).Debug;
                    }
                    else
                    {
                        bool.TryParse(throwAppCfgStr, out s_throwStartException);
                    }
                }
                s_trackViews = true;
                string trackViewSettingValueStr = WebConfigurationManager.AppSettings[TrackViewsSettingName];
                // Case-insensitive: "TRUE" keeps tracking on, while "yes" or "1" turn it off.
                if (!String.IsNullOrEmpty(trackViewSettingValueStr) && !String.Equals(trackViewSettingValueStr, "true", StringComparison.OrdinalIgnoreCase))
                {
                    s_trackViews = false; // Only track if the setting is unset or set to "true".
                }

                // Set through the property, which writes the same static field.
                RaiseWebEvent = true;
                string raiseWebEventValueStr = WebConfigurationManager.AppSettings[RaiseWebEventSettingName];
                if (!String.IsNullOrEmpty(raiseWebEventValueStr) && !String.Equals(raiseWebEventValueStr, "true", StringComparison.OrdinalIgnoreCase))
                {
                    RaiseWebEvent = false; // Only raise a web event if the setting is unset or set to "true".
                }

                FlushOnError = true;
                string flushOnErrorValueStr = WebConfigurationManager.AppSettings[FlushOnErrorSettingName];
                // Unlike the other flags, only "false" turns this off; "no" or "0" leave flushing
                // on.
                if (!String.IsNullOrEmpty(flushOnErrorValueStr) && String.Equals("false", flushOnErrorValueStr, StringComparison.OrdinalIgnoreCase))
                {
                    FlushOnError = false; // Only flush after an error if the setting is not set to "false".
                }

                s_enableErrorDebugging = true;
                string enableErrorDebuggingStr = WebConfigurationManager.AppSettings[EnableErrorDebuggingSettingName];
                if (!String.IsNullOrEmpty(enableErrorDebuggingStr) && !String.Equals(enableErrorDebuggingStr, "true", StringComparison.OrdinalIgnoreCase))
                {
                    s_enableErrorDebugging = false; // Only enable error debugging if the setting is unset or set to "true".
                }

                string errorDebuggingMinPeriodStr = WebConfigurationManager.AppSettings[ErrorDebuggingMinPeriodSettingName];
                TimeSpan errorDebuggingMinPeriod;
                if (!String.IsNullOrEmpty(errorDebuggingMinPeriodStr) && TimeSpan.TryParse(errorDebuggingMinPeriodStr, out errorDebuggingMinPeriod))
                {
                    // TimeSpan format, e.g. "00:05:00" is five minutes. A malformed value keeps
                    // the default.
                    ErrorDebugger.MinAttemptPeriod = errorDebuggingMinPeriod;
                }
                
                string errorDebuggingMinPeriodPerErrorStr = WebConfigurationManager.AppSettings[ErrorDebuggingMinPeriodPerErrorSettingName];
                // Reuses the local from the previous setting; it is assigned to the per-error
                // period only when this value itself parses.
                if (!String.IsNullOrEmpty(errorDebuggingMinPeriodPerErrorStr) && TimeSpan.TryParse(errorDebuggingMinPeriodPerErrorStr, out errorDebuggingMinPeriod))
                {
                    ErrorDebugger.MinAttemptPeriodPerError = errorDebuggingMinPeriod;
                }

                // Only enable issue monitoring if the setting is unset or set to "true".
                s_enableIssueMonitoring = true;
                string enableIssueMonitoringStr = WebConfigurationManager.AppSettings[EnableIssueMonitoringSettingName];
                if (!String.IsNullOrEmpty(enableIssueMonitoringStr) && !String.Equals(enableIssueMonitoringStr, "true", StringComparison.OrdinalIgnoreCase))
                {
                    s_enableIssueMonitoring = false;
                }
            }
            catch (Exception)
            {
            }
        }

        public PreApplicationStartCode()
        {
        }

        public static void Start()
        {
            // Not an asp.net app. Skip.
            if (System.Web.HttpRuntime.AppDomainAppId == null)
            {
                return;
            }
            if (!s_started)
            {
                lock (s_lock)
                {
                    if (!s_started)
                    {
                        try
                        {
                            // Order matters: if any step throws, the later steps are skipped and
                            // s_started stays false, so the next call to Start tries every step
                            // again.
                            Monitoring.Start();

                            // Handles its own failure unless ThrowStartException is set; in that
                            // case the wrapped error reaches the catch below and is wrapped once
                            // more.
                            TryEnableMvcProfiling();

                            RegisterErrorHandler();
                            
                            if (s_enableErrorDebugging)
                            {
                                s_errorDebugger = new BelriFenErrorDebuggerMonitor();
                                // Constructing the monitor throws outside IIS, which lands in the
                                // catch below.
                                s_errorDebugger.Start();
                            }

                            if (s_enableIssueMonitoring)
                            {
                                IssueMonitor.Start();
                            }
                            s_started = true;
                        }
                        catch (Exception ex)
                        {
                            // Either logs the error or throws, and a throw escapes Start and fails
                            // application startup.
                            ThrowStartExceptionIfNeeded(ex);
                        }
                    }
                }
            }
        }

        private static void RegisterErrorHandler()
        {
            // DynamicModuleUtility.RegisterModule has to run during pre-application start, which
            // is why this sits in Start.
            DynamicModuleUtility.RegisterModule(typeof(ErrorHandlingModule));
        }

        /// <summary>
        /// The wrapped exception is thrown and caught so it carries a stack trace before being
        /// logged; with ThrowStartException set, "throw;" rethrows that wrapped exception.
        /// </summary>
        private static void TryEnableMvcProfiling()
        {
            try
            {
                EnableMvcProfiling();
            }
            catch (Exception ex)
            {
                var wrappedEx = new InvalidOperationException(string.Format("Failed to enable MVC tracing: {0} - {1}.\r\n\r\nNOTE: This may be expected if the application does not use ASP.NET MVC. For more information see: {2}.\r\n\r\nInner exception: {3}",
                    ex.GetType().FullName, ex.Message, "https://support.example/entries/slow-operation-tracking#mvc", ex), ex);
                try
                {
                    throw wrappedEx;
                }
                catch (Exception startEx)
                {
                    if (ThrowStartException)
                    {
                        throw;
                    }
                    else
                    {
                        // Application is no longer monitored.                        
                        LogError("BelriFen.ApplicationMonitoring: Failed to initialize MVC tracing", startEx);
                    }
                }
            }
        }
        
        /// <summary>
        /// Boolean.Parse throws on values such as "yes". Filters added before the failing line stay
        /// registered, and the settings after it are not applied.
        /// </summary>
        private static void EnableMvcProfiling()
        {
            System.Web.Mvc.GlobalFilters.Filters.Add(new Tracking.TrackingActionFilter());
            string logRootsStr = WebConfigurationManager.AppSettings[LogRootExceptionsSettingName];
            if (!String.IsNullOrEmpty(logRootsStr))
            {
                Mvc.HandleErrorAttributeWithHealthMonitoring.LogRootExceptions = Boolean.Parse(logRootsStr);
            }
            string setExceptionStr = WebConfigurationManager.AppSettings[SetExceptionSettingName];
            if (!String.IsNullOrEmpty(setExceptionStr))
            {
                Mvc.HandleErrorAttributeWithHealthMonitoring.SetExceptionOnRequest = Boolean.Parse(setExceptionStr);
            }
            string overrideExceptionStr = WebConfigurationManager.AppSettings[SetOverrideExceptionSettingName];
            if (!String.IsNullOrEmpty(overrideExceptionStr))
            {
                Mvc.HandleErrorAttributeWithHealthMonitoring.OverridePreviousExceptions = Boolean.Parse(overrideExceptionStr);
            }
            string buildCompositeExceptionStr = WebConfigurationManager.AppSettings[BuildCompositeExceptionSettingName];
            if (!String.IsNullOrEmpty(buildCompositeExceptionStr))
            {
                Mvc.HandleErrorAttributeWithHealthMonitoring.BuildCompositeException = Boolean.Parse(buildCompositeExceptionStr);
            }
            var errorFilterAttr = new Mvc.HandleErrorAttributeWithHealthMonitoring();
            string errorFilterTypeStr = WebConfigurationManager.AppSettings[ErrorFilterTypeSettingName];
            if (!String.IsNullOrEmpty(errorFilterTypeStr))
            {
                // throwOnError is true, so an unknown type name throws TypeLoadException instead
                // of falling back to the default filter.
                Type errorFilterType = Type.GetType(errorFilterTypeStr, true);
                if (!typeof(Mvc.HandleErrorAttributeWithHealthMonitoring).IsAssignableFrom(errorFilterType))
                {
                    throw new InvalidOperationException("The error filter must derive from HandleErrorAttributeWithHealthMonitoring");
                }
                // Activator.CreateInstance needs a public parameterless constructor on the
                // configured type.
                errorFilterAttr = (Mvc.HandleErrorAttributeWithHealthMonitoring) Activator.CreateInstance(errorFilterType);
            }
            
            // Register the error filter for all controllers.
            System.Web.Mvc.GlobalFilters.Filters.Add(errorFilterAttr, -1000);

            // Track slow views only if not specified otherwise.
            if (s_trackViews && System.Web.Mvc.ViewEngines.Engines != null)
            {
                // Takes a snapshot before clearing so each original engine can be re-added
                // wrapped, in its original order.
                var engines = System.Web.Mvc.ViewEngines.Engines.ToList();
                System.Web.Mvc.ViewEngines.Engines.Clear();
                foreach (var engine in engines)
                {
                    System.Web.Mvc.ViewEngines.Engines.Add(new Tracking.ProfilingViewEngine(engine));
                }
            }
        }

        /// <summary>
        /// Public and settable, so code can change these flags after the static constructor has
        /// run; Start reads them as they stand at that time.
        /// </summary>
        public static bool ThrowStartException
        {
            get { return s_throwStartException; }
            set { s_throwStartException = value; }
        }

        public static bool RaiseWebEvent
        {
            get { return s_raiseWebEvent; }
            set { s_raiseWebEvent = value; }
        }

        public static bool FlushOnError
        {
            get { return s_flushOnError; }
            set { s_flushOnError = value; }
        }

        /// <summary>
        /// When throwing, the finally logs the new ApplicationException before it propagates. When
        /// not throwing, the original error is logged and the application runs unmonitored.
        /// </summary>
        private static void ThrowStartExceptionIfNeeded(Exception error)
        {
            if (ThrowStartException)
            {
                var startException = new ApplicationException(
                    String.Format("Failed to initialize application tracing. \r\n\r\nNOTE: To ignore this exception, remove the \"{0}\" setting from <appSettings> or set it to false. For more information, see: {1}.\r\n\r\nException: {2}.",
                    ThrowStartErrorAppSettingName, "https://support.example/entries/slow-operation-tracking#debugging", error.ToString()));

                try
                {
                    throw startException;
                }
                finally
                {
                    LogError("BelriFen.ApplicationMonitoring: Failed to initialize application tracing.", startException);
                }
            }
            else
            {
                // Application is no longer monitored.
                LogError("BelriFen.ApplicationMonitoring: Failed to initialize application tracing. Resolve the error to enable tracing.", error);
            }
        }

        /// <summary>
        /// Failures while raising the event are swallowed so that logging can never break startup.
        /// </summary>
        private static void LogError(string message, Exception error)
        {
            try
            {
                new ErrorEvent(message, error).Raise();
            }
            catch (Exception)
            { }
        }

        internal class ErrorEvent : WebErrorEvent
        {
            /// <summary>
            /// The event source is null and the code is ErrorWebEventCode, so health-monitoring
            /// rules can match these events by code.
            /// </summary>
            internal ErrorEvent(string message, Exception e) : base(message, null, ErrorWebEventCode, e) { }
        }
    }
}
