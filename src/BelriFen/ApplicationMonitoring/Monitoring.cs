using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

using BelriFen.ApplicationMonitoring.Diagnostics;
using BelriFen.ApplicationMonitoring.Tracking;
using BelriFen.ApplicationMonitoring.Tracing;
using BelriFen.ApplicationMonitoring.Util;

namespace BelriFen.ApplicationMonitoring
{
	/// <summary>
	/// This class provides a query API to access BelriFen monitoring.
	/// </summary>
	public static class Monitoring
	{
		/// <summary>
		/// The AppSetting name for the variable that controls whether ASMX errors are tracked. Defaults to "false".
		/// </summary>
		public const string TrackASMXErrorsAppSettingName = "BelriFen.ApplicationMonitoring.TrackASMXErrors";

		/// <summary>
		/// The AppSetting name for the variable that controls whether HttpWebRequests made from the http context
		/// getting monitored are tracked, assuming tracking is BelriFen.ApplicationMonitoring.Monitoring.Started
		/// Use method tracking instead if more details are desired. Defaults to "true".
		/// </summary>
		public const string TrackHttpWebRequestsAppSettingName = "BelriFen.ApplicationMonitoring.TrackHttpWebRequests";

		/// <summary>
		/// The AppSetting name for the variable that controls whether the client error information to the request
		/// are restored on description (shared) error pages served by IIS. Failure to restore the information will
		/// make BelriFen have a blind spot to calls to custom error pages, 404 errors, 500 errors handled by the
		/// web server (not ASP.NET code). This setting does incur some overhead! Defaults to false.
		/// </summary>
		public const string RestoreErrorsInErrorPagesAppSettingName = "BelriFen.ApplicationMonitoring.RestoreErrorsInErrorPage";

		/// <summary>
		/// The AppSetting name for the variable that controls whether the default TraceListener is removed as a
		/// listener of the system diagnostics (trace) events. Defaults to true.
		/// </summary>
		public const string RemoveDefaultTraceListenerAppSettingName = "BelriFen.ApplicationMonitoring.RemoveDefaultTraceListener";

		/// <summary>
		/// The AppSetting name for the variable that controls whether the SessionId variable is logged by BelriFen.
		/// Defaults to true
		/// </summary>
		public const string LogSessionIdAppSettingName = "BelriFen.ApplicationMonitoring.LogSessionId";

		/// <summary>
		/// The AppSetting name for the variable that controls whether the AppTime variable is logged by BelriFen.
		/// Defaults to true
		/// </summary>
		public const string MeasureAppTimeAppSettingName = "BelriFen.ApplicationMonitoring.MeasureAppTime";

		/// <summary>
		/// The AppSetting name for the variable that controls whether the Longest Tracker variable is logged by BelriFen.
		/// Defaults to true
		/// </summary>
		public const string LogLongestTrackerAppSettingName = "BelriFen.ApplicationMonitoring.LogLongestTracker";

		/// <summary>
		/// The AppSetting name for the variable that controls whether enhanced logging is to be used. When enabled, extension
		/// variables are only stored in a server variable and not appended to the IIS log. Defaults to false.
		/// </summary>
		public const string UseEnhancedLoggingSettingName = "BelriFen.ApplicationMonitoring.UseEnhancedLogging";
		
		/// <summary>
		/// References the BelriFen.ApplicationMonitoring assembly. The version number of monitoring can be derived from the reference.
		/// This is useful when the version is to be reported to the server.
		/// </summary>
		public static readonly Assembly Reference = typeof(ErrorHandlingModule).Assembly;
		/// <summary>
		/// The version number of BelriFen monitoring. It contains the major, minor, build and revision numbers.
		/// </summary>
		public static readonly Version Version = Reference.GetName().Version;

		private const string ExtensionVariablesItemName = "_LS_Extensions";
		private const string ExtensionVariablesSetItemName = "_LS_Extensions_Flushed";
		private const string IgnoreErrorItemName = "_LS_IgnoreError";
		internal const string LongestTrackerItemName = "_LS_LongestTracker";
		internal const string HighestCpuTrackerItemName = "_LS_HighestCpuTracker";

		/// <summary>
		/// The name of the ASP.NET server variable that contains extensions to all log messagess.
		/// </summary>
		public const string ExtensionsServerVariableName = "LS_EXTENSIONS";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the exception category identifier. The category identifier is
		/// an MD5 hash of the exception type and entry, calling and throwing methods in that order. It can be used to group issues.
		/// </summary>
		public const string ErrorCategoryIdServerVariableName = "LS_ERROR_ID";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the second exception category identifier. The category identifier is
		/// an MD5 hash of the exception type and throwing method.
		/// </summary>
		public const string ErrorCategoryId2ServerVariableName = "LS_ERROR_ID2";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the source of the error, "ASPNET" for errors set through this API.
		/// </summary>
		public const string ErrorCategoryServerVariableName = "LS_ERROR_CAT";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the name of the category to which the error belongs.
		/// </summary>
		public const string ErrorCategoryNameServerVariableName = "LS_ERROR_NAME";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the file name and line of the first non system exception source line.
		/// </summary>
		public const string ErrorSourceLineServerVariableName = "LS_ERROR_SOURCE";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the type of the exception. You can use this variable to find exceptions of
		/// a specific type.
		/// </summary>
		public const string ErrorTypeServerVariableName = "LS_ERROR_TYPE";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the name of the last not system or library method present in the exception's
		/// callstack. Useful when you want to find exceptions thrown by part of your code.
		/// </summary>
		public const string ErrorMethodServerVariableName = "LS_ERROR_METHOD";
		/// <summary>
		/// The name of the ASP.NET server variable that contains a preview of the message of the exception.
		/// </summary>
		public const string ErrorMessageServerVariableName = "LS_ERROR_MESSAGE";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the SLA time of the request. If a value greater than 0 is set the request
		/// with its SLA time will always be logged.
		/// </summary>
		public const string SlaTimeServerVariableName = "LS_SLA_TIME";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the user selected priority of the request. This name
		/// is kept for legacy compatibility, the more current names would be Level of Service.
		/// </summary>
		public const string ImportanceServerVariableName = "LS_IMPORTANCE";
		/// <summary>
		/// The name of the ASP.NET server variable that contains a user selected identifier for a session. This value can be used to locate
		/// requests pertaining to a single session.
		/// </summary>
		public const string SessionIdServerVariableName = "LS_SID";
		/// <summary>
		/// The name of the ASP.NET server variable that contains a user selected identifier for a user. This value can be used to locate
		/// requests pertaining to a single user (or account).
		/// </summary>
		public const string UserIdServerVariableName = "LS_UID";
		/// <summary>
		/// The name of the ASP.NET server variable that contains a user selected value to identify the part of the application that the
		/// url belongs to.
		/// </summary>
		public const string AreaServerVariableName = "LS_AREA";
		/// <summary>
		/// The name of the ASP.NET server variable that contains a user selected value to assign one or more tags to a request for
		/// easier querying.
		/// </summary>
		public const string TagsServerVariableName = "LS_TAGS";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the issue code for the request.
		/// </summary>
		public const string IssueCodeServerVariableName = "LS_ISSUE_CODE";

