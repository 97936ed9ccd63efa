/*
 * Runs as the web application's pre-start hook: the static constructor reads appSettings switches
 * and diagnosis time limits, then Start starts monitoring, registers the error-handling module
 * and, when enabled, starts the error debugger monitor and the issue monitor. Start runs its body
 * once per AppDomain behind a double-checked lock and marks itself started only when every step
 * succeeds. A start failure is logged as a web error event and, when the throw-start-error switch
 * is on, also thrown wrapped in an ApplicationException.
 */
using System;
using Microsoft.Web.Infrastructure.DynamicModuleHelper;
using System.Web;
using System.Web.Configuration;
using System.Web.Management;

[assembly: PreApplicationStartMethod(typeof(BelriFen.ApplicationMonitoring.Automatic.PreApplicationStartCode), "Start")]
namespace BelriFen.ApplicationMonitoring.Automatic
{
    public class PreApplicationStartCode
    {
        public const string ThrowStartErrorAppSettingName = "BelriFen.ApplicationMonitoring.ThrowStartError";
        public const string EnableErrorDebuggingSettingName = "BelriFen.ApplicationMonitoring.EnableErrorDebugging";
        public const string ErrorDebuggingMinPeriodSettingName = "BelriFen.ApplicationMonitoring.ErrorDebuggingMinPeriod";
        public const string ErrorDebuggingMinPeriodPerErrorSettingName = "BelriFen.ApplicationMonitoring.ErrorDebuggingMinPeriodPerError";
        public const string EnableIssueMonitoringSettingName = "BelriFen.ApplicationMonitoring.EnableIssueMonitoring";
        /// <summary>
        /// ASP.NET expects custom web event codes above WebEventCodes.WebExtendedBase (100000),
        /// which this value is.
        /// </summary>
        public const int ErrorWebEventCode = 100701;
        private static object s_lock = new object();
        /// <summary>
        /// Set only after every start step succeeds, so after a failure a later call to Start tries
        /// again.
        /// </summary>
        private static bool s_started = false;
        private static bool s_throwStartException = false;
        private static bool s_enableErrorDebugging;
        private static bool s_enableIssueMonitoring;
        /// <summary>
        /// Held in a static field so the monitor lives as long as the AppDomain.
        /// </summary>
        private static BelriFenErrorDebuggerMonitor s_errorDebugger;

        /// <summary>
        /// If reading configuration throws before the enable flags are assigned, they keep their
        /// field default of false and Start starts neither monitor.
        /// </summary>
        static PreApplicationStartCode()
        {
            try
            {
                var cse = WebConfigurationManager.AppSettings[ThrowStartErrorAppSettingName];
                if (!string.IsNullOrEmpty(cse))
                {
                    // "auto" throws start errors only when compilation debug is on; any other
                    // value must parse as a Boolean, or start errors are not thrown.
                    if ("auto".Equals(cse, StringComparison.OrdinalIgnoreCase))
                    {
                        // throw in debug builds
                        s_throwStartException = ((CompilationSection)WebConfigurationManager.GetSection("system.web/compilation")).Debug;
                    }
                    else
                    {
                        Boolean.TryParse(cse, out s_throwStartException);
                    }
                }

                s_enableErrorDebugging = true; // default on (user opt-out through web.config)
                var enableErrorDebuggingAppSetting = WebConfigurationManager.AppSettings[EnableErrorDebuggingSettingName];
                // Any non-empty value other than "true", ignoring case, turns debugging off, e.g.
                // "false", "no" or "1".
                if (!String.IsNullOrEmpty(enableErrorDebuggingAppSetting) && !String.Equals(enableErrorDebuggingAppSetting, "true", StringComparison.OrdinalIgnoreCase))
                {
                    s_enableErrorDebugging = false;
                }
                var minDebugPeriod = WebConfigurationManager.AppSettings[ErrorDebuggingMinPeriodSettingName];
                TimeSpan period;
                if (!String.IsNullOrEmpty(minDebugPeriod) && TimeSpan.TryParse(minDebugPeriod, out period))
                {
                    // TimeSpan.Parse format, e.g. "00:05:00" is five minutes; an invalid value
                    // keeps the default.
                    ErrorDebugger.MinAttemptPeriod = period;
                }
                var minDebugPeriodPerError = WebConfigurationManager.AppSettings[ErrorDebuggingMinPeriodPerErrorSettingName];
                if (!String.IsNullOrEmpty(minDebugPeriodPerError) && TimeSpan.TryParse(minDebugPeriodPerError, out period))
                {
                    // Same format for the per-error limit, which applies when a filter has no
                    // period of its own.
                    ErrorDebugger.MinAttemptPeriodPerError = period;
                }

                s_enableIssueMonitoring = true; // default on (user opt-out through web.config)
                var enableIssueMonitoringAppSetting = WebConfigurationManager.AppSettings[EnableIssueMonitoringSettingName];
                if (!String.IsNullOrEmpty(enableIssueMonitoringAppSetting) && !String.Equals(enableIssueMonitoringAppSetting, "true", StringComparison.OrdinalIgnoreCase))
                {
                    s_enableIssueMonitoring = false;
                }
            }
            catch (Exception)
            {
                // it will fail when PreApplicationStartCode runs outside of the context of a web app
                // in which case don't process. Note that Start is still invoked in this case which is expected.
            }
        }