		/// <summary>
		/// The name of the ASP.NET server variable that contains the name of the longest tracker for this request.
		/// </summary>
		public const string LongestTrackerServerVariableName = "LS_LONGEST_OP";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the duration of the longest tracker for this request.
		/// </summary>
		public const string LongestTrackerDurationServerVariableName = "LS_LONGEST_OP_DURATION";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the name of the tracker that consumed the most CPU time for this request.
		/// </summary>
		public const string HighestCpuTrackerServerVariableName = "LS_HIGHCPU_OP";
		/// <summary>
		/// The name of the ASP.NET server variable that contains the CPU time of the tracker that consumed the most CPU time for this request.
		/// </summary>
		public const string HighestCpuTrackerCpuTimeServerVariableName = "LS_HIGHCPU_OP_TIME";

		/// <summary>
		/// The name of the ASP.NET server variable that contains the time spent in BelriFen monitored code during the request.
		/// </summary>
		public const string AppTimeServerVariableName = "LS_APPTIME";

		private const string LockExtensionsServerVariableName = "LS_ExtensionsLocked";
		private const string AgentDiagnosticAPIControlPath = @"%SYSTEMDRIVE%\VelvoTro\SentinelAgent\Temp\Control";

		private static object s_lock;
		private static bool s_started;
		private static Exception s_startException;
		private static TraceListener s_etwListener;
		private static long s_stopwatchPeriod10s;
		private static ErrorBucket[] s_errorBuckets;

		/// <summary>
		/// This event is triggered whenever BelriFen internal code throws an exception.
		/// </summary>
		public static event EventHandler<ErrorEventArgs> Error;

		/// <summary>
		/// Returns true if starting BelriFen monitoring has completed succesfully.
		/// </summary>
		public static bool Started
		{
			get { return s_started; }
		}

		/// <summary>
		/// Returns exception, if any, that occured when configuring BelriFen monitoring. A non-null value of this property should be reported to BelriFen support.
		/// </summary>
		public static Exception StartException
		{
			get { return s_startException; }
		}

		/// <summary>
		/// Determines whether BelriFen monitoring tracks ASMX errors or not. By default false.
		/// This setting can be controlled from AppSetting 'BelriFen.ApplicationMonitoring.TrackASMXErrors'
		/// </summary>
		public static bool EnableASMXErrorTracking { get; set; }

		/// <summary>
		/// Determines whether BelriFen monitoring tracks System.Net.WebRequest invocations or not. By default true.
		/// This setting can be controlled from AppSetting 'BelriFen.ApplicationMonitoring.TrackHttpWebRequests'
		/// </summary>
		public static bool EnableHttpWebRequestTracking { get; set; }

		/// <summary>
		/// Determines whether BelriFen monitoring restores the client error information on the request after IIS has replaced the
		/// original document that triggered the error. By default false.
		/// This setting can be controlled from AppSetting 'BelriFen.ApplicationMonitoring.RestoreErrorsInErrorPage'
		/// </summary>
		public static bool RestoreErrorsInErrorPages { get; set; }

		/// <summary>
		/// Determines whether BelriFen monitoring removal of Default TraceListener (from the list of system.diagnostics.Trace listeners) is performed or not. By default true.
		/// This setting can be controlled from AppSetting 'BelriFen.ApplicationMonitoring.RemoveDefaultTraceListener'
		/// </summary>
		public static bool RemoveDefaultTraceListener { get; set; }

		/// <summary>
		/// Determines whether the SessionId variable is logged by BelriFen or not. By default true
		/// </summary>
		public static bool LogSessionId { get; set; }

		/// <summary>
		/// Determines whether the AppTime variable is logged by BelriFen or not. By default true
		/// </summary>
		public static bool MeasureAppTime { get; set; }

		/// <summary>
		/// Determines whether the Longest Tracker variable is logged by BelriFen or not. By default true
		/// </summary>
		public static bool LogLongestTracker { get; set; }

		/// <summary>
		/// Read / write values that controls how many characters from an operation name that is logged. Values smaller than 1 means all characters are logged.
		/// </summary>
		public static int MaxTrackerNameLogLength { get; set; }

		/// <summary>
		/// Determines whether enhanced logging is used. When true, extension variables are only stored in a server variable and not appended to the IIS log.
		/// By default false
		/// </summary>
		public static bool UseEnhancedLogging { get; set; }

		/// <summary>
		/// The Health Issue the application or server is experiencing
		/// </summary>
		public static IssueDescriptor Issue { get; set; }

		static Monitoring()
		{
			Monitoring.EnableASMXErrorTracking = false;
			string value = System.Web.Configuration.WebConfigurationManager.AppSettings[TrackASMXErrorsAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.EnableASMXErrorTracking = true;
			}

			Monitoring.EnableHttpWebRequestTracking = true;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[TrackHttpWebRequestsAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.EnableHttpWebRequestTracking = false;
			}

			Monitoring.RestoreErrorsInErrorPages = false;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[RestoreErrorsInErrorPagesAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.RestoreErrorsInErrorPages = true;
			}

			Monitoring.RemoveDefaultTraceListener = true;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[RemoveDefaultTraceListenerAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.RemoveDefaultTraceListener = false;
			}

			Monitoring.LogSessionId = true;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[LogSessionIdAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.LogSessionId = false;
			}

			Monitoring.MeasureAppTime = true;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[MeasureAppTimeAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.MeasureAppTime = false;
			}

			Monitoring.LogLongestTracker = true;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[LogLongestTrackerAppSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "false", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.LogLongestTracker = false;
			}

			Monitoring.UseEnhancedLogging = false;
			value = System.Web.Configuration.WebConfigurationManager.AppSettings[UseEnhancedLoggingSettingName];
			if (!string.IsNullOrEmpty(value) && string.Equals(value, "true", StringComparison.OrdinalIgnoreCase))
			{
				Monitoring.UseEnhancedLogging = true;
			}
			
			Monitoring.MaxTrackerNameLogLength = 100;

			s_lock = new object();
			s_stopwatchPeriod10s = Stopwatch.Frequency * 10;
			s_errorBuckets = new ErrorBucket[2];
		}