        public static void Start()
        {
            // HttpRuntime.AppDomainAppId may be null, check for null;
            if (HttpRuntime.AppDomainAppId == null)
            {
                return;
            }

            // The unlocked check skips the lock after a successful start; the check inside the
            // lock stops two threads both starting.
            if (!s_started)
            {
                lock (s_lock)
                {
                    if (!s_started)
                    {
                        try
                        {
                            // Steps run in this order, and a failure part-way leaves the earlier
                            // ones done while s_started stays false.
                            Monitoring.Start();
                            RegisterErrorHandler();
                            if(s_enableErrorDebugging)
                            {
                                // start watching debug settings
                                s_errorDebugger = new BelriFenErrorDebuggerMonitor();
                                s_errorDebugger.Start();
                            }
                            if(s_enableIssueMonitoring)
                            {
                                IssueMonitor.Start();
                            }
                            s_started = true;
                        }
                        catch (Exception ex)
                        {
                            // With throwing off, the error is only logged and Start returns
                            // normally.
                            ThrowStartExceptionIfNeeded(ex);
                        }
                    }
                }
            }
        }

        private static void RegisterErrorHandler()
        {
            DynamicModuleUtility.RegisterModule(
                             typeof(ErrorHandlingModule));
        }

        private static void ThrowStartExceptionIfNeeded(Exception error)
        {
            if (ThrowStartException)
            {
                var ex = new System.ApplicationException(String.Format("Failed to initialize application tracing. \r\n\r\nNOTE: To ignore this exception, remove the \"{0}\" setting from <appSettings> or set it to false. For more information, see: https://support.example/entries/using-slow-operation-tracking#debugging.\r\n\r\nException: {1}.", ThrowStartErrorAppSettingName, error.ToString()));
                try
                {
                    // The finally logs the wrapped exception before it leaves Start, so it is
                    // recorded even when thrown; the log after this block runs only when throwing
                    // is off.
                    throw ex;
                }
                finally
                {
                    LogError("BelriFen.ApplicationMonitoring: Failed to initialize application tracing.", ex);
                }
            }
            LogError("BelriFen.ApplicationMonitoring: Failed to initialize application tracing. Resolve the error to enable tracing.", error);
        }

        private static void LogError(string message, Exception error)
        {
            try
            {
                // The event goes to ASP.NET health monitoring; failures of the logging itself are
                // swallowed so they cannot hide the start error.
                new ErrorEvent(message, error).Raise();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Web error event raised with ErrorWebEventCode and no event source.
        /// </summary>
        internal class ErrorEvent : WebErrorEvent
        {
            internal ErrorEvent(string message, Exception e) : 
                base(message, null /*eventSource*/, ErrorWebEventCode, e) { }
        }

        /// <summary>
        /// Setting this at run time overrides what the static constructor read.
        /// </summary>
        public static bool ThrowStartException
        {
            get
            {
                return s_throwStartException;
            }
            set
            {
                s_throwStartException = value;
            }
        }
    }
}