		/// <summary>
		/// Starts BelriFen monitoring. You should not need to call this function for most applications. Once
		/// assembly is loaded into your application - it can make use of the monitoring automatically.
		/// </summary>
		public static void Start()
		{
			try
			{
				if (s_started)
				{
					return;
				}

				lock (s_lock)
				{
					if (s_started)
					{
						return;
					}

					// We must first enable tracking, as ASP.NET framework may use it (ASMX for example)
					Tracker.Enable = true;
					Tracker.DefaultDetail = TrackingDetail.Method;

					ConfigureSystemDiagnostics();
					EnableEtwTracing();
					EnableSystemDiagnosticTracing();

					if (EnableHttpWebRequestTracking)
					{
						EnableHttpWebRequestMonitoring();
					}

					PerformanceMonitoring.BeginMonitoringPerformance();

					// Register a tracker completion handler to monitor what is the longest tracker for a request.
					if (Monitoring.LogLongestTracker)
					{
						Tracker.Stopped += OnRememberLongestTracker;
					}

					s_started = true;
				}
			}
			catch (Exception ex)
			{
				s_startException = ex;

				OnError("Monitoring.Start", ex);

				throw;
			}
		}

        private static void OnRememberLongestTracker(object sender, TrackerEventArgs e)
        {
			try
			{
				Tracker tracker = e.Operation;
				if (tracker.Duration <= 10)
				{
					return;
				}

				HttpContext context = HttpContext.Current;
				if (context != null)
				{
					Tracker existing = context.Items[LongestTrackerItemName] as Tracker;
					if (existing != null)
					{
						// If this tracker is the parent of the existing one, keep the existing one if it takes at least half of the time of its immediate parent.
						// Technically not the longest one, but often a more interesting one.
						if (existing.Parent != null && existing.Parent == tracker)
						{
							if (existing.Duration < 0.5 * tracker.Duration)
							{
								context.Items[LongestTrackerItemName] = tracker;
							}
						}
						else if (tracker.Duration > existing.Duration)
						{
							context.Items[LongestTrackerItemName] = tracker;
						}
					}
					else
					{
						context.Items[LongestTrackerItemName] = tracker;
					}

					// Same for HighestCpuTracker if we have data for it.
					Tracker highestCpu = context.Items[HighestCpuTrackerItemName] as Tracker;
					if (highestCpu != null)
					{
						if (highestCpu.Parent != null && highestCpu.Parent == tracker)
						{
							// Not very likely to happen. Highest Cpu consuming tracker usually doesn't spawn trackers (child trackers), kind of the point and if it does
							// more than one thread of execution will consume CPU and probably have trackers so the parent one will most likely not be the highest one anymore.
							// As above, the child is kept if it takes at least half of the CPU time of this parent.
							double? childCpu = highestCpu.CpuDuration;
							double? halfParentCpu = tracker.CpuDuration * 0.5;
							if (childCpu < halfParentCpu)
							{
								context.Items[HighestCpuTrackerItemName] = tracker;
							}
						}
						else
						{
							if (tracker.CpuDuration > highestCpu.CpuDuration)
							{
								context.Items[HighestCpuTrackerItemName] = tracker;
							}
						}
					}
					else if (tracker.CpuDuration != null)
					{
						context.Items[HighestCpuTrackerItemName] = tracker;
					}
				}
			}
			catch (Exception)
			{
				// Do not raise an application error because of this...
			}
        }

		/// <summary>
		/// Adds an extension variable to the log messages for repquests. name must be a single 2-3 letter word, value does not have restrictions. Use null or string.Empty value to cancel an already set extension variable.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="name">Name of the extension variable to set.</param>
		/// <param name="value">Value of the extension variable to set.</param>
		public static void SetExtension(this HttpContext context, string name, string value)
		{
			SetExtension(new HttpContextWrapper(context), name, value);
		}

		/// <summary>
		/// Adds an extension variable to the log messages for repquests. name must be a single 2-3 letter word, value does not have restrictions. Use null or string.Empty value to cancel an already set extension variable.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="name">Name of the extension variable to set.</param>
		/// <param name="value">Value of the extension variable to set.</param>
		public static void SetExtension(this HttpContextBase context, string name, string value)
		{
			var dictionary = GetExtensionVariables(context);
			dictionary[name] = value;
		}

		/// <summary>
		/// Can be used to selectively set the Ignore extension variable to the
		/// specified value. This is allows you to opt-out of request monitoring for the
		/// specific request.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="ignore">The value to set the ignore extension variable to.</param>
		public static void SetIgnore(this HttpContext context, bool ignore)
		{
			SetIgnore(new HttpContextWrapper(context), ignore);
		}

		/// <summary>
		/// Can be used to selectively set the Ignore extension variable to the
		/// specified value. This is allows you to opt-out of request monitoring for the
		/// specific request.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="ignore">The value to set the ignore extension variable to.</param>
		public static void SetIgnore(this HttpContextBase context, bool ignore)
		{
			SetExtension(context, "_ig", ignore.ToString());

			// Setting an ignore also implies setting importance to 0, as we do not want the request logged with a lot of warning/error messages
			// even if the customer did not set the importance themselves.
			SetImportance(context, 0);
		}

		/// <summary>
		/// Used to marks a exception to have been logged properly by custom code, usually by calling BelriFen.ApplicationMonitoring.Monitoring.LogError. Custom code should not need to call this method assuming the correct call to BelriFen.ApplicationMonitoring.Monitoring.LogError has been made.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="ignoreError">The value of the flag IgnoreError for the last exception.</param>
		public static void SetIgnoreError(this HttpContext context, bool ignoreError)
		{
			SetIgnoreError(new HttpContextWrapper(context), ignoreError);
		}

		/// <summary>
		/// Used to marks a exception to have been logged properly by custom code, usually by calling BelriFen.ApplicationMonitoring.Monitoring.LogError. Custom code should not need to call this method assuming the correct call to BelriFen.ApplicationMonitoring.Monitoring.LogError has been made.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="ignoreError">The value of the flag IgnoreError for the last exception.</param>
		public static void SetIgnoreError(this HttpContextBase context, bool ignoreError)
		{
			context.Items[IgnoreErrorItemName] = ignoreError;
		}

		/// <summary>
		/// Used to find out if a handled exception has been marked as logged by custom code.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <returns>Returns true if the IgnoreError flag has been set to true for the current request.</returns>
		public static bool GetIgnoreError(this HttpContext context)
		{
			return GetIgnoreError(new HttpContextWrapper(context));
		}

		/// <summary>
		/// Used to find out if a handled exception has been marked as logged by custom code.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <returns>Returns true if the IgnoreError flag has been set to true for the current request.</returns>
		public static bool GetIgnoreError(this HttpContextBase context)
		{
			return context.Items.Contains(IgnoreErrorItemName) && object.Equals(true, context.Items[IgnoreErrorItemName]);
		}

		/// <summary>
		/// Changes the HttpStatus and HttpStatusSubCode values logged for the current request.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="statusCode">An valide HTTP Server Status, has to be between 1 and 999.</param>
		/// <param name="subStatusCode">An optional HTTP Server Substatus, has to be between 0 and 999.</param>
		public static void SetResponseStatusCode(this HttpContextBase context, int statusCode, int? subStatusCode = null)
		{
			if (statusCode <= 0 || statusCode > 999)
			{
				throw new ArgumentException("The status code must be between 1 and 999");
			}
			if (subStatusCode != null)
			{
				if (subStatusCode.Value < 0 || subStatusCode.Value > 999)
				{
					throw new ArgumentException("The sub-status code must be between 1 and 999");
				}
			}

			SetExtension(context, "_sc", statusCode.ToString());
			if (subStatusCode != null)
			{
				SetExtension(context, "_ssc", subStatusCode.ToString());
			}
		}

		/// <summary>
		/// Returns true if a info has been provided through SetError for current request.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		public static bool IsErrorSet(this HttpContextBase context)
		{
			var variables = GetExtensionVariables(context);
			if (variables != null && variables.ContainsKey("_ecn"))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Used to override the request url value that is logged. The value is untouched. The maximum lenght of a url
		/// is 255 characters.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="newUrl">The new url.</param>
		public static void SetUrl(this HttpContext context, string newUrl)
		{
			SetUrl(new HttpContextWrapper(context), newUrl);
		}

		/// <summary>
		/// Used to override the request url value that is logged. The value is untouched. The maximum lenght of a url
		/// is 255 characters.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="newUrl">The new url. The value has to be between 1 and 255 characters long.</param>
		public static void SetUrl(this HttpContextBase context, string newUrl)
		{
			if (string.IsNullOrEmpty(newUrl))
			{
				throw new ArgumentException("The new url cannot be null or empty");
			}
			if (newUrl.Length > 255)
			{
				throw new ArgumentException("The new url must be 255 characters or less");
			}

			SetExtension(context, "_url", newUrl);
		}

		/// <summary>
		/// Can be used to set the client ip address observed by BelriFen. This method is now rarely needed. Use instead
		/// the method HttpApplication.Context.SetExtension to set the extension directly.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="clientIp">The ip address observed by BelriFen.</param>
		public static void SetClientAddress(this HttpContext context, string clientIp)
		{
			SetClientAddress(new HttpContextWrapper(context), clientIp);
		}
		 
		/// <summary>
		/// Can be used to set the client ip address observed by BelriFen. This method is now rarely needed. Use instead
		/// the method HttpApplication.Context.SetExtension to set the extension directly.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="clientIp">The ip address observed by BelriFen. Values has to be between 1 and 255 characters.</param>
		public static void SetClientAddress(this HttpContextBase context, string clientIp)
		{
			if (string.IsNullOrEmpty(clientIp))
			{
				throw new ArgumentException("The new client ip cannot be null or empty");
			}
			if (clientIp.Length > 255)
			{
				throw new ArgumentException("The new client ip must be 255 characters or less");
			}

			SetExtension(context, "_cip", clientIp);
		}

		/// <summary>
		/// Can be used to set the entry url that started the ajax call observed by BelriFen. This method is now rarely needed. Use instead
		/// the method HttpApplication.Context.SetExtension to set the extension directly.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="referrer">The referrer observed by BelriFen.</param>
		public static void SetReferrer(this HttpContext context, string referrer)
		{
			SetReferrer(new HttpContextWrapper(context), referrer);
		}

		/// <summary>
		/// Can be used to set the entry url that started the ajax call observed by BelriFen. This method is now rarely needed. Use instead
		/// the method HttpApplication.Context.SetExtension to set the extension directly.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="referrer">The referrer observed by BelriFen. The value has to be between 1 and 512 characters.</param>
		public static void SetReferrer(this HttpContextBase context, string referrer)
		{
			if (string.IsNullOrEmpty(referrer))
			{
				throw new ArgumentException("The new referrer cannot be null or empty");
			}
			if (referrer.Length > 512)
			{
				throw new ArgumentException("The new referrer must be 512 characters or less");
			}

			SetExtension(context, "_ref", referrer);
		}

		/// <summary>
		/// Can be used to make BelriFen aware of an exception that has been thrown but properly handled to allow continued execution. The error is raised as a web event and its details are set on the request. Passing a null object for error only raises the web event.
		/// </summary>
		/// <param name="context">The HttpContext of the current request.</param>
		/// <param name="error">The error to make BelriFen aware of.</param>
		/// <param name="operationName">A logical name for the request.</param>
		public static void LogError(HttpContext context, Exception error, string operationName = null)
		{
			LogError(new HttpContextWrapper(context), error, operationName);
		}

		/// <summary>
		/// Can be used to make BelriFen aware of an exception that has been thrown but properly handled to allow continued execution. The error is raised as a web event and its details are set on the request. Passing a null object for error only raises the web event.
		/// </summary>
		/// <param name="context">The HttpContext of the current request.</param>
		/// <param name="error">The error to make BelriFen aware of.</param>
		/// <param name="operationName">A logical name for the request.</param>
		public static void LogError(HttpContextBase context, Exception error, string operationName = null)
		{
			// First log the exception as application error
			new RequestErrorWebEvent("An unhandled request exception was thrown", error).Raise();

			// Mark the exception as handled and make the information available selectively to the server api.
			SetError(context, error, operationName);
		}

		/// <summary>
		/// Can be used to set the exception details for a request. If BelriFen.ApplicationMonitoring.Monitoring.RestoreErrorsInErrorPages is true the details are also remembered so that they can be restored on an error page.
		/// </summary>
		/// <param name="context">The HttpContext of current request.</param>
		/// <param name="e">The exception leading to current request. Passing null will have no effect.</param>
		/// <param name="operationName">The name to assign to the outer request.</param>
		public static void SetError(this System.Web.HttpContext context, Exception e, string operationName = null)
		{
			SetError(new HttpContextWrapper(context), e, operationName);
		}

		/// <summary>
		/// Can be used to set the exception details for a request. If BelriFen.ApplicationMonitoring.Monitoring.RestoreErrorsInErrorPages is true the details are also remembered so that they can be restored on an error page.
		/// </summary>
		/// <param name="context">The HttpContext of current request.</param>
		/// <param name="e">The exception leading to current request. Passing null will have no effect.</param>
		/// <param name="operationName">The name to assign to the outer request.</param>
		public static void SetError(this HttpContextBase context, Exception e, string operationName = null)
		{
			if (e == null)
			{
				return;
			}

			// Compute eventlog message
			var sb = new StringBuilder(1024);
			var eventLogMessageLength = WriteExceptionInnerFirst(e, sb);

			// Code issue identifiers
			var stack = Stack.Parse(sb.ToString(), true, "at ");
			var exceptionEntryMethod = stack?.HighestApplicationFrame?.Method;
			var exceptionCallingMethod = stack?.LowestApplicationFrame?.Method;
			var exceptionThrowingMethod = stack?.LowestFrame?.Method;

			// Exception type: the exception thrown by the app, could be HttpException if the real exception was masked
			var exceptionType = e.GetType().Name;

			// Exception message: the actual exception thrown by the app, HttpException masking not done
			var exceptionMessage = e.Message;

			// The exception category (id) has two parts:
			// 1) The ExceptionCategoryId (01): is the hash of the request being an error, the full enty, callstack and throwing methods
			// 2) The ExceptionCategoryId2 (02): Same as 01, but with out the entry and callstack methods for finding and cross referencing all exceptions that are thrown by the same code.
			var exceptionCategoryId = GetCategoryId(exceptionType, null, true, true, exceptionEntryMethod, exceptionCallingMethod, exceptionThrowingMethod);
			var exceptionCategoryId2 = GetCategoryId(exceptionType, null, true, true, null, null, exceptionThrowingMethod);

			// Exception category name
			var exceptionCategoryName = !string.IsNullOrEmpty(exceptionThrowingMethod) ? string.Format("{0} thrown by {1}", exceptionType, exceptionThrowingMethod) : exceptionType;

			SetExtension(context, "_ecid", exceptionCategoryId.ToString("N"));
			SetExtension(context, "_ecid2", exceptionCategoryId2.ToString("N"));
			SetExtension(context, "_ecn", exceptionCategoryName);

			// Find the first non system frame with a source file to get the throwing code source line
			string exceptionMethodSourceLine = null;
			if (stack != null)
			{
				foreach (var currentFrame in stack.Frames)
				{
					if (!Stack.IsSystemFrameDefault(currentFrame) && !string.IsNullOrEmpty(currentFrame.SourceFile))
					{
						exceptionMethodSourceLine = string.Format("{0}{1}", currentFrame.SourceFile, (!string.IsNullOrEmpty(currentFrame.SourceLine) ? ":" + currentFrame.SourceLine : ""));
						break;
					}
				}
			}

			// Store information in ASP.NET Server Variables
			context.Request.ServerVariables.Set(ErrorCategoryIdServerVariableName, exceptionCategoryId.ToString());
			context.Request.ServerVariables.Set(ErrorCategoryId2ServerVariableName, exceptionCategoryId2.ToString());
			context.Request.ServerVariables.Set(ErrorCategoryServerVariableName, "ASPNET");
			context.Request.ServerVariables.Set(ErrorCategoryNameServerVariableName, exceptionCategoryName);

			// Exception details
			context.Request.ServerVariables.Set(ErrorTypeServerVariableName, exceptionType);
			context.Request.ServerVariables.Set(ErrorMethodServerVariableName, exceptionCallingMethod ?? exceptionEntryMethod);
			if (!string.IsNullOrEmpty(exceptionMessage))
			{
				context.Request.ServerVariables.Set(ErrorMessageServerVariableName, Helper.GetPreview(exceptionMessage, 20, true));
			}

			// We want the exact source line here, otherwise the argument makes no sense
			if (!string.IsNullOrEmpty(exceptionMethodSourceLine))
			{
				context.Request.ServerVariables.Set(ErrorSourceLineServerVariableName, exceptionMethodSourceLine);
			}

			// Remember the error so that an error page served for this request can restore it.
			if (RestoreErrorsInErrorPages)
			{
				var workerRequest = context.GetService(typeof(HttpWorkerRequest)) as HttpWorkerRequest;
				if (workerRequest != null)
				{
					// Bind error information to the request trace id in the bucket for the current 10 second period.
					var currentSeconds = Stopwatch.GetTimestamp() / s_stopwatchPeriod10s;
					var stampBucket = currentSeconds % s_errorBuckets.Length;
					var errorBucket = s_errorBuckets[stampBucket];
					if (errorBucket == null || errorBucket.Timestamp != currentSeconds)
					{
						// Only the first thread replaces the stale bucket; the others use the bucket it stored.
						Interlocked.CompareExchange(ref s_errorBuckets[stampBucket], new ErrorBucket(currentSeconds), errorBucket);
						Thread.MemoryBarrier();
						errorBucket = s_errorBuckets[stampBucket];
					}

					// Determine the status code of the request. If the response does not already carry an error status, derive it from the exception.
					var currentStatusCode = context.Response.StatusCode;
					var currentSubStatusCode = context.Response.SubStatusCode;
					if (currentStatusCode < 400)
					{
						// Check if there is an HttpException...
						var httpException = (e as HttpException) ?? (e.InnerException as HttpException);
						if (httpException != null)
						{
							currentStatusCode = httpException.GetHttpCode();
						}
						else
						{
							// If the exception was not a HTTP exception, the status code is always measured as 500 (Internal Server Error)
							currentStatusCode = 500;
						}
					}

					errorBucket.SetErrorInfo(workerRequest.RequestTraceIdentifier, new ErrorInfo(currentStatusCode, currentSubStatusCode, exceptionCategoryId, exceptionCategoryId2, exceptionCategoryName));
				}
			}
		}

		/// <summary>
		/// In case error pages are handled by the web server, this method can be used to restore the exception information that BelriFen stored for the request. If the method is not called in an error page the information about the exception which caused the error page to be served is lost.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <returns>Returns true if error information was successfully restored.</returns>
		public static bool RestoreErrorInformation(this HttpContextBase context)
		{
			if (RestoreErrorsInErrorPages)
			{
				var workerRequest = context.GetService(typeof(HttpWorkerRequest)) as HttpWorkerRequest;
				if (workerRequest != null)
				{
					// Look for the error information of this request in the recent buckets.
					var id = workerRequest.RequestTraceIdentifier;
					var seconds = Stopwatch.GetTimestamp() / s_stopwatchPeriod10s;
					foreach (var bucket in s_errorBuckets)
					{
						if (bucket != null && seconds - bucket.Timestamp <= 3)
						{
							// Find information about explicit error for this request
							var info = bucket.GetErrorInfo(id);
							if (info != null)
							{
								SetExtension(context, "_ecid", info.ExceptionCategoryId.ToString("N"));
								SetExtension(context, "_ecid2", info.ExceptionCategoryId2.ToString("N"));
								SetExtension(context, "_ecn", info.ExceptionCategoryName);

								// Restore status to that of the actual exception
								SetResponseStatusCode(context, info.StatusCode, info.SubStatusCode);
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sets the SLA time for the current request. If a SlaTime greater than 0 is specified the request will always be logged in BelriFen regardless of HTTP status code and thresholds.
		/// This variable can be used together with AutoLog to measure the duration of periodic (background) jobs.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="slaTimeMs">The SLA time to set in milliseconds. Value must be 0 or higher.</param>
		public static void SetSLATime(this HttpContext context, int slaTimeMs)
		{
			SetSLATime(new HttpContextWrapper(context), slaTimeMs);
		}

		/// <summary>
		/// Sets the SLA time for the current request. If a SlaTime greater than 0 is specified the request will always be logged in BelriFen regardless of HTTP status code and thresholds.
		/// This variable can be used together with AutoLog to measure the duration of periodic (background) jobs.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="slaTimeMs">The SLA time to set in milliseconds. Value must be 0 or higher.</param>
		public static void SetSLATime(this HttpContextBase context, int slaTimeMs)
		{
			if (slaTimeMs < 0)
			{
				throw new ArgumentException("SLA time must be zero or higher");
			}

			SetExtension(context, "_slat", slaTimeMs.ToString());
			context.Request.ServerVariables.Set(SlaTimeServerVariableName, slaTimeMs.ToString());
		}

		/// <summary>
		/// Sets the importance of the current request. Requests with an importance greater than 0 will always be logged in BelriFen regardless of HTTP status code and thresholds.
		/// The value is now labeled 'Level of Service'
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="importance">The importance to set as a decimal between 0 and 10, where 10 is the highest possible importance and 0 is the lowest possible importance.</param>
		public static void SetImportance(this HttpContext context, double importance)
		{
			SetImportance(new HttpContextWrapper(context), importance);
		}

		/// <summary>
		/// Sets the importance of the current request. Requests with an importance greater than 0 will always be logged in BelriFen regardless of HTTP status code and thresholds.
		/// The value is now labeled 'Level of Service'
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="importance">The importance to set as a decimal between 0 and 10, where 10 is the highest possible importance and 0 is the lowest possible importance.</param>
		public static void SetImportance(this HttpContextBase context, double importance)
		{
			if (double.IsNaN(importance) || importance < 0.0 || importance > 10.0)
			{
				throw new ArgumentException("Importance must be between 0 and 10");
			}

			SetExtension(context, "_imp", importance.ToString());
			context.Request.ServerVariables.Set(ImportanceServerVariableName, importance.ToString());
		}

		/// <summary>
		/// Sets a session identifier for the current request. Setting a session identifier will make it easier for you to lookup request logs pertaining to specific sessions.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="id">The session identifier to set as a string.</param>
		public static void SetSessionId(this HttpContext context, string id)
		{
			SetSessionId(new HttpContextWrapper(context), id);
		}

		/// <summary>
		/// Sets a session identifier for the current request. Setting a session identifier will make it easier for you to lookup request logs pertaining to specific sessions.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="id">The session identifier to set as a string.</param>
		public static void SetSessionId(this HttpContextBase context, string id)
		{
			SetExtension(context, "_sid", id);
			context.Request.ServerVariables.Set(SessionIdServerVariableName, id);
		}

		/// <summary>
		/// Sets a user identifier that identifies the user / account that is active in the current request. Setting a user identifier will make it easier for you to lookup request logs pertaining to specific users.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="id">The user identifier to set as a string.</param>
		public static void SetUserId(this HttpContext context, string id)
		{
			SetUserId(new HttpContextWrapper(context), id);
		}

		/// <summary>
		/// Sets a user identifier that identifies the user / account that is active in the current request. Setting a user identifier will make it easier for you to lookup request logs pertaining to specific users.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="id">The user identifier to set as a string.</param>
		public static void SetUserId(this HttpContextBase context, string id)
		{
			SetExtension(context, "_uid", id);
			context.Request.ServerVariables.Set(UserIdServerVariableName, id);
		}

		/// <summary>
		/// Sets a value that identifies a specific part of the application serving the the current request. Setting a area identifier will make it easier for you to lookup request logs pertaining to specific parts of the application.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="value">The are identifier to set as a string.</param>
		public static void SetArea(this HttpContext context, string value)
		{
			SetArea(new HttpContextWrapper(context), value);
		}

		/// <summary>
		/// Sets a value that identifies a specific part of the application serving the the current request. Setting a area identifier will make it easier for you to lookup request logs pertaining to specific parts of the application.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="value">The are identifier to set as a string.</param>
		public static void SetArea(this HttpContextBase context, string value)
		{
			SetExtension(context, "_area", value);
			context.Request.ServerVariables.Set(AreaServerVariableName, value);
		}

		/// <summary>
		/// Sets a tag value that can be used to locate request in BelriFen.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="value">The tags to be added to the request to be logged. Separate multiple tags by a comma.</param>
		public static void SetTags(this HttpContext context, string value)
		{
			SetTags(new HttpContextWrapper(context), value);
		}

		/// <summary>
		/// Sets a tag value that can be used to locate request in BelriFen.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="value">The tags to be added to the request to be logged. Separate multiple tags by a comma.</param>
		public static void SetTags(this HttpContextBase context, string value)
		{
			SetExtension(context, "_tags", value);
			context.Request.ServerVariables.Set(TagsServerVariableName, value);
		}

		/// <summary>
		/// Writes all extension variables to the extensions server variable and, unless enhanced logging is used, appends them to the IIS log record of the current request. The method does no disk IO.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="finalFlush">Set to true if no additonal changes should be allowed for log record queue item on the request.</param>
		public static void FlushExtensions(this HttpContext context, bool finalFlush = false)
		{
			FlushExtensions(new HttpContextWrapper(context), finalFlush);
		}

		/// <summary>
		/// Writes all extension variables to the extensions server variable and, unless enhanced logging is used, appends them to the IIS log record of the current request. The method does no disk IO.
		/// </summary>
		/// <param name="context">The context of the current request.</param>
		/// <param name="finalFlush">Set to true if no additonal changes should be allowed for log record queue item on the request.</param>
		public static void FlushExtensions(this HttpContextBase context, bool finalFlush = false)
		{
			if (string.Equals(context.Request.ServerVariables.Get(LockExtensionsServerVariableName), "true", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			// If extensions were appended to the log before, remove them from the logged query string.
			if (object.Equals(context.Items[ExtensionVariablesSetItemName], true))
			{
				var val = context.Request.ServerVariables.Get("LOG_QUERY_STRING");

				// Empty and null strings are trivial.
				if (!string.IsNullOrEmpty(val))
				{
					string strippedVal = StripOut(val, "(LS:", ")");
					if (val != strippedVal)
					{
						context.Request.ServerVariables.Set("LOG_QUERY_STRING", strippedVal);
					}
				}
			}

			// Get the newly set or updated extension variables.
			Dictionary<string, string> variables = GetExtensionVariables(context);
			if (variables.Count <= 0)
			{
				return;
			}

			// Generate variable string.
			StringBuilder sb = new StringBuilder();
			int index = 0;
			foreach (KeyValuePair<string, string> kv in variables)
			{
				if (index > 0)
				{
					sb.Append(",");
				}

				sb.AppendFormat("{0}={1}", kv.Key, EncodeExtensionValue(kv.Value));
				++index;
			}

			// Set extension variables as a server variable.
			var extensionsValue = sb.ToString();
			context.Request.ServerVariables.Set(ExtensionsServerVariableName, extensionsValue);

			// Lock it if flush is attempted after the final flush.
			if (finalFlush)
			{
				context.Request.ServerVariables.Set(LockExtensionsServerVariableName, "true");
			}

			// With enhanced logging the server variable is all that is needed.
			if (UseEnhancedLogging)
			{
				return;
			}

			context.Response.AppendToLog("(LS:" + extensionsValue + ")");

			// Mark the extensions as flushed to the log
			context.Items[ExtensionVariablesSetItemName] = true;
		}

		private static string EncodeExtensionValue(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			// Escape the characters that delimit extension values.
			return value.Replace(" ", "&#32;").Replace(")", "&#41;").Replace(",", "&#44;").Replace("=", "&#61;");
		}

		private static Dictionary<string, string> GetExtensionVariables(HttpContextBase context)
		{
			var variables = context.Items[ExtensionVariablesItemName] as Dictionary<string, string>;
			if (variables == null)
			{
				context.Items[ExtensionVariablesItemName] = variables = new Dictionary<string, string>();
			}

			return variables;
		}

		private static void ConfigureSystemDiagnostics()
		{
			Trace.UseGlobalLock = false;
			if (RemoveDefaultTraceListener)
			{
				Trace.Listeners.Remove("Default");
			}
		}

		/// <summary>
		/// Uses the IisTraceListener if one is registered, otherwise registers a thread safe one.
		/// </summary>
		private static void EnableEtwTracing()
		{
			TraceListener foundListener = null;
			foreach (var listener in Trace.Listeners)
			{
				if (typeof(IisTraceListener) == listener.GetType())
				{
					foundListener = (IisTraceListener) listener;
					break;
				}
			}
			if (foundListener == null)
			{
				foundListener = new ThreadSafeIisTraceListener();
				Trace.Listeners.Add(foundListener);
			}
			s_etwListener = foundListener;
		}

		/// <summary>
		/// Adds a TraceListener that is customized for producing BelriFen WebRequest logs
		/// </summary>
		private static void EnableHttpWebRequestMonitoring()
		{
			var httpListener = new HttpWebRequestTraceListener();

			// Reflection is needed to access the internal System.Net.Logging class
			Type netTypeLogging = System.Reflection.Assembly.LoadWithPartialName("System")
				.GetTypes().SingleOrDefault(t => t.FullName.Equals("System.Net.Logging"));
			netTypeLogging.GetMethod("InitializeLogging",
				BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

			// Obtain the web trace source
			var source = netTypeLogging.GetField("s_WebTraceSource",
				BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) as TraceSource;
			source.Attributes["maxdatasize"] = "0";
			source.Attributes["tracemode"] = "protocolonly";

			// Turn System.Net logging on
			netTypeLogging.GetField("s_LoggingEnabled",
				BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);

			if (source != null)
			{
				source.Switch.Level = SourceLevels.Verbose;
				source.Listeners.Remove("Default");

				source.Listeners.Add(httpListener);
			}
		}

		private static void EnableSystemDiagnosticTracing()
		{
			SystemDiagnosticsTracking.Start();
			if (s_etwListener != null)
			{
				SystemDiagnosticsTracking.RegisterListener(s_etwListener);
			}
		}

		/// <summary>
		/// Use this method to notify BelriFen monitoring of any internal exceptions that would have been thrown, but caught by BelriFen monitoring code to avoid impacting the application.
		/// The event BelriFen.ApplicationMonitoring.Monitoring.Error is triggered with information about the internal error.
		/// </summary>
		/// <param name="operation">The operation BelriFen was performing when the error occurred.</param>
		/// <param name="e">The exception that was caught.</param>
		public static void OnError(string operation, Exception e)
		{
			OnError(operation, e, null);
		}

		/// <summary>
		/// Use this method to notify BelriFen monitoring of any internal exceptions that would have been thrown, but caught by BelriFen monitoring code to avoid impacting the application.
		/// The event BelriFen.ApplicationMonitoring.Monitoring.Error is triggered with information about the internal error.
		/// </summary>
		/// <param name="operation">The operation BelriFen was performing when the error occurred.</param>
		/// <param name="e">The exception that was caught.</param>
		/// <param name="additionalInformation">The additional information that is available somewhere in the chain, but not specifically relevant to the current exception.</param>
		public static void OnError(string operation, Exception e, string additionalInformation)
		{
			try
			{
				if (Error != null)
				{
					foreach (var s in Error.GetInvocationList())
					{
						try
						{
							((EventHandler<ErrorEventArgs>) s).Invoke(e, new ErrorEventArgs(operation, e, additionalInformation));
						}
						catch (Exception)
						{
							// Ignore exceptions from the callback
						}
					}
				}
			}
			catch (Exception)
			{
				// Ignore exceptions from Error field access, enumeration etc.
			}
		}

        /// <summary>
        /// Ask BelriFen to not sample the current process.
        /// </summary>
        /// <param name="duration">The time to stop diagnostics for from this time. If set to null, diagnostics are stopped for a day or until BelriFen.ApplicationMonitoring.Monitoring.ResumeDiagnostics is called</param>
        /// <returns>True if the pause feature is available, false otherwise</returns>
        public static bool PauseDiagnostics(TimeSpan? duration = null)
        {
            return PauseDiagnostics(Process.GetCurrentProcess().Id, duration);
        }

        /// <summary>
        /// Ask BelriFen to not sample the specified process.
        /// </summary>
        /// <param name="pid">The process to stop BelriFen monitoring for</param>
        /// <param name="duration">The time to stop diagnostics for from this time. If set to null, diagnostics are stopped for a day or until BelriFen.ApplicationMonitoring.Monitoring.ResumeDiagnostics is called</param>
        /// <returns>True if the pause feature is available, false otherwise</returns>
        public static bool PauseDiagnostics(int pid, TimeSpan? duration = null)
        {
            // Only support pausing diagnostics for up to a day
            if (duration != null && duration > TimeSpan.FromDays(1))
            {
                throw new Exception("Cannot disable diagnostics for more than 1 day");
            }

            string controlDirectory = Environment.ExpandEnvironmentVariables(AgentDiagnosticAPIControlPath);
            if (Directory.Exists(controlDirectory))
            {
                string controlPath = Path.Combine(controlDirectory, String.Format("disablediagnostics_{0}.bin", pid));
                var timestamp = DateTime.UtcNow.Add(duration ?? TimeSpan.FromDays(1)); // If null, set for a day
                File.WriteAllText(controlPath, timestamp.ToFileTimeUtc().ToString());
                return true;
            }
            // Not supported
            return false;

        }

        /// <summary>
        /// Tell BelriFen to start sampling the current process again.
        /// </summary>
        public static void ResumeDiagnostics()
        {
            ResumeDiagnostics(Process.GetCurrentProcess().Id);
        }

        /// <summary>
        /// Tell BelriFen to start sampling the specified process again.
        /// </summary>
        /// <param name="pid">The process to start sampling</param>
        public static void ResumeDiagnostics(int pid)
        {
            string controlDirectory = Environment.ExpandEnvironmentVariables(AgentDiagnosticAPIControlPath);
            if (Directory.Exists(controlDirectory))
            {
                string controlPath = Path.Combine(controlDirectory, String.Format("disablediagnostics_{0}.bin", pid));
                if (File.Exists(controlPath))
                {
                    File.Delete(controlPath);
                }
            }
        }

        private static Guid GetCategoryId(string exceptionType, string title, bool isError, bool isRequest, string exceptionEntryMethod = null, string exceptionCallingMethod = null, string exceptionThrowingMethod = null)
        {
            return GetHashedGuid(true, null, exceptionType, title, isError.ToString(), isRequest.ToString(), exceptionEntryMethod, exceptionCallingMethod, exceptionThrowingMethod);
        }


        /// <summary>
        /// Joins the strings with '|', optionally lower-cases the result and returns the MD5 hash of its UTF-8 bytes as a GUID.
        /// </summary>
        /// <returns>A GUID built from the MD5 hash of the joined strings.</returns>
        public static Guid GetHashedGuid(bool canonicalize, params string[] strings)
        {
            // Concatenate the strings using a character that would never appear in an URL/URI, number, DNS name and would be difficult to type on a UI.
            var str = String.Join("|", strings);

            // Canonicalize the string if requested.
            return canonicalize ? GetHashedGuidInternal(str.ToLowerInvariant(), true) : GetHashedGuidInternal(str, true);
        }

        private static Guid GetHashedGuidInternal(string str, bool dispose)
        {
            if (string.IsNullOrEmpty(str))
            {
                throw new ArgumentException("Cannot be null or empty", "string");
            }

            // MD5 is only used to build an identifier here, not to protect anything.
            MD5 hasher = new MD5CryptoServiceProvider();
            try
            {
                var bytesToHash = Encoding.UTF8.GetBytes(str);
                hasher.TransformFinalBlock(bytesToHash, 0, bytesToHash.Length);
                return new Guid(hasher.Hash);
            }
            finally
            {
                if (dispose)
                {
                    hasher.Clear();
                    hasher = null;
                }
            }
        }

        private static string StripOut(string source, string startMarker, string endMarker)
        {
            // Locate the first start marker...
            if (!string.IsNullOrEmpty(source))
            {
                int startIndex = source.IndexOf(startMarker);
                if (startIndex >= 0)
                {
                    int endIndex = source.IndexOf(endMarker, startIndex);
                    if (endIndex > startIndex && endIndex < source.Length - 1)
                    {
                        return source.Substring(0, startIndex) + source.Substring(endIndex + 1);
                    }
                    return source.Substring(0, startIndex);
                }
            }
            return source;
        }

        /// <summary>
        /// Replaces each '%' that is followed by a digit with "[%]", so that event log insertion string placeholders (%1, %2, ..., %N) are not expanded.
        /// </summary>
        /// <param name="s">The string to escape.</param>
        /// <returns>The escaped string.</returns>
        private static string ReplaceEventLogInsertionStringPlaceholders(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            int length = s.Length;

            // First iteration, computes the extra length needed for replacements of %N.
            int lastIndex = length - 1;
            int placeholderCount = 0;
            for (int j = 0; j < lastIndex; ++j)
            {
                if (s[j] == '%' && Char.IsDigit(s[j + 1]))
                {
                    ++placeholderCount;
                }
            }

            // No replacements were needed
            if (0 == placeholderCount)
            {
                return s;
            }

            // Second iteration, writes the replacements within the previously computed length.
            var arr = new char[length + 2 * placeholderCount];

            int k = 0;
            for (int i = 0; i < lastIndex; ++i)
            {
                if (s[i] == '%' && Char.IsDigit(s[i + 1]))
                {
                    arr[k++] = '[';
                    arr[k++] = '%';
                    arr[k++] = ']';
                }
                else
                {
                    arr[k++] = s[i];
                }
            }
            arr[arr.Length - 1] = s[lastIndex];
            return new string(arr);
        }

        private static int WriteExceptionInnerFirst(Exception error, StringBuilder writer)
        {
            var count = 0;

            // Parse the exception chain closer to the throw event first.
            var maxSize = 8000;
            while (count < maxSize && error != null)
            {
                var message = ReplaceEventLogInsertionStringPlaceholders(error.Message);
                count += message.Length;

                string stackTrace = null;
                var remaining = maxSize - count;
                if (remaining > 0)
                {
                    // Format the callstack in a string.
                    stackTrace = error.StackTrace;
                    if (!string.IsNullOrEmpty(stackTrace))
                    {
                        if (stackTrace.Length > remaining)
                        {
                            stackTrace = stackTrace.Substring(0, remaining);
                        }
                        writer.Insert(0, "\n");
                        writer.Insert(1, stackTrace);
                        count += stackTrace.Length + 1;
                    }

                    writer.Insert(!string.IsNullOrEmpty(stackTrace) ? stackTrace.Length + 1 : 0, "\n\n");
                    count += 2;
                }
                writer.Insert(0, message); // The message goes before its callstack

                // Move to the inner exceptions, which happened at an earlier time in the app and is much more interesting
                // to diagnose than those closer to the end.
                error = error.InnerException;
            }
            return count;
        }
	}
}
